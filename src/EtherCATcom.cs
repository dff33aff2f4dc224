/*
 * Talks EtherCAT to one slave over a raw network interface opened through SharpPcap. Each register
 * read or write becomes one datagram in its own broadcast Ethernet frame, and the frame the slave
 * sends back carries the answer. EtherCATcom builds on these two primitives to read the slave
 * EEPROM, change the slave's state, copy the sync manager setup from EEPROM into the slave, and
 * exchange CoE mailbox messages. InitSlave must run before any mailbox call, because it fills the
 * mailbox address and size fields that SendMailbox and ReceiveMailbox use. Outgoing messages nest
 * an SDO body in a CoE header in a mailbox header, and ObjectDescription and SubObjectDescription
 * decode the raw answers.
 */
using System;
using SharpPcap;
using System.Collections.Generic;
using System.Threading;

namespace ESIGenerator
{

    /// <summary>
    /// Holds the open capture device, the slave's sync manager layout and the mailbox counter; all
    /// traffic of one instance goes through this one device.
    /// </summary>
    public class EtherCATcom
    {
        private SharpPcap.ILiveDevice Device;

        /// <summary>
        /// This field and the fifteen after it are filled only by InitSlave, from the four 8-byte
        /// sync manager entries in EEPROM: the first entry sets the MBx...In fields, the second
        /// MBx...Out, the third IO...In and the fourth IO...Out. Each entry gives a start address,
        /// a length, a control byte (entry byte 4) and an enable byte (entry byte 6).
        /// </summary>
        public ushort MBxAddrIn;

        public ushort MBxSizeIn;

        public byte MBxCBIn;

        public byte MBxEnableIn;


        public ushort MBxAddrOut;

        public ushort MBxSizeOut;

        public byte MBxCBOut;

        public byte MBxEnableOut;

        public ushort IOAddrIn;

        public ushort IOSizeIn;

        public byte IOCBIn;

        public byte  IOEnableIn;
        public ushort IOAddrOut;
        public ushort IOSizeOut;
        public byte IOCBOut;
        public byte IOEnableOut;

        /// <summary>
        /// Mailbox counter; get_counter advances it before use, so the first message carries 2.
        /// </summary>
        private ushort Counter = 1;



        /// <summary>
        /// Opens the interface at the given position in SharpPcap's device list; the same position
        /// in NW.GetNetworkNames gives its name.
        /// </summary>
        public EtherCATcom(int deviceIndex)
         {
            Device = NW.GetAndOpenDevice(deviceIndex);
         }

        public void CloseDevice()
        {
            Device.Close();
        }

