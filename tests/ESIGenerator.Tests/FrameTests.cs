/*
 * Checks the byte layouts of frames that are built or parsed without a device. These are an
 * EtherCAT datagram to send and a received one, the mailbox requests (SDO inside a CoE header
 * inside a mailbox header), and the description replies. Each test fills or compares fixed byte
 * positions by hand.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace ESIGenerator.Tests
{
    public class FrameTests
    {
        [Fact]
        public void DatagramIsBuiltWithReversedWriteData()
        {
            byte[] frame = new EtherCATframe(0x02, 0, 0x0120, 2, 0, false, new byte[] { 1, 2 }).EthernetFrame();

            Assert.Equal(60, frame.Length);
            // The datagram holds command 0x02, address 0, offset 0x0120 and length 2, then the
            // data {1, 2} reversed to 2, 1, padded to the 60-byte Ethernet minimum.
            Assert.Equal(new byte[] { 0x88, 0xA4, 0x20, 0x10, 0x02, 0x00, 0x00, 0x00, 0x20, 0x01, 0x02, 0x00, 0x00, 0x00, 2, 1 },
                frame.Skip(12).Take(16));
            Assert.Equal(0, frame[28]);
        }

        [Fact]
        public void ReceivedDatagramIsParsedAndOtherFramesRefused()
        {
            byte[] frame = new byte[60];
            frame[12] = 0x88;
            frame[13] = 0xA4;
            // The length word 0x8003 yields 3 data bytes, 7, 0, 9 from offset 26, and Wkc is read
            // from bytes 29–30 right after them.
            frame[22] = 0x03;
            frame[23] = 0x80;
            frame[26] = 7;
            frame[28] = 9;
            frame[29] = 1;

            EtherCATframe parsed = new EtherCATframe(frame);
            Assert.Equal(new byte[] { 7, 0, 9 }, parsed.Data);
            Assert.Equal(1, parsed.Wkc);

            // A frame type other than 0x88 0xA4 at bytes 12–13 is refused.
            frame[12] = 0x08;
            frame[13] = 0x00;
            Assert.Throws<ArgumentException>(() => new EtherCATframe(frame));
        }

        [Fact]
        public void MailboxRequestLayouts()
        {
            Assert.Equal(new byte[] { 0x40, 0x18, 0x10, 0x02, 0, 0, 0, 0 }, new SDOUploadFrame(0, 0x1018, 2).GetFrame());
            Assert.Equal(new byte[] { 0x01, 0, 0, 0, 0x01, 0 }, new SDOFrame(1, 1).GetFrame());
            Assert.Equal(new byte[] { 0x05, 0, 0, 0, 0x18, 0x10, 0x02, 0 }, new SDOFrame(5, 0x1018, 0x0102).GetFrame());

            // The CoE number goes in the top four bits of a little-endian word: 8 << 12 = 0x8000,
            // written 00 80.
            CoEHeaderFrame coe = new CoEHeaderFrame(8, new SDOFrame(3, 0x1000));
            Assert.Equal(new byte[] { 0, 0x80, 0x03, 0, 0, 0, 0, 0x10 }, coe.GetFrame());
            // The mailbox header starts with the payload length 8, and the two 3 arguments share
            // byte 5 as 0x33.
            Assert.Equal(new byte[] { 8, 0, 0, 0, 0, 0x33, 0, 0x80, 0x03, 0, 0, 0, 0, 0x10, 0 },
                new MBHeaderFrame(0, 3, 3, coe).GetFrame());
        }

        [Fact]
        public void DescriptionRepliesAreRead()
        {
            byte[] obj = new byte[24];
            obj[0] = 18;
            obj[8] = 4;
            obj[12] = 0x18;
            obj[13] = 0x10;
            obj[14] = 0x23;
            obj[16] = 4;
            obj[17] = 9;
            // Index at 12–13, data type at 14–15, highest subindex at 16, object code at 17, and
            // the name from byte 18.
            Encoding.ASCII.GetBytes("Id").CopyTo(obj, 18);
            ObjectDescription od = new ObjectDescription(obj);
            Assert.Equal(new object[] { (ushort)0x1018, (ushort)0x23, (byte)4, (byte)9, "Id" },
                new object[] { od.ObjIndex, od.DataType, od.MaxSubInx, od.ObjCode, od.Name });

            byte[] entry = new byte[28];
            entry[0] = 22;
            entry[8] = 6;
            entry[16] = 7;
            entry[18] = 32;
            entry[20] = 0x07;
            entry[21] = 0x01;
            Encoding.ASCII.GetBytes("Vendor").CopyTo(entry, 22);
            SubObjectDescription sod = new SubObjectDescription(entry);
            Assert.Equal(new object[] { (ushort)7, (ushort)32, (ushort)0x107, "Vendor" }, new object[] { sod.Type, sod.BitLen, sod.Access, sod.Name });

            // A value of 7 instead of 6 at byte 8 makes the constructor leave every field empty
            // rather than throw.
            entry[8] = 7;
            SubObjectDescription error = new SubObjectDescription(entry);
            Assert.Equal(new object[] { (ushort)0, (ushort)0, (ushort)0, null }, new object[] { error.Type, error.BitLen, error.Access, error.Name });
        }
    }
}
