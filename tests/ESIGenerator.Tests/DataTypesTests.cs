/*
 * Checks the names that DataTypes.checkDataType gives for sized and repeated types, and the
 * entries it keeps in AddedBaseDataTypeList and their order. It also checks the sub-indexes and
 * bit offsets that DataType.addSubDataItem assigns to record items.
 */
using System.Linq;
using Xunit;

namespace ESIGenerator.Tests
{
    public class DataTypesTests
    {
        [Fact]
        public void SizedTypesGetTheirNamesAndArrayInfo()
        {
            DataTypes types = new DataTypes();

            // Sizes are given in bits. 112 bits gives STRING(14) (112 / 8), type 10 with 32 bits
            // gives four 8-bit elements 0..3, and type 11 with 64 bits gives four 16-bit elements.
            Assert.Equal("STRING(14)", types.checkDataType(9, 112));
            Assert.Equal("ARRAY [0..3] OF BYTE", types.checkDataType(10, 32));
            Assert.Equal("ARRAY [0..3] OF UINT", types.checkDataType(11, 64));

            DataType text = types.AddedBaseDataTypeList.Single(t => t.Type == 9);
            DataType bytes = types.AddedBaseDataTypeList.Single(t => t.Type == 10);
            DataType words = types.AddedBaseDataTypeList.Single(t => t.Type == 11);
            Assert.Null(text.BaseType);
            // The byte array is expected to keep USINT as its element type even though its name
            // says BYTE.
            Assert.Equal(new object[] { "USINT", (ushort)0, (ushort)4, (ushort)32 }, new object[] { bytes.BaseType, bytes.LBound, bytes.Elements, bytes.BitSize });
            Assert.Equal(new object[] { "UINT", (ushort)0, (ushort)4, (ushort)64 }, new object[] { words.BaseType, words.LBound, words.Elements, words.BitSize });
        }

        [Fact]
        public void UsedTypesAreFoundAgainAndKeptInOrder()
        {
            DataTypes types = new DataTypes();

            types.checkDataType(7, 32);
            types.checkDataType(9, 64);
            types.checkDataType(5, 8);
            types.checkDataType(9, 16);
            types.checkDataType(7, 0);
            Assert.Equal("STRING(8)", types.checkDataType(9, 64));

            // The expected order follows type number and then string length, not call order: USINT
            // (5), UDINT (7), STRING(2), STRING(8). The second UDINT, even with 0 bits, and the
            // second STRING(8) add no entry.
            Assert.Equal(new[] { "USINT", "UDINT", "STRING(2)", "STRING(8)" }, types.AddedBaseDataTypeList.Select(t => t.Name));
            // An unknown type number gives an empty name and adds nothing, so the count stays at
            // 4.
            Assert.Equal("", types.checkDataType(99, 8));
            Assert.Equal(4, types.AddedBaseDataTypeList.Count);
        }

        [Fact]
        public void SubItemsArePlacedAfterEachOther()
        {
            DataType record = new DataType();

            record.addSubDataItem(new SubDataItem { SubIdx = 9, TypeNumber = 5, BitSize = 8 });
            record.addSubDataItem(new SubDataItem { TypeNumber = 1, BitSize = 1 });
            record.addSubDataItem(new SubDataItem { SubIdx = 2, TypeNumber = 48, BitSize = 1 });
            record.addSubDataItem(new SubDataItem { SubIdx = 3, TypeNumber = 6, BitSize = 16 });

            // Sub-indexes are renumbered 0 to 3 in call order, ignoring the SubIdx values 9, 0, 2
            // and 3 that were passed.
            Assert.Equal(new ushort[] { 0, 1, 2, 3 }, record.SubItems.Select(s => s.SubIdx));
            // The 8-bit first item is at 0, yet the next starts at 16. The two 1-bit items sit at
            // 16 and 17, and the 16-bit item moves from 18 up to the byte boundary 24, so the
            // total is 24 + 16 = 40.
            Assert.Equal(new ushort[] { 0, 16, 17, 24 }, record.SubItems.Select(s => s.BitOffs));
            Assert.Equal(40, record.BitSize);
        }
    }
}
