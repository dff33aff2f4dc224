// Stand-in for an EtherCAT slave device: one slave controller with its register memory and its
// configuration memory (SII). Not a real slave; it answers only what ESIGenerator asks.
using System;
using System.Collections.Generic;

namespace EtherCATSlave
{
    class Slave
    {
        public const ushort MailboxOut = 0x1000;
        public const ushort MailboxIn = 0x1080;
        public const ushort MailboxSize = 64;
        public const uint VendorId = 0x00000ABC;
        public const uint ProductCode = 0x00012345;
        public const uint RevisionNo = 0x00020001;
        public const uint SerialNo = 0x00000007;

        private readonly byte[] memory = new byte[0x10000];
        private readonly byte[] sii = BuildSii();
        private readonly Queue<byte[]> replies = new Queue<byte[]>();
        private readonly ObjectDictionary dictionary = new ObjectDictionary();
        private bool mailboxFull;

        public Slave()
        {
            memory[0x0130] = 1; // AL status: INIT
        }

        /// <summary>
        /// Tells whether a frame is an EtherCAT frame on its way from a master (not yet returned).
        /// </summary>
        public static bool FromMaster(byte[] frame)
        {
            return frame.Length >= 28 && frame[12] == 0x88 && frame[13] == 0xA4 && (frame[6] & 0x02) == 0;
        }

        /// <summary>
        /// Processes the frame in place as it passes this slave. A position-addressed datagram is
        /// this slave's when its address is 0, and every slave on the line adds one to it.
        /// </summary>
        public void Pass(byte[] reply)
        {
            byte cmd = reply[16];
            ushort adp = BitConverter.ToUInt16(reply, 18);
            ushort ado = BitConverter.ToUInt16(reply, 20);
            int length = BitConverter.ToUInt16(reply, 22) & 0x07FF;
            int wkc = 26 + length;
            // A request written to the mailbox is taken out of it after the next datagram.
            bool busy = mailboxFull;
            mailboxFull = false;
            if (wkc + 2 > reply.Length)
            {
                return;
            }
            BitConverter.GetBytes((ushort)(adp + 1)).CopyTo(reply, 18);
            if (ado + length > memory.Length || adp != 0)
            {
                return;
            }
            if (cmd == 1)
            {
                if (ado == MailboxIn)
                {
                    if (replies.Count == 0)
                    {
                        return;
                    }
                    byte[] mailbox = replies.Dequeue();
                    Array.Clear(reply, 26, length);
                    Array.Copy(mailbox, 0, reply, 26, Math.Min(length, mailbox.Length));
                }
                else
                {
                    Array.Copy(memory, ado, reply, 26, length);
                }
                reply[wkc]++;
            }
            else if (cmd == 2)
            {
                if (ado == MailboxOut && busy)
                {
                    return; // the mailbox is still full: the write is refused
                }
                mailboxFull = ado == MailboxOut;
                Array.Copy(reply, 26, memory, ado, length);
                reply[wkc]++;
                Written(ado, length, reply);
            }
        }

        private void Written(ushort ado, int length, byte[] frame)
        {
            if (ado <= 0x0120 && 0x0120 < ado + length)
            {
                memory[0x0130] = (byte)(memory[0x0120] & 0x0F);
            }
            if (ado <= 0x0503 && 0x0503 < ado + length && (memory[0x0503] & 0x01) != 0)
            {
                int word = BitConverter.ToInt32(memory, 0x0504);
                for (int i = 0; i < 8; i++)
                {
                    int at = word * 2 + i;
                    memory[0x0508 + i] = at < sii.Length ? sii[at] : (byte)0xFF;
                }
                memory[0x0503] = 0;
            }
            if (ado == 0x0800)
            {
                replies.Clear();
            }
            if (ado == MailboxOut)
            {
                byte[] request = new byte[length];
                Array.Copy(frame, 26, request, 0, length);
                foreach (byte[] mailbox in dictionary.Answer(request))
                {
                    replies.Enqueue(mailbox);
                }
            }
        }

        /// <summary>
        /// The configuration memory: the fixed area up to word 0x3F, then the categories.
        /// </summary>
        private static byte[] BuildSii()
        {
            List<byte> sii = new List<byte>();
            void Word(int value) { sii.Add((byte)value); sii.Add((byte)(value >> 8)); }
            void Category(int type, byte[] data)
            {
                Word(type);
                Word((data.Length + 1) / 2);
                sii.AddRange(data);
                if (data.Length % 2 != 0) sii.Add(0);
            }

            ushort[] config = { 0x0C05, 0x0E00, 0x0000, 0x0000, 0x0000, 0x0000, 0x0000, 0x0000 };
            foreach (ushort w in config) Word(w);
            foreach (uint id in new[] { VendorId, ProductCode, RevisionNo, SerialNo })
            {
                Word((int)(id & 0xFFFF));
                Word((int)(id >> 16));
            }
            while (sii.Count < 0x14 * 2) Word(0);
            foreach (int w in new[] { 0x1000, 0x0080, 0x1080, 0x0080 }) Word(w); // bootstrap mailbox
            foreach (int w in new[] { MailboxOut, MailboxSize, MailboxIn, MailboxSize }) Word(w);
            Word(0x000C); // mailbox protocols: CoE and FoE
            while (sii.Count < 0x3E * 2) Word(0);
            Word(7); // size: 8 Kbit
            Word(1); // version

            byte[] name = System.Text.Encoding.ASCII.GetBytes("Stand-in Slave");
            List<byte> strings = new List<byte> { 1, (byte)name.Length };
            strings.AddRange(name);
            Category(0x000A, strings.ToArray());
            Category(0x0800, new byte[512]); // vendor specific: puts the categories below past word 255
            byte[] general = new byte[32];
            general[3] = 1; // name string
            general[5] = 0x0F; // CoE: enabled, SDO information, PDO assign, PDO configuration
            general[6] = 1; // FoE
            general[7] = 0; // EoE
            Category(0x001E, general);
            Category(0x0028, new byte[] { 1, 2, 3, 0 }); // FMMU: outputs, inputs, mailbox state
            List<byte> sm = new List<byte>();
            void SyncManager(ushort start, ushort size, byte control, byte type)
            {
                sm.AddRange(BitConverter.GetBytes(start));
                sm.AddRange(BitConverter.GetBytes(size));
                sm.AddRange(new byte[] { control, 0, 1, type });
            }
            SyncManager(MailboxOut, MailboxSize, 0x26, 1);
            SyncManager(MailboxIn, MailboxSize, 0x22, 2);
            SyncManager(0x1100, 1, 0x64, 3);
            SyncManager(0x1180, 5, 0x20, 4);
            Category(0x0029, sm.ToArray());
            Word(0xFFFF);
            while (sii.Count < 1024) sii.Add(0xFF);
            return sii.ToArray();
        }
    }
}
