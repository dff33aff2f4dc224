/*
 * Records which base types and custom types are in use, for an output that lists them.
 * checkDataType turns a type code and bit length into a name. It reuses an entry already recorded,
 * or else builds one from the base table and records it through addBaseDataType. The recorded list
 * stays sorted by type code, then by bit size.
 */
using System;
using System.Collections.Generic;

namespace ESIGenerator
{
    class DataTypes
    {
        /// <summary>
        /// Kept in ascending Type order, with equal Types in ascending BitSize order, by
        /// addBaseDataType.
        /// </summary>
        public IList<DataType> AddedBaseDataTypeList = new List<DataType>();
        public IList<DataType> AddedCustomDataTypeList = new List<DataType>();
        public IList<DataType> BaseDataTypeList = new List<DataType>();

        
        public DataTypes()
        {
            // Replaces the empty list from the field initializer with a fresh copy of the base
            // table.
            BaseDataTypeList = BaseDataTypes.GetBaseDataTypes();
        }
       
        /// <summary>
        /// Returns "" when the code is in neither list. Nothing is recorded in that case.
        /// </summary>
        public string checkDataType(ushort type, ushort len)
        {
            for(int i = 0; i < AddedBaseDataTypeList.Count; i ++)
            {
                if(AddedBaseDataTypeList[i].Type == type)
                {
                    // Codes 9 to 11 can have several sizes, so a recorded entry matches only if
                    // its bit length is the same. Other codes match on the code alone.
                    if (type >= 9 && type <= 11)
                    {
                        if (AddedBaseDataTypeList[i].BitSize == len)
                        {
                            return AddedBaseDataTypeList[i].Name;
                        }
                    }
                    else
                    {
                        return AddedBaseDataTypeList[i].Name;
                    }
                }
            }
            for(int i = 0; i < BaseDataTypeList.Count; i ++)
            {
                if(BaseDataTypeList[i].Type == type)
                {
                    if(type >= 9 && type <= 11)
                    {
                        // Integer division. Type 10 with len 64 over 8 bits gives 8 elements,
                        // named ARRAY [0..7] OF BYTE, LBound 0, BaseType USINT.
                        ushort elementCount = (ushort)(len / BaseDataTypeList[i].BitSize);
                        DataType newType = new DataType();
                        newType.BitSize = len;
                        newType.Type = BaseDataTypeList[i].Type;
                        newType.Name = string.Format(BaseDataTypeList[i].Name, elementCount, elementCount - 1);
                        newType.LBound = 0;
                        newType.Elements = elementCount;
                        if (type == 10)
                        {                            
                            newType.BaseType = "USINT";
                        }
                        else if (type == 11)
                        {
                            newType.BaseType = "UINT";
                        }
                        newType.BitSize = len;
                        addBaseDataType(newType);
                        return newType.Name;
                    }
                    else
                    {
                        // Records the table's own object rather than a new one, so the same
                        // instance appears in both lists.
                        addBaseDataType(BaseDataTypeList[i]);
                        return BaseDataTypeList[i].Name;
                    }
                }
            }
            return "";
        }

        public void addBaseDataType(DataType inDataType)
        {
            if(AddedBaseDataTypeList.Count == 0)
            {
                AddedBaseDataTypeList.Add(inDataType);
            }
            else
            {
                // Insertion stops before the first entry with a larger Type, or with the same Type
                // and a larger BitSize. If no entry qualifies, the new type is appended.
                for(int i = 0; i < AddedBaseDataTypeList.Count; i ++)
                {
                    if (inDataType.Type <= AddedBaseDataTypeList[i].Type)
                    {
                        if (inDataType.Type == AddedBaseDataTypeList[i].Type)
                        {
                            if (inDataType.BitSize < AddedBaseDataTypeList[i].BitSize)
                            {
                                AddedBaseDataTypeList.Insert(i, inDataType);
                                return;
                            }
                        }
                        else
                        {
                            AddedBaseDataTypeList.Insert(i, inDataType);
                            return;
                        }
                    }
                }
                AddedBaseDataTypeList.Add(inDataType);
            }
        }

        /// <summary>
        /// Looks only at the base table, returning the first name for the code or "" if none.
        /// Unlike checkDataType, it records nothing.
        /// </summary>
        public string getBaseDataTypeName(ushort inType)
        {
            for (int i = 0; i < BaseDataTypeList.Count; i++)
            {
                if(BaseDataTypeList[i].Type == inType)
                {
                    return BaseDataTypeList[i].Name;
                }
            }
            return "";
        }

        /// <summary>
        /// Appended in call order, with no duplicate check or sorting.
        /// </summary>
        public void AddCustomDataType(DataType inDT)
        {
            AddedCustomDataTypeList.Add(inDT);
        }
    }
}