        /// <summary>
        /// Resets the slave to INIT, walks the EEPROM category list to the sync manager category,
        /// records four entries and writes them to the sync manager registers at 0x0800. Throws if
        /// nothing answers, the category is missing, or either register write gets a working
        /// counter of 0.
        /// </summary>
        public void InitSlave(ushort slave)
        {
            // Word address where the EEPROM category list starts; the loop below moves it from one
            // category header to the next.
            ushort SM_TYP_EEPROM_Adress = 0x0040;
            // TransitSlaveState only sends the request and does not wait for the slave to reach
            // INIT.
            if (!TransitSlaveState(slave, (byte)SlaveState.INIT))             // Reset slave
            {
                throw new Exception("ERROR, Could not Reset Slave");
            }

           ResultObject responseObj = ReadEEPROM(slave, SM_TYP_EEPROM_Adress, 2);

            // A working counter of 0 on the first EEPROM data read means no device answered.
            if (responseObj.Wc == 0)
            {
                throw new Exception("ERROR, cant find Slave");
            }

          byte[] data = responseObj.Data;
          // ReadEEPROM returns its bytes reversed, so data[0]*0x100+data[1] rebuilds the
          // little-endian word as stored: stored bytes 29 00 come back as 00 29 and give 0x0029.
          ushort sm = data[0];
          sm *= 0x100;
          sm += data[1];

          // if not what we wanted read up to put the right cursor
          while (sm != 0x29)
          {
            // 0xFFFF marks the end of the category list; the address limit stops a walk over a
            // list that never ends.
            if (sm == 0xffff || SM_TYP_EEPROM_Adress > 1000)
            {
              throw new Exception("ERROR, cant find SYNC manager data in EEPROM");
            }
            if (sm != 0x29)
            {
              // The word after a category type holds that category's size in words.
              data = ReadEEPROM(slave, (ushort)(SM_TYP_EEPROM_Adress + 1), 2).Data;
              sm = data[0];
              sm *= 0x100;
              sm += data[1];

              ushort oldadress = SM_TYP_EEPROM_Adress;
              // Skips the 2-word header and the body: a category at 0x0040 with size 0x0010 puts
              // the next type word at 0x0052.
              SM_TYP_EEPROM_Adress = (ushort)(SM_TYP_EEPROM_Adress + 2 + sm);
              // The address stays unchanged only when 2+size wraps to 0 in 16 bits, that is, size
              // 0xFFFE.
              if (SM_TYP_EEPROM_Adress == oldadress)
              {
                throw new Exception("ERROR, Could not Init Slave");
              }
            }
            data = ReadEEPROM(slave, SM_TYP_EEPROM_Adress, 2).Data;
            sm = data[0];
            sm *= 0x100;
            sm += data[1];
          }

            // Each 4-byte read covers two words, so the reads at +2, +4 ... +16 take 32 contiguous
            // bytes, four 8-byte entries. After the reversal data1 holds stored bytes 3,2,1,0, so
            // data1[2]*256+data1[3] is the little-endian start address and data1[0]*256+data1[1]
            // the little-endian length.
            byte[] data1 = ReadEEPROM(slave, (ushort)(SM_TYP_EEPROM_Adress + 2), 4).Data;
            MBxAddrIn = (ushort)(data1[2] * 256 + data1[3]);
            MBxSizeIn = (ushort)(data1[0] * 256 + data1[1]);
            Console.WriteLine("MBxAddrIn: {0} MBxSizeIn: {1}",MBxAddrIn,MBxSizeIn);
            byte[] data2 = ReadEEPROM(slave, (ushort)(SM_TYP_EEPROM_Adress + 4), 4).Data;
            // data2 holds entry bytes 4 to 7 reversed: index 3 is entry byte 4 and index 1 is
            // entry byte 6.
            MBxCBIn = data2[3];
            Console.WriteLine("MBxCBIn: {0}",MBxCBIn.ToString("x2"));
            MBxEnableIn = data2[1];

            byte[] data3 = ReadEEPROM(slave, (ushort)(SM_TYP_EEPROM_Adress + 6), 4).Data;
            MBxAddrOut = (ushort)(data3[2] * 256 + data3[3]);
            MBxSizeOut = (ushort)(data3[0] * 256 + data3[1]);
            Console.WriteLine("MBxAddrOut: {0} MBxSizeOut: {1}",MBxAddrOut,MBxSizeOut);
            byte[] data4 = ReadEEPROM(slave, (ushort)(SM_TYP_EEPROM_Adress + 8), 4).Data;
            MBxCBOut = data4[3];
            Console.WriteLine("MBxCBOut: {0}",MBxCBOut.ToString("x2"));
            MBxEnableOut = data4[1];
            byte[] data5 = ReadEEPROM(slave, (ushort)(SM_TYP_EEPROM_Adress + 10), 4).Data;
            IOAddrIn = (ushort)(data5[2] * 256 + data5[3]);
            IOSizeIn = (ushort)(data5[0] * 256 + data5[1]);
            Console.WriteLine("IOAddrIn: {0} IOSizeIn: {1}",IOAddrIn,IOSizeIn);
            byte[] data6 = ReadEEPROM(slave, (ushort)(SM_TYP_EEPROM_Adress + 12), 4).Data;
            IOCBIn = data6[3];
            Console.WriteLine("IOCBIn: {0}",IOCBIn.ToString("x2"));
            IOEnableIn = data6[1];
            byte[] data7 = ReadEEPROM(slave, (ushort)(SM_TYP_EEPROM_Adress + 14), 4).Data;
            IOAddrOut = (ushort)(data7[2] * 256 + data7[3]);
            IOSizeOut = (ushort)(data7[0] * 256 + data7[1]);
            Console.WriteLine("IOAddrOut: {0} IOSizeOut: {1}",IOAddrOut,IOSizeOut);
            byte[] data8 = ReadEEPROM(slave, (ushort)(SM_TYP_EEPROM_Adress + 16), 4).Data;
            IOCBOut = data8[3];
            Console.WriteLine("IOCBOut: {0}",IOCBOut.ToString("x2"));
            IOEnableOut = data8[1];

            // The chunks go in from last to first because APWR reverses the whole 32-byte array:
            // data1 then lands first and data8 last, so the slave receives the bytes in EEPROM
            // order.
            byte[] InitCmd = new byte[32];
            Array.Copy(data8, 0, InitCmd, 0, 4);
            Array.Copy(data7, 0, InitCmd, 4, 4);
            Array.Copy(data6, 0, InitCmd, 8, 4);
            Array.Copy(data5, 0, InitCmd, 12, 4);
            Array.Copy(data4, 0, InitCmd, 16, 4);
            Array.Copy(data3, 0, InitCmd, 20, 4);
            Array.Copy(data2, 0, InitCmd, 24, 4);
            Array.Copy(data1, 0, InitCmd, 28, 4);

            // Zeros are written over the same 32 bytes before the real settings.
            byte[] DummyData = new byte[32];
            if (this.APWR(slave, 0x0800, DummyData).Wc == 0)
            {
                throw new Exception("FAIL, could not init Slave(1)");
            }
            if (this.APWR(slave, 0x0800, InitCmd).Wc == 0)
            {
                throw new Exception("FAIL, could not init Slave(2)");
            }

        }





        /* 
            states
            INIT     = 1,
            PRE_OP   = 2,
            BOOT     = 3,
            SAFE_OP  = 4,
            OP       = 8
        */

        public bool TransitSlaveState(ushort slave, byte state)
        {
            // The AL status register at 0x0130 is read; a value above 0x0F has the error bit 0x10
            // set.
            byte currentState = GetSlaveState(slave);
            // The status, error bit included, is written back once to the control register at
            // 0x0120 to clear the error; if the bit remains, the method returns false.
            if (currentState > 0x0f)
            {
                // check for error bit set
                SetSlaveState(slave,currentState);
                currentState=GetSlaveState(slave);
                if (currentState > 0x0f)
                {
                    return false;
                }
            }

            byte ffstate=0x0f;

            // Only the low nibble is the state, so 0x12 is compared as 2.
            currentState = (byte)(currentState & ffstate);
            if (currentState == state)
            {
                return true;
            }
            // Returns true once the request is sent, without reading back the new state or
            // checking the working counter.
            SetSlaveState(slave,state);
            return true;
        }

