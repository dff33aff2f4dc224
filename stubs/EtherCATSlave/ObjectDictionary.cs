// Stand-in for an EtherCAT slave device: its CoE object dictionary and the mailbox services that
// ESIGenerator uses (SDO upload and SDO information). Not a real slave.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EtherCATSlave
{
    class Entry
    {
        public byte Sub;
        public ushort Type;
        public ushort Bits;
        public ushort Access;
        public string Name;
        public byte[] Value;
    }

    class CoeObject
    {
        public ushort Index;
        public ushort Type;
        public byte Code;
        public string Name;
        public List<Entry> Entries = new List<Entry>();
    }

    class ObjectDictionary
    {
        const ushort BOOL = 1, SINT = 2, INT = 3, DINT = 4, USINT = 5, UINT = 6, UDINT = 7, REAL = 8, STRING = 9;
        const ushort RO = 0x07, RW = 0x3F, TX = 0x80, RX = 0x40, BACKUP = 0x100, SETTING = 0x200;

        private readonly SortedDictionary<ushort, CoeObject> objects = new SortedDictionary<ushort, CoeObject>();
        private byte counter;

        public ObjectDictionary()
        {
            byte[] name = Encoding.ASCII.GetBytes("Stand-in Slave");
            Variable(0x1000, "Device type", UDINT, 32, RO, BitConverter.GetBytes(0x00001389));
            Variable(0x1008, "Device name", STRING, (ushort)(name.Length * 8), RO, name);
            Record(0x1018, "Identity", 0x23, RO,
                Item("Vendor ID", UDINT, 32, RO, Slave.VendorId),
                Item("Product code", UDINT, 32, RO, Slave.ProductCode),
                Item("Revision", UDINT, 32, RO, Slave.RevisionNo),
                Item("Serial number", UDINT, 32, RO, Slave.SerialNo));
            Record(0x1600, "Outputs mapping 1", 0x21, RO, Item("Output 1", UDINT, 32, RO, 0x70000108u));
            Record(0x1601, "Outputs mapping 2", 0x21, RW,
                Item("Output 1", UDINT, 32, RW, 0x70000108u),
                Item("Output 2", UDINT, 32, RW, 0x70000210u));
            Record(0x1A00, "Inputs mapping", 0x21, RO,
                Item("Input 1", UDINT, 32, RO, 0x60000108u),
                Item("Input 2", UDINT, 32, RO, 0x60000220u));
            Array(0x1C00, "Sync manager type", USINT, 8, 1, 2, 3, 4);
            Array(0x1C12, "RxPDO assign", UINT, 16, 0x1600);
            Array(0x1C13, "TxPDO assign", UINT, 16, 0x1A00);
            for (ushort i = 0; i < 18; i++)
            {
                ushort[] types = { UINT, UDINT, INT, DINT, SINT, REAL, BOOL };
                ushort[] bits = { 16, 32, 16, 32, 8, 32, 1 };
                Variable((ushort)(0x2000 + i), "Parameter " + i, types[i % 7], bits[i % 7], RW, new byte[(bits[i % 7] + 7) / 8]);
            }
            Record(0x6000, "Inputs", 0x40, RO,
                Item("Input 1", USINT, 8, RO | TX, 0u),
                Item("Input 2", UDINT, 32, RO | TX, 0u));
            Record(0x7000, "Outputs", 0x41, RO,
                Item("Output 1", USINT, 8, RW | RX, 0u),
                Item("Output 2", UINT, 16, RW | RX, 0u));
            Record(0x8000, "Settings", 0x42, RO, Item("Limit", UINT, 16, RW | BACKUP | SETTING, 100u));
        }

        private static Entry Item(string name, ushort type, ushort bits, ushort access, uint value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            System.Array.Resize(ref bytes, bits / 8);
            return new Entry { Name = name, Type = type, Bits = bits, Access = access, Value = bytes };
        }

        private void Variable(ushort index, string name, ushort type, ushort bits, ushort access, byte[] value)
        {
            CoeObject obj = new CoeObject { Index = index, Type = type, Code = 7, Name = name };
            obj.Entries.Add(new Entry { Sub = 0, Name = name, Type = type, Bits = bits, Access = access, Value = value });
            objects[index] = obj;
        }

        private void Record(ushort index, string name, ushort type, ushort countAccess, params Entry[] entries)
        {
            CoeObject obj = new CoeObject { Index = index, Type = type, Code = 9, Name = name };
            obj.Entries.Add(Item("Number of entries", USINT, 8, countAccess, (uint)entries.Length));
            for (int i = 0; i < entries.Length; i++)
            {
                entries[i].Sub = (byte)(i + 1);
                obj.Entries.Add(entries[i]);
            }
            objects[index] = obj;
        }

        private void Array(ushort index, string name, ushort type, ushort bits, params uint[] values)
        {
            CoeObject obj = new CoeObject { Index = index, Type = type, Code = 8, Name = name };
            obj.Entries.Add(Item("Number of entries", USINT, 8, RO, (uint)values.Length));
            for (int i = 0; i < values.Length; i++)
            {
                Entry e = Item("Entry " + (i + 1), type, bits, RO, values[i]);
                e.Sub = (byte)(i + 1);
                obj.Entries.Add(e);
            }
            objects[index] = obj;
        }

        private Entry Find(ushort index, byte sub)
        {
            return objects.TryGetValue(index, out CoeObject obj) ? obj.Entries.FirstOrDefault(e => e.Sub == sub) : null;
        }

        /// <summary>
        /// Answers one mailbox request written to the output mailbox with the replies to queue.
        /// </summary>
        public List<byte[]> Answer(byte[] request)
        {
            List<byte[]> replies = new List<byte[]>();
            int service = request[7] >> 4;
            if ((request[5] & 0x0F) != 3)
            {
                replies.Add(MailboxError(2));
            }
            else if (service == 2 && request[8] == 0x40)
            {
                replies.Add(Upload(BitConverter.ToUInt16(request, 9), request[11]));
            }
            else if (service == 8 && (request[8] & 0x7F) == 1)
            {
                replies.AddRange(ObjectList(BitConverter.ToUInt16(request, 12)));
            }
            else if (service == 8 && (request[8] & 0x7F) == 3)
            {
                replies.Add(ObjectDescription(BitConverter.ToUInt16(request, 12)));
            }
            else if (service == 8 && (request[8] & 0x7F) == 5)
            {
                replies.Add(EntryDescription(BitConverter.ToUInt16(request, 12), request[14], request[15]));
            }
            else
            {
                replies.Add(MailboxError(4));
            }
            return replies;
        }

        private byte[] Upload(ushort index, byte sub)
        {
            Entry entry = Find(index, sub);
            List<byte> body = new List<byte> { 0x00, 0x30 };
            if (entry == null)
            {
                body.AddRange(new byte[] { 0x80, (byte)index, (byte)(index >> 8), sub });
                body.AddRange(BitConverter.GetBytes(objects.ContainsKey(index) ? 0x06090011u : 0x06020000u));
            }
            else if (entry.Value.Length <= 4)
            {
                body.AddRange(new byte[] { (byte)(0x43 | (4 - entry.Value.Length) << 2), (byte)index, (byte)(index >> 8), sub });
                body.AddRange(entry.Value);
                body.AddRange(new byte[4 - entry.Value.Length]);
            }
            else
            {
                // A value longer than four bytes is sent whole in one normal upload response,
                // whatever the mailbox size. A real CoE slave switches to segmented upload when
                // the data does not fit its mailbox.
                body.AddRange(new byte[] { 0x41, (byte)index, (byte)(index >> 8), sub });
                body.AddRange(BitConverter.GetBytes((uint)entry.Value.Length));
                body.AddRange(entry.Value);
            }
            return Mailbox(3, body);
        }

        /// <summary>
        /// listType is only echoed in the first fragment, and every index in the dictionary is
        /// returned for any list type. A real CoE slave answers the other list types with only the
        /// matching subset, such as the RxPDO-mappable or backup objects.
        /// </summary>
        private List<byte[]> ObjectList(ushort listType)
        {
            List<byte[]> replies = new List<byte[]>();
            List<ushort> indexes = objects.Keys.ToList();
            int first = (Slave.MailboxSize - 14) / 2;
            int later = (Slave.MailboxSize - 12) / 2;
            int fragments = 1 + (indexes.Count > first ? (indexes.Count - first + later - 1) / later : 0);
            int at = 0;
            for (int f = 0; f < fragments; f++)
            {
                int left = fragments - 1 - f;
                List<byte> body = Information(2, left);
                if (f == 0)
                {
                    body.AddRange(BitConverter.GetBytes(listType));
                }
                int count = Math.Min(indexes.Count - at, f == 0 ? first : later);
                foreach (ushort index in indexes.GetRange(at, count))
                {
                    body.AddRange(BitConverter.GetBytes(index));
                }
                at += count;
                replies.Add(Mailbox(3, body));
            }
            return replies;
        }

        private byte[] ObjectDescription(ushort index)
        {
            if (!objects.TryGetValue(index, out CoeObject obj))
            {
                return InformationError(0x06020000);
            }
            List<byte> body = Information(4, 0);
            body.AddRange(BitConverter.GetBytes(index));
            body.AddRange(BitConverter.GetBytes(obj.Type));
            body.Add(obj.Entries.Last().Sub);
            body.Add(obj.Code);
            body.AddRange(Encoding.ASCII.GetBytes(obj.Name));
            return Mailbox(3, body);
        }

        private byte[] EntryDescription(ushort index, byte sub, byte valueInfo)
        {
            Entry entry = Find(index, sub);
            if (entry == null)
            {
                return InformationError(objects.ContainsKey(index) ? 0x06090011u : 0x06020000u);
            }
            List<byte> body = Information(6, 0);
            body.AddRange(BitConverter.GetBytes(index));
            body.Add(sub);
            // valueInfo is echoed but otherwise ignored, so the reply carries only type, bit
            // length, access and name. A real slave appends the unit, default, minimum or maximum
            // value when the matching valueInfo bits ask for them.
            body.Add(valueInfo);
            body.AddRange(BitConverter.GetBytes(entry.Type));
            body.AddRange(BitConverter.GetBytes(entry.Bits));
            body.AddRange(BitConverter.GetBytes(entry.Access));
            body.AddRange(Encoding.ASCII.GetBytes(entry.Name));
            return Mailbox(3, body);
        }

        private static List<byte> Information(byte opCode, int fragmentsLeft)
        {
            byte more = (byte)(fragmentsLeft > 0 ? 0x80 : 0);
            return new List<byte> { 0x00, 0x80, (byte)(opCode | more), 0, (byte)fragmentsLeft, (byte)(fragmentsLeft >> 8) };
        }

        private byte[] InformationError(uint abortCode)
        {
            List<byte> body = Information(7, 0);
            body.AddRange(BitConverter.GetBytes(abortCode));
            return Mailbox(3, body);
        }

        private byte[] MailboxError(ushort detail)
        {
            List<byte> body = new List<byte>();
            body.AddRange(BitConverter.GetBytes((ushort)1));
            body.AddRange(BitConverter.GetBytes(detail));
            return Mailbox(0, body);
        }

        private byte[] Mailbox(byte type, List<byte> body)
        {
            counter = (byte)(counter % 7 + 1);
            List<byte> mailbox = new List<byte>();
            mailbox.AddRange(BitConverter.GetBytes((ushort)body.Count));
            mailbox.AddRange(new byte[] { 0, 0, 0, (byte)(type | counter << 4) });
            mailbox.AddRange(body);
            return mailbox.ToArray();
        }
    }
}
