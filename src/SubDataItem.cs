/*
 * Holds one entry within a composite DataType. DataType.addSubDataItem fills SubIdx and BitOffs as
 * items are added.
 */
using System;

namespace ESIGenerator
{
    public class SubDataItem
    {
        public ushort SubIdx { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public ushort TypeNumber { get; set; }
        public ushort BitSize { get; set; }
        public ushort BitOffs { get; set; }
        public ushort Access { get; set; }
        public SubDataItem(SubObjectDescription inObj, ushort index)
        {
            Name = inObj.Name;
            TypeNumber = inObj.Type;
            BitSize = inObj.BitLen;
            Access = inObj.Access;
            SubIdx = index;
        }

        public SubDataItem()
        {

        }
        
        /// <summary>
        /// Sets only the type name, leaving TypeNumber 0. addSubDataItem then never byte-aligns
        /// this item, since that needs a TypeNumber above 1.
        /// </summary>
        public SubDataItem(string inName, string inType, ushort inAccess)
        {
            Name = inName;
            Type = inType;
            Access = inAccess;
        }
    }
}