        /// <summary>
        /// Reads one byte; when no reply parses, Data is the sent frame's zero-padded buffer and
        /// this gives 0.
        /// </summary>
        public byte GetSlaveState(ushort slave)
        {
            return APRD(slave, 0x0130, 1).Data[0];
        }

        /// <summary>
        /// Returns the working counter of the write to 0x0120.
        /// </summary>
        public ushort SetSlaveState(ushort slave, byte state)
        {
            byte[] stateb = new byte[1];
            stateb[0] = state;
            return APWR(slave,0x0120,stateb).Wc;
        }


        /// <summary>
        /// Reads bytes bytes from EEPROM word address adress through the slave's EEPROM interface
        /// registers and returns them reversed.
        /// </summary>
        public ResultObject ReadEEPROM(ushort slave, ushort adress, ushort bytes)
        {
            ResultObject ret;
            byte[] Edata;

            // The word address goes to 0x504, low byte first; APWR reverses the bytes it is given.
            byte[] adr = { (byte)(adress >> 8), (byte)adress };
            APWR(slave, 0x504, adr);

            Edata = new byte[1];

            // Writing 1 to 0x503 starts the read; the loop then waits for that byte to read back
            // as 00.
            Edata[0] = 1;
            APWR(slave, 0x503, Edata);
            int timeout;
            // Polls at most 1000 times, each poll lasting until the capture read times out. Only a
            // reply whose DataString is exactly "00" (one zero byte in a slave-sent frame) ends
            // the loop early; after 1000 polls the data register is read all the same.
            for (timeout = 0; timeout < 1000; timeout++)
            {

                ret = APRD(slave, 0x503, 1);

                if (ret.Wc == 1 && ret.DataString.Equals("00"))
                {
                    break;
                }

            }


            ret = APRD(slave, 0x508, bytes);
            // The reversal puts the last byte first, the order InitSlave expects when it rebuilds
            // words.
            Array.Reverse(ret.Data); 

            return ret;

        }





        /// <summary>
        /// Command 0x01 with the slave value as datagram address; no data goes out and length bytes
        /// are requested.
        /// </summary>
        public ResultObject APRD(ushort slave, ushort offset, ushort length)
        {
            EtherCATframe frame = new EtherCATframe(0x01, slave, offset, length, 0, false, null);

            return sendReceiveEctFrame(frame);
        }

        /// <summary>
        /// Command 0x02; the frame constructor reverses data in place, so the caller's array comes
        /// back reversed.
        /// </summary>
        public ResultObject APWR(ushort slave, ushort offset, byte[] data)
        {
            ushort length = (ushort)data.Length;
            EtherCATframe frame = new EtherCATframe(0x02, slave, offset, length, 0, false, data);
            return sendReceiveEctFrame(frame);

        }

        /// <summary>
        /// Sends one datagram and collects received frames until GetNextPacket reads no packet
        /// (read timeout) or 10 seconds pass. The result is taken from the last frame that parsed as
        /// EtherCAT. If none parsed, it falls back to the sent frame and its working counter of 0.
        /// It returns null if sending fails.
        /// </summary>
        private ResultObject sendReceiveEctFrame(EtherCATframe frame)
        {
            byte[] EctTransFrame;
            DateTime start = DateTime.Now;
            RawCapture rc = null;
            PacketCapture pc;

            String sData = "";
            ResultObject retO = new ResultObject();

            // Bit 0x02 of this source MAC's first byte is clear; slaves send the frame back with
            // that bit set, which the check below uses to tell replies from this frame's own
            // capture.
            byte[] source = { 0x11, 0x11, 0x11, 0x11, 0x11, 0x11 };
            byte[] dest = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
            Array.Copy(source, frame.SourceMac, 6);
            Array.Copy(dest, frame.DestMac, 6);

            // Serialized after the MACs are set, because EthernetFrame copies them into the bytes.
            EctTransFrame = frame.EthernetFrame();

            try
            {
                Device.SendPacket(EctTransFrame);
            }
            catch (Exception e)
            {
                Console.WriteLine("-- " + e.Message);
                return null;
            }

            // Reads packets until one read finds none within the 2 ms capture timeout or 10
            // seconds pass. No check ties a reply to this request, so any EtherCAT frame captured
            // here can become the result.
            while ((DateTime.Now - start < TimeSpan.FromSeconds(10)) && (Device.GetNextPacket(out pc) == GetPacketStatus.PacketRead))
            {
                rc = pc.GetPacket();
                byte[] tempData = (rc.Data);

                //Check to make sure it is not our own package
                try
                {
                    // Frames that are not EtherCAT, or too short, throw and are skipped; frame
                    // keeps its previous value.
                    frame = new EtherCATframe(tempData);
                }
                catch (Exception)
                {
                    continue;
                }

                // Only DataString depends on this bit; Data and Wc below come from the last parsed
                // frame, including this frame's own capture.
                if ((frame.SourceMac[0] & 0x02) != 0) // Check for locally administered address bit

                {

                    sData = BitConverter.ToString(frame.Data);
                    sData = sData.Replace("-", " ");
                }
            }

            // Timeout and Wkc are always false; callers judge success by Wc.
            retO.DataString = sData;
            retO.Data = frame.Data;
            retO.Timeout = false;
            retO.Wkc = false;
            retO.Wc = frame.Wkc;
            return retO;
        }


