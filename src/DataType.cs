/*
 * Describes one data type and lays out its sub-items into bit offsets. A type can be built from an
 * object description, from a table entry, or empty and then filled in. addSubDataItem assigns each
 * new item's sub-index and offset from the item added before it, and grows BitSize to the end of
 * the latest item.
 */
using System;
using System.Collections.Generic;

namespace ESIGenerator
{
    public class DataType
    {
        public ushort ObjCode { get; set; }
        public ushort Type { get; set; }
        public string Name { get; set; }
        public ushort BitSize { get; set; }
        public ushort LBound { get; set; }
        public ushort Elements { get; set; }
        public string BaseType { get; set; }
        public List<SubDataItem> SubItems = new List<SubDataItem>();
        /// <summary>
        /// Object code 8 gets LBound 1 and zero elements. Other codes leave both at 0.
        /// </summary>
        public DataType(ObjectDescription inObj)
        {
            Name = inObj.DataType.ToString();
            Type = inObj.DataType;
            BitSize = inObj.BitLen;
            ObjCode = inObj.ObjCode;
            if(ObjCode == 8)
            {
                LBound = 1;
                Elements = 0;
            }
        }
        public DataType()
        {
            LBound = 1;
        }
        public DataType(string Name, ushort Type, ushort ObjCode, ushort BitSize)
        {
            this.Name = Name;
            this.Type = Type;
            this.ObjCode = ObjCode;
            this.BitSize = BitSize;
        }

        /// <summary>
        /// Call this in order; offsets chain from the last item added. From the third item on,
        /// SubIdx is left as the caller set it.
        /// </summary>
        public void addSubDataItem(SubDataItem inItem)
        {
            if (SubItems.Count > 1)
            {
                inItem.BitOffs = (ushort)(SubItems[SubItems.Count - 1].BitOffs + SubItems[SubItems.Count - 1].BitSize);
                // Items with a type number above 1, other than 48 to 54, start on a byte boundary.
                // For example, after a 1-bit item at 16 an INT (3) at 17 moves up to 24, while a
                // BIT2 (49) stays at 17.
                if(inItem.TypeNumber > 1 && (inItem.TypeNumber < 48 || inItem.TypeNumber > 54) && (inItem.BitOffs % 8) != 0)
                {
                    inItem.BitOffs = (ushort)(inItem.BitOffs + (8 - (inItem.BitOffs % 8)));
                }
            }
            else if (SubItems.Count == 1)
            {
                inItem.SubIdx = (ushort)(SubItems[SubItems.Count - 1].SubIdx + 1);
                // The second item always starts at bit 16, whatever the first item's size.
                inItem.BitOffs = 16;
            }
            else
            {
                inItem.SubIdx = 0;
                inItem.BitOffs = 0;
            }
            // The type's size becomes the end of this item; an INT at offset 24 makes BitSize 40.
            BitSize = (ushort)(inItem.BitOffs + inItem.BitSize);
            SubItems.Add(inItem);
        }
    }
}
