/*
 * Builds the fixed table of base data types that DataTypes looks names up in. Each entry pairs a
 * name with a numeric type code, object code 7 and a bit size. The name, code and size are then
 * matched or copied when DataTypes registers a used type. Three names are format templates:
 * STRING({0}) takes an element count and the two ARRAY names take the last index {1}.
 * DataTypes.checkDataType fills these in from a requested bit length.
 */
using System.Collections.Generic;

namespace ESIGenerator
{
    class BaseDataTypes
    {
        /// <summary>
        /// Holds the most recent list handed out. Each GetBaseDataTypes call replaces it, so
        /// earlier callers keep their own list.
        /// </summary>
        private static IList<DataType> BaseDataTypeList;

        public static IList<DataType> GetBaseDataTypes()
        {
            // Each call builds a fresh list, so changes a caller makes to one list do not reach
            // lists returned by later calls.
            BaseDataTypeList = new List<DataType>();
            BaseDataTypeList.Add(new DataType("BOOL", 1, 7, 1));
            BaseDataTypeList.Add(new DataType("USINT", 30, 7, 8));
            BaseDataTypeList.Add(new DataType("BIT1", 48, 7, 1));
            BaseDataTypeList.Add(new DataType("BIT2", 49, 7, 2));
            BaseDataTypeList.Add(new DataType("BIT3", 50, 7, 3));
            BaseDataTypeList.Add(new DataType("BIT4", 51, 7, 4));
            BaseDataTypeList.Add(new DataType("BIT5", 52, 7, 5));
            BaseDataTypeList.Add(new DataType("BIT6", 53, 7, 6));
            BaseDataTypeList.Add(new DataType("BIT7", 54, 7, 7));
            BaseDataTypeList.Add(new DataType("BIT8", 55, 7, 8));
            BaseDataTypeList.Add(new DataType("BITARR8", 45, 7, 8));
            BaseDataTypeList.Add(new DataType("BITARR16", 46, 7, 16));
            BaseDataTypeList.Add(new DataType("BITARR32", 47, 7, 32));
            BaseDataTypeList.Add(new DataType("SINT", 2, 7, 8));
            BaseDataTypeList.Add(new DataType("INT", 3, 7, 16));
            BaseDataTypeList.Add(new DataType("INT24", 16, 7, 24));
            BaseDataTypeList.Add(new DataType("DINT", 4, 7, 32));
            BaseDataTypeList.Add(new DataType("INT40", 18, 7, 40));
            BaseDataTypeList.Add(new DataType("INT48", 19, 7, 48));
            BaseDataTypeList.Add(new DataType("INT56", 20, 7, 56));
            BaseDataTypeList.Add(new DataType("LINT", 21, 7, 64));
            // USINT also appears above with code 30. Lookups by code treat the two entries
            // separately.
            BaseDataTypeList.Add(new DataType("USINT", 5, 7, 8));
            BaseDataTypeList.Add(new DataType("UINT", 6, 7, 16));
            BaseDataTypeList.Add(new DataType("UINT24", 22, 7, 24));
            BaseDataTypeList.Add(new DataType("UDINT", 7, 7, 32));
            BaseDataTypeList.Add(new DataType("UINT40", 24, 7, 40));
            BaseDataTypeList.Add(new DataType("UINT48", 25, 7, 48));
            BaseDataTypeList.Add(new DataType("UINT56", 26, 7, 56));
            BaseDataTypeList.Add(new DataType("ULINT", 27, 7, 64));
            BaseDataTypeList.Add(new DataType("REAL", 8, 7, 32));
            BaseDataTypeList.Add(new DataType("LREAL", 17, 7, 64));
            // For the template types (codes 9 to 11), the bit size is per element. The element
            // count is the requested length divided by this size; for example, 64 bits of type 9
            // gives STRING(8).
            BaseDataTypeList.Add(new DataType("STRING({0})", 9, 7, 8));
            BaseDataTypeList.Add(new DataType("ARRAY [0..{1}] OF BYTE", 10, 7, 8));
            BaseDataTypeList.Add(new DataType("ARRAY [0..{1}] OF UINT", 11, 7, 16));

            return BaseDataTypeList;
        }


    }
}