        /// <summary>
        /// Sends an SDO upload request for index and subIndex and returns the data bytes of the
        /// answer, cut from the raw mailbox by the length in its header.
        /// </summary>
        public byte[] SdoUpload(ushort slave, ushort index, ushort subIndex)
        {
            SDOFrames tempSdoFrame = new SDOUploadFrame(0, index, subIndex);
            CoEHeaderFrame tempCoEFrame = new CoEHeaderFrame(0x2, tempSdoFrame);
            MBHeaderFrame MbxFrame = new MBHeaderFrame(slave, (ushort)MbxType.COE, get_counter(), tempCoEFrame);
            SendMailbox(slave, MbxFrame);
            ResultObject MBResp = ReceiveMailbox(slave, MbxType.COE);
            // The little-endian mailbox length counts the bytes after the 6-byte mailbox header.
            ushort tempLength = (ushort)((MBResp.Data[1] * 0x100) + MBResp.Data[0]);


            // copy and return from offset and with wanted length


            byte[] retVal;
            // Byte 8 is the SDO command byte after the 6-byte mailbox and 2-byte CoE headers; bit
            // 0x02 is the expedited flag.
            if ((MBResp.Data[8] & 0x2) > 0)
            {
                // Expedited: data starts at 12, and the length counts 2 CoE + 4 SDO + 4 data, so a
                // length of 10 yields 10-6=4 bytes.
                retVal = new byte[tempLength - 6];
                Array.Copy(MBResp.Data, 12, retVal, 0, retVal.Length);

            }
            else
            {
                // Normal transfer: a 4-byte size comes first and data starts at 16, so a length of
                // 14 yields 14-10=4 bytes.
                retVal = new byte[tempLength - 10];
                Array.Copy(MBResp.Data, (6 + 4 + 6), retVal, 0, retVal.Length);
            }
            return retVal;

        }

        /// <summary>
        /// Sends an SDO Information body with opcode 0x01 and the list type, in a CoE header with
        /// service 0x08, and returns the raw mailbox answer.
        /// </summary>
        public ResultObject GetODList(ushort slave, ushort listType)
        {
            // expedited header
            SDOFrames Frame = new SDOFrame(0x01, listType);
            //CoE header
            CoEHeaderFrame CoeFrame = new CoEHeaderFrame(0x08, Frame);
            //Mailbox header
            MBHeaderFrame MbxFrame = new MBHeaderFrame(slave, (ushort)MbxType.COE, get_counter(), CoeFrame);
            SendMailbox(slave, MbxFrame);
            return ReceiveMailbox(slave, MbxType.COE);
        }


        /// <summary>
        /// The same exchange with opcode 0x03 for one object index; ObjectDescription parses the
        /// answer.
        /// </summary>
        public ObjectDescription GetObjectDescription(ushort slave, ushort index)
        {
            SDOFrames Frame = new SDOFrame(0x03, index);
            //CoE header
            CoEHeaderFrame CoeFrame = new CoEHeaderFrame(0x08, Frame);
            //Mailbox header
            MBHeaderFrame MbxFrame = new MBHeaderFrame(slave, (ushort)MbxType.COE, get_counter(), CoeFrame);
            SendMailbox(slave, MbxFrame);
            return new ObjectDescription(ReceiveMailbox(slave, MbxType.COE).Data);
        }

        /// <summary>
        /// Opcode 0x05 with index and subindex; the 8-byte SDO body carries the subindex in byte 6.
        /// </summary>
        public SubObjectDescription GetEntryDescription(ushort slave, ushort index, ushort subIndex)
        {
            SDOFrames Frame = new SDOFrame(0x05, index, subIndex);
            //CoE header
            CoEHeaderFrame CoeFrame = new CoEHeaderFrame(0x08, Frame);
            //Mailbox header
            MBHeaderFrame MbxFrame = new MBHeaderFrame(slave, (ushort)MbxType.COE, get_counter(), CoeFrame);
            SendMailbox(slave, MbxFrame);
            return new SubObjectDescription(ReceiveMailbox(slave, MbxType.COE).Data);
        }

        /// <summary>
        /// Writes one message into the mailbox at MBxAddrIn. InitSlave must have set MBxSizeIn to
        /// at least the message length, or the copy throws.
        /// </summary>
        public void SendMailbox(ushort slave, MBHeaderFrame mbh)
        {
            // The whole mailbox area is written, so the message is zero-padded to MBxSizeIn.
            byte[] dataIn = new byte[MBxSizeIn];
            byte[] frame = mbh.GetFrame();
            Array.Copy(frame, 0, dataIn, 0, frame.Length);
            // This reversal cancels the one APWR applies, so the slave gets the message in order.
            Array.Reverse(dataIn);
            ushort wc = 0;
            DateTime start = DateTime.Now;
            // This retries until exactly one device accepts the write, for up to 10 seconds. Each try
            // sends a copy, since APWR reverses the array it is given.
            while (wc != 1)
            {
                if (DateTime.Now - start > TimeSpan.FromSeconds(10))
                {
                    throw new Exception("Timeout when writing mailbox");
                }
                ResultObject result = APWR(slave, MBxAddrIn, (byte[])dataIn.Clone());
                wc = result == null ? (ushort)0 : result.Wc;
            }
        }

        /// <summary>
        /// Polls the mailbox at MBxAddrOut until a message of the requested type arrives, at most
        /// 1000 times with a 10 ms pause after each miss. Messages of other types are dropped, and
        /// a mailbox error message throws EtherCATmbxException with its detail code.
        /// </summary>
        public ResultObject ReceiveMailbox(ushort slave, MbxType RequestedMbxType)
        {
            ResultObject result;
            MbxType mbxType;
            for (int i = 0; i < 1000; i++)
            {
              // Reads the full MBxSizeOut bytes; a working counter of 1 means one device answered.
              result = APRD(slave, MBxAddrOut, MBxSizeOut);
              if (result.Wc == 1)
                {
                  try
                  {
                    // The low nibble of byte 5 is the mailbox type; the high nibble holds the
                    // counter.
                    mbxType = (MbxType)(result.Data[5] & 0x0F);
                  }
                  catch
                  {
                    throw new Exception("Invalid mailbox type");
                  }

              if (mbxType == MbxType.ERROR)
                  {
                    string message = "Mailbox response error: ";
                    // The error detail is the 16-bit value at bytes 8 and 9; an unlisted code
                    // leaves only the message prefix.
                    MbxErrorDetailEnum errorDetail = (MbxErrorDetailEnum)(BitConverter.ToUInt16(result.Data, 8));

                    switch (errorDetail)
                    {
                      case MbxErrorDetailEnum.SYNTAX:
                          message += "Syntax of 6 octet Mailbox Heder is wrong.";
                          break;
                      case MbxErrorDetailEnum.UNSUPPORTEDPROTOCOL:
                          message += "The Mailbox protocol is not supported.";
                          break;
                      case MbxErrorDetailEnum.INVALIDCHANNEL:
                          message += "Channel Field contains wrong value.";
                          break;
                      case MbxErrorDetailEnum.SERVICENOTSUPPORTED:
                         message += "The service in the Mailbox protocol is not supported.";
                         break;
                      case MbxErrorDetailEnum.INVALIDHEADER:
                         message += "The mailbox protocol header is wrong.";
                         break;
                      case MbxErrorDetailEnum.SIZETOOSHORT:
                         message += "Lenght of received mailbox data is too short.";
                         break;
                      case MbxErrorDetailEnum.NOMOREMEMORY:
                         message += "Mailbox protocol cannot be processed because of limited resources.";
                         break;
                      case MbxErrorDetailEnum.INVALIDSIZE:
                         message += "The length of the data is inconsistent.";
                         break;
                    }
                    throw new EtherCATmbxException(message)
                    {
                       mbxErrorDetail = errorDetail
                    };
                   }

              if (mbxType == RequestedMbxType)
              {
                 return result;
              }
            }
            // Reached after a read with another working counter or a message of another type, so
            // 1000 misses take at least 10 seconds.
            Thread.Sleep(10);

          }
        throw new Exception("Timeout when reading mailbox");
      }





        /// <summary>
        /// Yields 2, 3, ... 7, then 1 and 2 again, so the counter is never 0 and fits the 3 bits
        /// MBHeaderFrame puts above the type nibble.
        /// </summary>
        private ushort get_counter()
        {
            this.Counter++;
            if (this.Counter == 0x08)
            {
                this.Counter = 1;
            }
            return this.Counter;
        }


    }

	/// <summary>
	/// Result of one datagram exchange; Data and Wc come from the last parsed reply or, if none
	/// parsed, from the sent frame.
	/// </summary>
	public class ResultObject
	{
		public bool Timeout { get; set; }
		public bool Wkc { get; set; }
		public string DataString { get; set; }
		public Byte[] Data { get; set; }
		public UInt16 Wc { get; set; }

	}

    /// <summary>
    /// One EtherCAT datagram in an Ethernet frame. The first constructor builds a request and the
    /// second parses a received frame; only the first sets DatagramLength, which EthernetFrame
    /// uses.
    /// </summary>
    public class EtherCATframe
    {
        private byte cmd;
        private byte Idx;
        private UInt16 DatagramLength;
        private UInt16 DataLength;
        public byte[] Data { get; set; }
      private byte[] sourceMac = new byte[6];
      public byte[] SourceMac
      {
        get { return sourceMac; }
        set { sourceMac = value; }
      }
      private byte[] destMac = new byte[6];
      public byte[] DestMac
      {
        get { return destMac; }
        set { destMac = value; }
      }
      /// <summary>
      /// EtherType 0x88A4; the parsing constructor compares against it.
      /// </summary>
      private byte[] EthernetType = { 0x88, 0xA4 }; // length =2
      private byte[] EtherCATHeader = new byte[2];  // length =2
      private byte[] Address = new byte[2]; // length =2
      private byte[] Offset = new byte[2]; // length =2
      private byte[] Length = new byte[2]; // length =2
      private byte[] Irq = new byte[2];    // length =2
      private byte[] wkc = new byte[2];    // length =2

      /// <summary>
      /// Data is padded to at least 32 bytes, so the serialized frame is at least 28+32=60 bytes.
      /// The header word holds the padded length in its low 11 bits plus 0x1000: 32 gives 0x1020,
      /// stored 20 10.
      /// </summary>
      public EtherCATframe(byte initCmd, ushort initAddress, ushort initOffset, ushort initLength, byte initIdx, bool more, byte[] initData)
      {
        ushort minSize = 32;
        cmd = initCmd;
        DataLength = initLength;
        // A length of 4 gives DatagramLength 32, while the datagram's length field still says 4.
        DatagramLength = Math.Max(minSize, initLength);
        Data = new byte[DatagramLength];

        if (cmd == 0x02)
        {
          // Reverses the caller's own array; callers that reuse an array pass a clone.
          Array.Reverse(initData);
          Array.Copy(initData, 0, Data, 0, initLength);
        }

                 // Take care of length and bitformat
        EtherCATHeader= BitConverter.GetBytes((DatagramLength & 0x7FF) | 0x1000);
        Address=BitConverter.GetBytes(initAddress);
        Offset= BitConverter.GetBytes(initOffset);

        // Bit 15 of the length field says another datagram follows; APRD and APWR always pass
        // false.
        if (more)
        {
          Length=BitConverter.GetBytes(initLength|0x8000);
        }
        else
        {
          Length=BitConverter.GetBytes(initLength);
        }

        if (!BitConverter.IsLittleEndian)
        {
          Array.Reverse(EtherCATHeader);
          Array.Reverse(Address);
          Array.Reverse(Offset);
          Array.Reverse(Length);
        }
        Idx = initIdx;

      }

        /// <summary>
        /// Reads only the first datagram: header at 14, command 16, index 17, address 18, offset
        /// 20, length 22, interrupt 24, data from 26 and the working counter right after the data.
        /// A copy past the end becomes ArgumentException.
        /// </summary>
        public EtherCATframe(byte[] ethernetFrame)
        {
            // Compares the raw bytes at 12 and 13 with 0x88 0xA4, reading both the same way.
            if ((BitConverter.ToInt16(ethernetFrame, 12) != BitConverter.ToInt16(EthernetType, 0)))
            {
                throw new ArgumentException("Not EtherCAT type frame");
            }

            try
            {
                // MAC adresses
                Array.Copy(ethernetFrame, 0, destMac, 0, 6);
                Array.Copy(ethernetFrame, 6, sourceMac, 0, 6);

                // EtherCAT header
                Array.Copy(ethernetFrame, 14, EtherCATHeader, 0, 2);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(EtherCATHeader);
                }
                cmd = ethernetFrame[16];
                Idx = ethernetFrame[17];
                Array.Copy(ethernetFrame, 18, Address, 0, 2);
                Array.Copy(ethernetFrame, 20, Offset, 0, 2);
                Array.Copy(ethernetFrame, 22, Length, 0, 2);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(Address);
                    Array.Reverse(Offset);
                    Array.Reverse(Length);
                }
                // The low 12 bits give the data length; with length 4 the working counter is read
                // from bytes 30 and 31.
                DataLength = (ushort)(BitConverter.ToUInt16(Length,0) & 0x0fff);
                Array.Copy(ethernetFrame, 26 + DataLength, wkc, 0, 2);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(wkc);
                }
                Data = new byte[DataLength];
                Array.Copy(ethernetFrame, 26 , Data, 0, DataLength);

            }

            catch
            {
                throw new ArgumentException("Could not create EtherCAT frame");
            }
        }


        public byte[] EthernetFrame()
        {
            // Layout: 6 destination, 6 source, 2 EtherType, 2 header, command, index, address,
            // offset, length, interrupt (zero here), DatagramLength data bytes, 2 working counter
            // bytes.
            byte[] retArray = new byte[(28 + DatagramLength)];
            byte[] temp = {0x88,0xA4};

            Array.Copy(destMac, 0, retArray, 0, 6);

            Array.Copy(sourceMac, 0, retArray, 6, 6);

            Array.Copy(temp, 0, retArray, 12, 2);
            Array.Copy(EtherCATHeader, 0, retArray, 14, 2);
            retArray[16] = cmd;
            retArray[17] = Idx;
            Array.Copy(Address, 0, retArray, 18, 2);
            Array.Copy(Offset, 0, retArray, 20, 2);
            Array.Copy(Length, 0, retArray, 22, 2);
            Array.Copy(Irq, 0, retArray, 24, 2);
            Array.Copy(Data, 0, retArray, 26, DatagramLength);
            Array.Copy(wkc, 0, retArray, 26 + DatagramLength, 2);
            return retArray;
        }
        /// <summary>
        /// Little-endian working counter; a built frame holds 0, so a result with no parsed reply
        /// has Wc 0.
        /// </summary>
        public UInt16 Wkc
        {
          get
          {
              if (!BitConverter.IsLittleEndian)
              {
                  Array.Reverse(wkc);
              }
            return BitConverter.ToUInt16(wkc, 0);
          }
          set
          {
            wkc = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian)
            {
              Array.Reverse(wkc);
            }
          }
        }
    }

    /// <summary>
    /// SDO Information body: opcode byte, three zero bytes, then the 16-bit list type or index,
    /// little-endian. The three-argument form adds the subindex in byte 6 and a zero byte 7.
    /// </summary>
    public class SDOFrame : SDOFrames
    {
        private UInt16 OpCode;
        private UInt16 ListType;
        private UInt16 SubIndex;
        private UInt16 Length;

        /// <summary>
        /// first constructor
        /// </summary>        
        public SDOFrame(UInt16 opCode, UInt16 listType)
        {
            OpCode = opCode;
            ListType = listType;
            Length = 6;
        }

        /// <summary>
        /// second constructor
        /// </summary>        
        public SDOFrame(UInt16 opCode, UInt16 listType, UInt16 subIndex)
        {
            OpCode = opCode;
            ListType = listType;
            SubIndex = subIndex;
            Length = 8;
        }

        public byte[] GetFrame()
        {
            byte[] result = new byte[Length];
            byte[] opCode = BitConverter.GetBytes(OpCode);
            byte[] Reserved1 = new byte[3];
            byte[] ListTypeArray = BitConverter.GetBytes(ListType);
            byte[] SubIndexArray = new byte[2];
            if (Length == 8)
            {
                // Only the low byte of subIndex is sent.
                SubIndexArray[0] = (byte)SubIndex;
                SubIndexArray[1] = 0x00;

            }
            result[0] = opCode[0];
            Array.Copy(Reserved1, 0, result, 1, 3);
            Array.Copy(ListTypeArray, 0, result, 4, 2);
            if (Length == 8)
            {
                Array.Copy(SubIndexArray, 0, result, 6, 2);
            }

            return result;
        }

    }

    /// <summary>
    /// 8-byte SDO upload request: 0x40 in byte 0, index little-endian in bytes 1-2, subindex in
    /// byte 3, bytes 4-7 zero.
    /// </summary>
    public class SDOUploadFrame : SDOFrames
    {
      private UInt16 CompleteAccess;
      private UInt16 Index;
      private UInt16 SubIndex;
      private UInt16 Length;

      public SDOUploadFrame(UInt16 CompleteAccess, UInt16 Index, UInt16 SubIndex)
      {
        this.CompleteAccess = CompleteAccess;
        this.Index = Index;
        this.SubIndex = SubIndex;
        Length = 8;
      }

      public byte[] GetFrame()
      {


        byte[] result = new byte[Length];

        byte[] IndexArray = BitConverter.GetBytes(Index);
        byte[] SubIndexArray = BitConverter.GetBytes(SubIndex);

        result[0] = 0x40;
        Array.Copy(IndexArray, 0, result, 1, 2);
        result[3] = SubIndexArray[0];

        return result;



      }
    }

    /// <summary>
    /// Puts a 2-byte CoE header before an SDO body: byte 0 stays 0 and byte 1 has Service in its
    /// high nibble.
    /// </summary>
    public class CoEHeaderFrame
    {
        private UInt16 Service;
        private SDOFrames SDOHeader;

        public CoEHeaderFrame(UInt16 Service, SDOFrames SDOHeader)
        {
            this.Service = Service;
            this.SDOHeader = SDOHeader;
        }

        public byte[] GetFrame()
        {
            byte[] sdoArray = SDOHeader.GetFrame();
            byte[] temp = new byte[2 + sdoArray.Length];
            // Service 0x08 gives 0x80 and 0x2 gives 0x20; only the low byte of Service*0x10 is
            // taken.
            Array.Copy(BitConverter.GetBytes((Int16)(Service * 0x10)), 0, temp, 1, 1);
            Array.Copy(sdoArray, 0, temp, 2, sdoArray.Length);



            return temp;
        }
    }

    /// <summary>
    /// Mailbox header around a CoE message: CoE length, address, priority, and a type byte with the
    /// counter in its high nibble.
    /// </summary>
    public class MBHeaderFrame
    {
        private UInt16 Address;
        private UInt16 Priority;
        private UInt16 Type;
        private UInt16 Cnt;
        private CoEHeaderFrame CoEHF;

        public MBHeaderFrame(UInt16 address, UInt16 type, UInt16 cnt, CoEHeaderFrame coEFrame)
        {
            Address = address;
            Type = type;
            CoEHF = coEFrame;
            Priority = 0;
            Cnt = cnt;
        }



        public byte[] GetFrame()
        {
            
            byte[] coeFrame = CoEHF.GetFrame();
            UInt16 Length = (UInt16)coeFrame.Length;
            byte[] LengthArray = BitConverter.GetBytes(Length);
                   byte[] AddressArray = BitConverter.GetBytes(Address);
                   byte[] PriorityArray = BitConverter.GetBytes(Priority);
                   // Type plus Cnt*0x10: counter 3 adds 0x30 above the type in the low nibble.
                   byte[] TypeArray = BitConverter.GetBytes((UInt16)(Type + Cnt*0x10));
                   byte[] retArray = new byte[Length+7];
                   Array.Copy(LengthArray, 0, retArray, 0, 2);
                   Array.Copy(AddressArray, 0, retArray, 2, 2);
                   Array.Copy(PriorityArray, 0, retArray, 4, 1);
                   Array.Copy(TypeArray, 0, retArray, 5, 1);
                   Array.Copy(coeFrame, 0, retArray, 6, Length);
        return retArray;
        }


    }

   
    /// <summary>
    /// Both methods walk CaptureDeviceList.Instance in its own order, so a position in the name
    /// list opens the same interface.
    /// </summary>
    public class NW
    {

       

        public static List<string> GetNetworkNames()
        {
            List<string> NetworkNames = new List<string>();


            char[] splitter = new char[] { '\n' };
            int SplitterPos;
            string temps;
            foreach (ICaptureDevice device in CaptureDeviceList.Instance)
            {
                
                temps = device.ToString();
                // Keeps the text after a FriendlyName label, else after a Description label, else
                // the whole string, then cuts it at the next newline.
                if (temps.IndexOf("FriendlyName: ") != -1)
                {
                    SplitterPos = temps.IndexOf("FriendlyName: ") + "FriendlyName: ".Length;
                }
                else if (temps.IndexOf("Description: ") != -1)
                {
                    SplitterPos = temps.IndexOf("Description: ") + "Description: ".Length;
                }
                else
                {
                    SplitterPos = 0;
                }
                temps = temps.Substring(SplitterPos);
                
                SplitterPos = temps.IndexOf("\n");
                temps = temps.Substring(0, SplitterPos);

                NetworkNames.Add(temps);
            }
            return NetworkNames;
        }

        public static ILiveDevice GetAndOpenDevice(int index)
        {
            CaptureDeviceList NetworkDevices = CaptureDeviceList.Instance;
            // This read timeout ends the receive loop in sendReceiveEctFrame once no more packets
            // are queued.
            int readTimeoutMilliseconds = 2;
            ILiveDevice device = NetworkDevices[index];
            device.Open(DeviceModes.Promiscuous, readTimeoutMilliseconds);
            return device;
        }

    }

  
    /// <summary>
    /// Describes one CoE object, filled from a raw object-description answer and then grown by
    /// AddSubEntry.
    /// </summary>
    public class ObjectDescription
    {
        public UInt16 ObjIndex { get; set; }

        public UInt16 DataType { get; set; }

        public string Type { get; set; }

        public byte MaxSubInx { get; set; }

        public byte ObjCode { get; set; }

        public string Name { get; set; }

        public UInt16 BitLen { get; set; }

        public UInt16 Access { get; set; }

        public List<SubObjectDescription> SubObjectList = new List<SubObjectDescription>();

        public ObjectDescription(byte[] inData)
        {
            byte[] temp;
            // Offsets count from the start of the mailbox: 12 index, 14 data type, 16 highest
            // subindex, 17 object code, 18 onward the name.
            ushort tempLength = (ushort)(inData[1] * 0x100 + inData[0]);
            ObjIndex = (ushort)(inData[13] * 0x100 + inData[12]);
            DataType = (ushort)(inData[15] * 0x100 + inData[14]);
            MaxSubInx = inData[16];
            ObjCode = inData[17];
            // The mailbox length counts from byte 6, so the name runs from 18 to 6+length: a
            // length of 20 gives 8 name bytes, with trailing NULs trimmed.
            temp = new byte[tempLength - 12];
            Array.Copy(inData, 18, temp, 0, temp.Length);
            Name = System.Text.Encoding.UTF8.GetString(temp).Trim(new char[] { '\0' });
            Console.WriteLine("{0}", Name);
            // Both start at zero and are built up by AddSubEntry.
            BitLen = 0;
            Access = 0;
        }



        /// <summary>
        /// Adds the entry's bit length to the total and takes its access value, so the last entry
        /// added sets Access. The entry goes into the list unless the object code is 7.
        /// </summary>
        public void AddSubEntry(SubObjectDescription inSubEntry)
        {
            BitLen = (ushort)(BitLen + inSubEntry.BitLen);
            Access = inSubEntry.Access;
            if (ObjCode != 7)
            {
                SubObjectList.Add(inSubEntry);
            }
        }

    }

    /// <summary>
    /// Describes one subentry from a raw entry-description answer.
    /// </summary>
    public class SubObjectDescription
    {
        public UInt16 Access { get; set; }

        public UInt16 BitLen { get; set; }

        public string Name { get; set; }

        public UInt16 Type { get; set; }

        public UInt16 SubIdx { get; set; }

        //Constructor
        public SubObjectDescription(byte[] inData)
        {
            ushort tempLength = (ushort)(inData[1] * 0x100 + inData[0]);
            // When byte 8 is 7 or the length is under 16, the fields stay null or 0. Otherwise the
            // data type is at 16, the bit length at 18, the access at 20 and the name from 22.
            if ((inData[8] != 7) && (tempLength >= 16))
            {
                // The name runs to 6+length, so a length of 24 gives 8 name bytes.
                byte[] temp = new byte[tempLength - 16];
                Array.Copy(inData, 22, temp, 0, temp.Length);
                Name = System.Text.Encoding.UTF8.GetString(temp).Trim(new char[] { '\0' });
                BitLen = (UInt16)(inData[19] * 0x100 + inData[18]);
                Access = (UInt16)(inData[21] * 0x100 + inData[20]);
                Type = (UInt16)(inData[17] * 0x100 + inData[16]);
            }
            else
            {
                Name = null;
                BitLen = 0;
                Access = 0;
                Type = 0;
            }
        }

    }





}
