/*
 * Reads an EtherCAT slave through its mailbox and EEPROM, turns the results into an ESI
 * description held by ESIData, and saves that description to FileName. loadEsiFile fills the
 * user-editable settings from an existing document, using fixed defaults where numbers are missing
 * or do not parse. CollectESIData then opens the device through EtherCATcom, moves the slave to
 * PRE_OP and runs a fixed sequence: mailbox info from EEPROM, the object list, object and
 * data-type descriptions, identity objects, FMMUs, sync managers, PDOs and EEPROM words. Progress
 * is reported as percentages through the OnProgressUpdate event. The public helpers use the
 * EtherCATcom instance created in CollectESIData, so they depend on that setup having run first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Reflection;

namespace ESIGenerator
{
    /// <summary>
    /// Holds one current ESIData document at a time. CollectESIData may swap in a fresh document
    /// while it collects and then restore the previous one.
    /// </summary>
    public class ESIMaker
    {
        /// <summary>
        /// Created anew on every CollectESIData call from DeviceIndex. CloseDevice and all
        /// slave-reading helpers need it set.
        /// </summary>
        private EtherCATcom ETCC;
        /// <summary>
        /// The document that loadEsiFile reads settings from and that CollectESIData writes into.
        /// </summary>
        private ESIData ESIDataFile;
        /// <summary>
        /// Replaced on every CollectESIData call, so base and custom data types gathered on one run
        /// are not carried into the next.
        /// </summary>
        private DataTypes DataTypeData;
        /// <summary>
        /// Slave position passed to every EtherCATcom call made during collection.
        /// </summary>
        public ushort Slave;
        public int DeviceIndex;

        public string FileName { get; set; }
        /// <summary>
        /// Set by loadEsiFile, defaulting to 2498 when the stored value is missing or not an
        /// integer. CollectESIData writes it back under the same key.
        /// </summary>
        public int Reg0400 { get; set; }
        /// <summary>
        /// Set by loadEsiFile, defaulting to 1000 when the stored value does not parse.
        /// </summary>
        public int Reg0420 { get; set; }
        public string MBinMin { get; set; }
        public string MBinMax { get; set; }
        public string MBoutMin { get; set; }
        public string MBoutMax { get; set; }
		/// <summary>
		/// Stored and read back under the key "RequestTimeout", with a default of 100 when it does
		/// not parse.
		/// </summary>
		public int RequestTimeout { get; set; }
		/// <summary>
		/// Stored and read back under the key "ResponseTimeout", with a default of 6000 when it
		/// does not parse.
		/// </summary>
		public int ResponseTimeout { get; set; }
		public bool IdentificationReg134 { get; set; }
		public string VendorName { get; set; }
        public string GroupType { get; set; }
		public string GroupName { get; set; }
        public bool FreeRun { get; set; }
        public bool Dc { get; set; }
        /// <summary>
        /// Taken from the loaded document and copied into the output document at the start of
        /// CollectESIData, so edits made between the two calls are carried over.
        /// </summary>
        public List<ESIData.CoeInitCmd> CoeInitCmdList;
        public delegate void ProgressUpdate(int value, string status);
        public event ProgressUpdate OnProgressUpdate;
        public string VendorImage { get; set; }
        public string GroupImage { get; set; }
        public string DeviceImage { get; set; }

		/// <summary>
		/// Exposes ESIData.CoeInitCmd under ESIMaker, passing all five constructor arguments
		/// unchanged to the base class.
		/// </summary>
		public class CoeInitCmd : ESIData.CoeInitCmd
		{
			public CoeInitCmd(string index, string subIndex, string transition, string data, string comment) :
				base(index, subIndex, transition, data, comment)
			{
			}
		}

        /// <summary>
        /// Raises OnProgressUpdate only when a handler is attached, so calling it with no
        /// subscribers does nothing.
        /// </summary>
        public void changevalue(int value, string status)
        {
            if (this.OnProgressUpdate != null)
            {
                this.OnProgressUpdate(value, status);
            }
        }

        /// <summary>
        /// Loads an ESIData created with an empty name and createFile set to true, so every
        /// property starts from whatever that document holds or from the parse-failure defaults.
        /// </summary>
        public ESIMaker()
        {
            loadEsiFile("", true);
        }

        /// <summary>
        /// Replaces the current document and reloads every setting from it. Each integer is parsed
        /// inside its own try block, so one bad value falls back to its own default without
        /// stopping the rest. For example, a missing "Reg0400" makes int.Parse fail, and Reg0400
        /// becomes 2498 while Reg0420 is still read normally.
        /// </summary>
        public void loadEsiFile(string esiFileName, bool createFile)
        {
            try
            {
                // Any failure in creating the document is passed on to the caller, and no property
                // is changed in that case.
                this.ESIDataFile = new ESIData(esiFileName, createFile);
            }
            catch (Exception e)
            {
                throw e;
            }
            try
            {
                this.Reg0400 = int.Parse(this.ESIDataFile.GetEsiValue("Reg0400"));
            }
            catch (Exception)
            {
                this.Reg0400 = 2498;
            }
            try
            {
                
                this.Reg0420 = int.Parse(this.ESIDataFile.GetEsiValue("Reg0420"));
            }
            catch (Exception)
            {
                this.Reg0420 = 1000;
            }
            this.MBinMin = this.ESIDataFile.GetEsiValue("MBoutMin");
            this.MBinMax = this.ESIDataFile.GetEsiValue("MBoutMax");
            this.MBoutMin = this.ESIDataFile.GetEsiValue("MBinMin");
            this.MBoutMax = this.ESIDataFile.GetEsiValue("MBinMax");
            try
            {
                this.RequestTimeout = int.Parse(this.ESIDataFile.GetEsiValue("RequestTimeout"));
            }
            catch (Exception)
            {
                this.RequestTimeout = 100;
            }
            try
            {
                this.ResponseTimeout = int.Parse(this.ESIDataFile.GetEsiValue("ResponseTimeout"));
            }
            catch (Exception)
            {
                this.ResponseTimeout = 6000;
            }
            try
            {
                // Convert.ToBoolean returns false for a null string and throws FormatException for
                // text other than "true" or "false" (in any case). Only that exception is caught
                // here, so both cases end as false.
                this.IdentificationReg134 = Convert.ToBoolean(this.ESIDataFile.GetEsiValue("IdentificationReg134"));
            }
            catch (FormatException)
            {
                this.IdentificationReg134 = false;
            }
			this.VendorName = this.ESIDataFile.GetEsiValue("VendorName");
            this.GroupType = this.ESIDataFile.GetEsiValue("GroupType");
            this.GroupName = this.ESIDataFile.GetEsiValue("GroupName");
            this.VendorImage = this.ESIDataFile.GetEsiValue("VendorImage");
            this.GroupImage = this.ESIDataFile.GetEsiValue("GroupImage");
            this.DeviceImage = this.ESIDataFile.GetEsiValue("DeviceImage");

            try
            {
                this.FreeRun = Convert.ToBoolean(this.ESIDataFile.GetEsiValue("FreeRun"));
            }
            catch (FormatException)
            {
                this.FreeRun = false;
            }
            try
            {
                this.Dc = Convert.ToBoolean(this.ESIDataFile.GetEsiValue("Dc"));
            }
            catch (FormatException)
            {
                this.Dc = false;
            }
            // Loaded last, after all the scalar settings.
            this.CoeInitCmdList = this.ESIDataFile.GetCoeInitCmdList();
        }

        public static Version Version
        {
            get
            {
                // Reads the version of the assembly that contains this class, not the version of
                // the calling application.
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public static string Name
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Name;
            }
        }
        /// <summary>
        /// Needs a previous CollectESIData call, because ETCC is only assigned there.
        /// </summary>
        public void CloseDevice()
        {
            this.ETCC.CloseDevice();
        }

        /// <summary>
        /// Static, so it works with no ESIMaker instance and no open device.
        /// </summary>
        public static List<string> GetNetworkNames() {
            return NW.GetNetworkNames();
        }


        /// <summary>
        /// Runs the whole collection and returns a status string naming FileName. Callers must
        /// attach OnProgressUpdate first, because here the event is invoked directly without the
        /// null check that changevalue makes. The document that was current on entry is put back
        /// only on the success path; an exception thrown partway leaves ESIDataFile pointing at the
        /// document being built.
        /// </summary>
        public string CollectESIData(bool createNewFile)
        {
            ESIData originalDataFile = this.ESIDataFile;
            // With createNewFile set, output goes into an empty document. Without it, the loaded
            // document is updated in place.
            if (createNewFile) this.ESIDataFile = new ESIData("", true);

            this.DataTypeData = new DataTypes();

            this.ETCC = new EtherCATcom(this.DeviceIndex);
            this.ESIDataFile.CoeInitCmdList = this.CoeInitCmdList;

            this.OnProgressUpdate(2, "InitSlave");
            try
            {
                this.ETCC.InitSlave(Slave);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // The slave is put into PRE_OP before any mailbox (SDO) traffic below.
            this.ETCC.TransitSlaveState(Slave, (byte) SlaveState.PRE_OP);

            this.OnProgressUpdate(6, "Collecting Mailbox data");
            // The first returned byte is tested for bit 0x02 just below. When that bit is clear,
            // collection stops before any object is read.
            byte[] preOperationalMailbox = this.GetMailboxData(Slave);
            this.ESIDataFile.SetMailboxData(preOperationalMailbox);
            if ((preOperationalMailbox[0] & 0x02) == 0)
                throw new Exception("FAIL, SDO info not supported");

            this.OnProgressUpdate(10, "Collecting Object Data");
            // The index list from the slave's object dictionary is used twice: once for object and
            // type descriptions and again later for PDOs.
            ushort[] objects = this.GetAllObjects(Slave);
            this.MakeObjectAndDataTypeLists(Slave, objects);

            this.OnProgressUpdate(20, "Collecting Manufacturer Data");
            // Object 0x1008 subindex 0 is decoded as UTF-8 to give the name written into the type
            // data.
            string slaveName = Encoding.UTF8.GetString(this.ETCC.SdoUpload(Slave, 0x1008, 0));

            Console.WriteLine("Device name: {0}", slaveName);
            this.OnProgressUpdate(30, "Collecting Vendor ID");
            // Subindices 1, 2 and 3 of object 0x1018 give the vendor ID, product code and revision
            // number. Each one is read as a 32-bit value from the first four returned bytes.
            uint vendorId = BitConverter.ToUInt32(this.ETCC.SdoUpload(Slave, 0x1018, 1), 0);
            Console.WriteLine("Vendor Id: {0:x}", vendorId);

            this.OnProgressUpdate(40, "Collecting Product Code");
            uint productCode = BitConverter.ToUInt32(this.ETCC.SdoUpload(Slave, 0x1018, 2), 0);
            Console.WriteLine("Product Code: {0:x}", productCode);

            this.OnProgressUpdate(50, "Collecting Revision Number");
            uint revisionNo = BitConverter.ToUInt32(this.ETCC.SdoUpload(Slave, 0x1018, 3), 0);
            Console.WriteLine("Revision No: {0:x}", revisionNo);

            this.OnProgressUpdate(60, "Collecting Input Data");

            this.ESIDataFile.SetId(vendorId);
            this.ESIDataFile.SetTypeData(revisionNo, productCode, slaveName);
            // These keys match the ones loadEsiFile reads, so a saved file can be loaded again to
            // refill the same settings. "GroupType2" is written but not read back.
            this.ESIDataFile.addInputData("Reg0400", Reg0400.ToString());
            this.ESIDataFile.addInputData("Reg0420", Reg0420.ToString());
            this.ESIDataFile.addInputData("RequestTimeout", RequestTimeout.ToString());
            this.ESIDataFile.addInputData("ResponseTimeout", ResponseTimeout.ToString());
            if (this.IdentificationReg134)
				this.ESIDataFile.addInputData("IdentificationReg134", "true");
            else
                this.ESIDataFile.addInputData("IdentificationReg134", "false");
            this.ESIDataFile.addInputData("VendorName", this.VendorName);
            this.ESIDataFile.addInputData("GroupType", this.GroupType);
            this.ESIDataFile.addInputData("GroupType2", this.GroupType);
            this.ESIDataFile.addInputData("GroupName", this.GroupName);
            // Both operation modes are always added; the bool only says whether each one is
            // enabled in the document.
            this.ESIDataFile.AddOpMode("FreeRun", "Free Run", "#x0000", this.FreeRun);
            this.ESIDataFile.AddOpMode("DcSync", "DC for synchronization", "#x0300", this.Dc);

            this.OnProgressUpdate(70, "Collecting Fmmu Data");
            this.MakeFmmu();

            this.OnProgressUpdate(80, "Collecting Sm Data");
            // Sync manager geometry comes from fields that EtherCATcom filled in during InitSlave.
            // The two process-data sync managers are given a size of 0 and no min/max limits.
            this.ESIDataFile.AddSm(this.ETCC.MBxAddrIn, this.ETCC.MBxCBIn, this.ETCC.MBxSizeIn, this.ETCC.MBxEnableIn, this.MBinMax, this.MBinMin, "MBoxOut");
            this.ESIDataFile.AddSm(this.ETCC.MBxAddrOut, this.ETCC.MBxCBOut, this.ETCC.MBxSizeOut, this.ETCC.MBxEnableOut, this.MBoutMax, this.MBoutMin, "MBoxIn");
            this.ESIDataFile.AddSm(this.ETCC.IOAddrIn, this.ETCC.IOCBIn, 0, this.ETCC.IOEnableIn, "", "", "Outputs");
            this.ESIDataFile.AddSm(this.ETCC.IOAddrOut, this.ETCC.IOCBOut, 0, this.ETCC.IOEnableOut, "", "", "Inputs");

            this.OnProgressUpdate(90, "Collecting Pdo Data");
            this.MakePdoLists(Slave, objects);

            this.OnProgressUpdate(95, "Collecting EEProm Data");
            this.MakeEEPromData();

			this.ESIDataFile.addVendorImage(this.VendorImage);
			this.ESIDataFile.addGroupImage(this.GroupImage);
			this.ESIDataFile.addDeviceImage(this.DeviceImage);
            // The document is finished before it is saved, and it is saved to FileName as it
            // stands at this point.
            this.ESIDataFile.finishFile();
            this.ESIDataFile.Save(this.FileName);

            this.OnProgressUpdate(100, this.FileName + " Done");
            this.ESIDataFile = originalDataFile;
            return this.FileName + " : Done! ";
        }

        /// <summary>
        /// Drops sub-items whose TypeNumber is 0. For an array type (ObjCode 0x08) it also lowers
        /// Elements by the number dropped. For example, 5 sub-items with 2 zero-typed ones leave 3
        /// items and reduce Elements by 2.
        /// </summary>
        private void RemovePadEntriesFromDataType(DataType theDataType)
        {
            var keptEntries = theDataType.SubItems.Where(item => item.TypeNumber != 0).ToList();

            if (theDataType.ObjCode == 0x08)
            {
                theDataType.Elements -= (UInt16)(theDataType.SubItems.Count - keptEntries.Count);
            }

            theDataType.SubItems = keptEntries;
        }

        /// <summary>
        /// For each object index it fetches the object description, then handles it by object code:
        /// 0x07 variables get their single subindex-0 entry, 0x08 arrays get a wrapper record type
        /// plus an element array type, and 0x09 records get a record type built from their
        /// non-empty subentries. Each object is added to the document after it is handled.
        /// Afterwards, every base data type and then every custom data type collected in
        /// DataTypeData is written. Failures in the SDO Info service are turned into plain
        /// Exceptions, with a distinct message when the slave reports the service as unsupported.
        /// </summary>
        public void MakeObjectAndDataTypeLists(UInt16 slave, UInt16[] objects)
        {
            ObjectDescription od;
            SubObjectDescription tmp_sod;
            DataType current_dt;
            DataType array_dt;
            SubDataItem sdi;
            string foundDataType = "";
            string arrayIdxType = "";

            // The dictionary is cleared first, so this can run against a document that already
            // holds objects.
            this.ESIDataFile.emptyDictionary();

            for (int i = 0; i < objects.Length; i++)
            {
                try
                {

                    od = this.ETCC.GetObjectDescription(slave, objects[i]);
                }
                catch (EtherCATmbxException me)
                {
                    if (me.mbxErrorDetail == MbxErrorDetailEnum.SERVICENOTSUPPORTED)
                    {
                        throw new Exception("The slave does not support required SDO Info Service \"Get Object Description\".");
                    }
                    throw new Exception("Get Object Description failed. " + me.Message);
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                if (od.ObjCode == 0x07) //Variable
                {
                    try
                    {
                        tmp_sod = this.ETCC.GetEntryDescription(slave, objects[i], 0);
                    }
                    catch (EtherCATmbxException me)
                    {
                        if (me.mbxErrorDetail == MbxErrorDetailEnum.SERVICENOTSUPPORTED)
                        {
                            throw new Exception("The slave does not support required SDO Info Service \"Get Entry Description\".");
                        }
                        throw new Exception("Get Entry Description failed. " + me.Message);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    od.AddSubEntry(tmp_sod);
                    // Turns the numeric type and bit length into a type name; DataTypeData also
                    // records the base type it used so it can be written out at the end.
                    foundDataType = this.DataTypeData.checkDataType(od.DataType, od.BitLen);
                    od.Type = foundDataType;
                    // Progress stays within 10..19 across the whole object list. For example,
                    // object 50 of 100 reports 10 + 500/100 = 15.
                    this.OnProgressUpdate(10 + 10 * i / objects.Length, "Collecting data for object 0x" + string.Format("{0:X4}", od.ObjIndex));
                }

                if (od.ObjCode == 0x08) //Array
                {
                    od.BitLen = 8;
                    int arrayEntries = -1; //Start with -1 since we start at SubIndex 0 and that should not count
                    // Reads subindices 0 through MaxSubInx inclusive. With MaxSubInx = 4 that is
                    // five reads, and arrayEntries ends at 4.
                    for (UInt16 j = 0; j < od.MaxSubInx + 1; j++)
                    {
                        try
                        {
                            tmp_sod = this.ETCC.GetEntryDescription(slave, objects[i], j);
                            if (j == 0)
                            {
                                arrayIdxType = tmp_sod.Name;
                            }
                        }
                        catch (EtherCATmbxException me)
                        {
                            if (me.mbxErrorDetail == MbxErrorDetailEnum.SERVICENOTSUPPORTED)
                            {
                                throw new Exception("The slave does not support required SDO Info Service \"Get Entry Description\".");
                            }
                            throw new Exception("Get Entry Description failed. " + me.Message);
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }

                        od.AddSubEntry(tmp_sod);
                        arrayEntries++;
                        this.OnProgressUpdate(10 + 10 * i / objects.Length, "Collecting data for object 0x" + string.Format("{0:X4}", od.ObjIndex) + ":" + j.ToString());
                    }

                    array_dt = new DataType();
                    array_dt.ObjCode = 8;

                    // Index 0x1c12 gives the name "DT1C12ARR"; the wrapper record below gets
                    // "DT1C12".
                    array_dt.Name = "DT" + objects[i].ToString("x").ToUpper() + "ARR";
                    // The element type is taken from subindex 1, so every array object is expected
                    // to have at least one element past subindex 0.
                    array_dt.Type = od.SubObjectList[1].Type;
                    foundDataType = this.DataTypeData.checkDataType(array_dt.Type, od.SubObjectList[1].BitLen);
                    array_dt.BaseType = foundDataType;
                    array_dt.BitSize = (UInt16)(od.BitLen - 16);
                    array_dt.Elements = (UInt16)arrayEntries;
                    current_dt = new DataType();
                    current_dt.ObjCode = 9;
                    current_dt.Name = "DT" + objects[i].ToString("x").ToUpper();


                    // The wrapper record's first item is the 8-bit subindex-0 entry, using type
                    // number 5 and the name the slave reported for subindex 0.
                    sdi = new SubDataItem();
                    sdi.TypeNumber = 5;
                    foundDataType = this.DataTypeData.checkDataType(5, 0);
                    sdi.Type = foundDataType;
                    sdi.Name = arrayIdxType;
                    sdi.BitSize = 8;
                    sdi.Access = od.SubObjectList[0].Access;
                    current_dt.addSubDataItem(sdi);

                    current_dt.BitSize = 16;

                    sdi = new SubDataItem();
                    sdi.Type = array_dt.Name;
                    sdi.Name = "Elements";
                    sdi.BitSize = array_dt.BitSize;
                    sdi.Access = od.SubObjectList[1].Access;
                    current_dt.addSubDataItem(sdi);

                    this.DataTypeData.AddCustomDataType(array_dt);
                    // Rounds the size up to a whole byte. For example, 21 bits gives 21 % 8 = 5,
                    // so 3 bits are added to make 24, and the object's BitLen follows.
                    if (current_dt.BitSize % 8 != 0)
                    {
                        current_dt.BitSize += (UInt16) (8 - (current_dt.BitSize % 8));
                        od.BitLen = current_dt.BitSize;
                    }
                    this.DataTypeData.AddCustomDataType(current_dt);
                    // Set after the item was added to current_dt, on the "Elements" item that
                    // refers to the array type.
                    sdi.SubIdx = 0xFFFF;
                    od.Type = current_dt.Name;
                }
                if (od.ObjCode == 0x09) //Record
                {
                    od.BitLen = 8;
                    // The record type starts from the object description, and one sub-item is
                    // added per non-empty entry. Entries with a BitLen of 0 are left out of both
                    // the object and the type.
                    current_dt = new DataType(od);
                    current_dt.Name = "DT" + objects[i].ToString("x").ToUpper();
                    od.Type = current_dt.Name;
                    for (UInt16 j = 0; j < od.MaxSubInx + 1; j++)
                    {
                        try
                        {

                            tmp_sod = this.ETCC.GetEntryDescription(slave, objects[i], j);
                        }
                        catch (EtherCATmbxException me)
                        {
                            if (me.mbxErrorDetail == MbxErrorDetailEnum.SERVICENOTSUPPORTED)
                            {
                                throw new Exception("The slave does not support required SDO Info Service \"Get Entry Description\".");
                            }
                            throw new Exception("Get Entry Description failed. " + me.Message);
                        }
                        catch (Exception ex) //Get Entry Description Failed
                        {
                            throw ex;
                        }



                        if (tmp_sod.BitLen != 0) // no 0 length sub objects
                        {
                            od.AddSubEntry(tmp_sod);
                            sdi = new SubDataItem(tmp_sod, j);
                            current_dt.addSubDataItem(sdi);

                            foundDataType = this.DataTypeData.checkDataType(tmp_sod.Type, tmp_sod.BitLen);
                            sdi.Type = foundDataType;
                        }
                        // The object's BitLen is reset after every subindex so it matches the
                        // record size built so far.
                        od.BitLen = current_dt.BitSize;                       
                        this.OnProgressUpdate(10 + 10 * i / objects.Length, "Collecting data for object 0x" + string.Format("{0:X4}", od.ObjIndex) + ":" + j.ToString());
                    }
                    // Zero-typed items are removed before the final byte rounding, so the rounded
                    // size is computed from the size the record reports after removal.
                    RemovePadEntriesFromDataType(current_dt);
                    if (current_dt.BitSize % 8 != 0)
                    {
                        current_dt.BitSize += (UInt16)(8 - (current_dt.BitSize % 8));
                        od.BitLen = current_dt.BitSize;
                    }
                    this.DataTypeData.AddCustomDataType(current_dt);
                }
                this.ESIDataFile.addObject(od);
            }
            // Base types are written before custom types; custom types refer to base type names
            // through BaseType and through sub-item types.
            for (int i = 0; i < this.DataTypeData.AddedBaseDataTypeList.Count; i++)
            {
                this.ESIDataFile.addDataType(this.DataTypeData.AddedBaseDataTypeList[i]);
            }
            for (int i = 0; i < this.DataTypeData.AddedCustomDataTypeList.Count; i++)
            {
                this.ESIDataFile.addDataType(this.DataTypeData.AddedCustomDataTypeList[i]);
            }
        }

        /// <summary>
        /// Subindex 0 of a sync manager assignment object gives the count n. Subindices 1..n each
        /// hold a 16-bit PDO index. A count of 0 returns an empty list.
        /// </summary>
        private List<UInt16> getSmPdoAssignList(UInt16 slave, UInt16 syncManObject)
        {
            List<UInt16> pdoIndexList = new List<UInt16>();
            byte enabledPdos = this.ETCC.SdoUpload(slave, syncManObject, 0)[0];

            for (UInt16 pdoAssignmentIndex = 1; pdoAssignmentIndex <= enabledPdos; pdoAssignmentIndex++)
            {
                byte[] pdoIndexBytes = this.ETCC.SdoUpload(slave, syncManObject, pdoAssignmentIndex);
                // The bytes arrive little-endian. They are reversed only on a big-endian host so
                // that ToUInt16 reads them correctly.
                if (!BitConverter.IsLittleEndian) Array.Reverse(pdoIndexBytes);
                pdoIndexList.Add(BitConverter.ToUInt16(pdoIndexBytes, 0));
            }

            return pdoIndexList;
        }

        /// <summary>
        /// An object dictionary address (index plus subindex), used to compare PDO mapping
        /// contents.
        /// </summary>
        private class OdEntry
        {
            public UInt16 index { set; get; }
            public byte subIndex { set; get; }
            public OdEntry(UInt16 index, byte subIndex)
            {
                this.index = index;
                this.subIndex = subIndex;
            }
        }

        /// <summary>
        /// Reads the mapping count from subindex 0, then decodes each 32-bit mapping entry. Byte 1
        /// is the subindex and bytes 2-3 are the index. For example, the bytes 10 01 00 60 give
        /// index 0x6000, subindex 1.
        /// </summary>
        private List<OdEntry> getPdoMappingList(UInt16 slave, UInt16 index)
        {
            List<OdEntry> pdoEntries = new List<OdEntry>();
            byte enabledMappings = this.ETCC.SdoUpload(slave, index, 0)[0];

            for (byte entries = 1; entries <= enabledMappings; entries++)
            {
                byte[] pdoEntryBytes = this.ETCC.SdoUpload(slave, index, entries);
                UInt16 mapIndex = BitConverter.ToUInt16(pdoEntryBytes, 2);
                byte mapSubIndex = pdoEntryBytes[1];
                pdoEntries.Add(new OdEntry(mapIndex, mapSubIndex));
            }
            return pdoEntries;
        }

        /// <summary>
        /// Returns the keys of every other PDO in the dictionary that maps at least one
        /// index/subindex pair also mapped by the current PDO. A key is added once per matching
        /// pair, so it can appear several times; callers apply Distinct.
        /// </summary>
        private List<UInt16> getExcludedPdosList(Dictionary<UInt16, List<OdEntry>> pdoMapDict, KeyValuePair<UInt16, List<OdEntry>> currentPdoMappings)
        {
            List<UInt16> exPdoKeys = new List<UInt16>();
            var allOtherPdos = from element in pdoMapDict
                               where element.Key != currentPdoMappings.Key
                               select element;
            foreach (var otherPdo in allOtherPdos)
            {
                foreach (OdEntry pdoEntry1 in currentPdoMappings.Value)
                {
                    foreach (OdEntry pdoEntry2 in otherPdo.Value)
                    {
                        if (pdoEntry1.index == pdoEntry2.index && pdoEntry1.subIndex == pdoEntry2.subIndex)
                        {
                            exPdoKeys.Add(otherPdo.Key);
                        }
                    }
                }
            }
            return exPdoKeys;
        }

        /// <summary>
        /// Reads the mapping entries again by position 1..n, where n is the number of stored
        /// mappings, and passes the raw entry bytes to the document together with the mapped
        /// object's name and base type. Keys 0x1600-0x17FF become RxPDO entries and keys
        /// 0x1A00-0x1BFF become TxPDO entries. Any other key throws.
        /// </summary>
        private void addPdoEntry(UInt16 slave, KeyValuePair<UInt16, List<OdEntry>> pdoMappings)
        {
            byte mapPosition = 1;
            foreach (OdEntry pdoEntry in pdoMappings.Value)
            {
                byte[] pdoEntryBytes = this.ETCC.SdoUpload(slave, pdoMappings.Key, mapPosition);
                UInt16 mapIndex = BitConverter.ToUInt16(pdoEntryBytes, 2);
                byte mapSubIndex = pdoEntryBytes[1];
                this.OnProgressUpdate(90, "Collecting PDO mappings in object 0x" + string.Format("{0:X4}", pdoMappings.Key) + ":" + mapPosition.ToString());
                // This makes one more Get Entry Description request per mapped entry, on the
                // mapped object rather than on the PDO object.
                SubObjectDescription od = this.ETCC.GetEntryDescription(slave, mapIndex, mapSubIndex);
                string baseDataType = this.DataTypeData.getBaseDataTypeName(od.Type);
                if (pdoMappings.Key >= 0x1600 && pdoMappings.Key < 0x1800)
                {
                    this.ESIDataFile.AddRxPdoEntry(pdoEntryBytes, od.Name, baseDataType);
                }
                else if (pdoMappings.Key >= 0x1A00 && pdoMappings.Key < 0x1C00)
                {
                    this.ESIDataFile.AddTxPdoEntry(pdoEntryBytes, od.Name, baseDataType);
                }
                else
                {
                    throw new Exception("Out of bounds index for PDO mapping object");
                }
                mapPosition++;
            }
        }

        /// <summary>
        /// Walks the index array in order. It skips to the first index at or above 0x1600, collects
        /// RxPDO objects below 0x1800, skips to 0x1A00, then collects TxPDO objects below 0x1C00.
        /// The array must be sorted ascending, and it must contain an index at or above 0x1C00 (and
        /// one at or above 0x1600 to start from); otherwise reading objects[indexCount] past the
        /// end throws IndexOutOfRangeException. Existing PDO mappings in the document are removed
        /// first.
        /// </summary>
        public void MakePdoLists(UInt16 slave, UInt16[] objects)
        {
            UInt16 currentIndex = objects[0];
            UInt16 pdoFlags;
            string pdoName;
            int indexCount = 0;
            this.ESIDataFile.removePdoMappings();
            while (currentIndex < 0x1600)
            {
                indexCount++;
                currentIndex = objects[indexCount];
            }
            #region getRxPDOs
            // Assigned PDOs, found in SM assignment 0x1C12 for Rx and 0x1C13 for Tx, are flagged
            // as mandatory.
            List<UInt16> assignedRxPdoIndexes = this.getSmPdoAssignList(slave, 0x1C12);

            Dictionary<UInt16, List<OdEntry>> rxPdoDictionary = new Dictionary<UInt16, List<OdEntry>>();
            while (currentIndex < 0x1800)
            {
                // Dictionary.Add throws on a duplicate key, so each PDO index may appear only once
                // in the array.
                rxPdoDictionary.Add(currentIndex, this.getPdoMappingList(slave, currentIndex));
                indexCount++;
                currentIndex = objects[indexCount];
            }

            foreach (KeyValuePair<UInt16, List<OdEntry>> rxPdoMappings in rxPdoDictionary)
            {
                bool mandatory = assignedRxPdoIndexes.Contains(rxPdoMappings.Key);
                List<UInt16> exRxPdoList = this.getExcludedPdosList(rxPdoDictionary, rxPdoMappings);

                // The PDO's flags come from the Access value of its subindex 0, and its name comes
                // from the object description.
                pdoFlags = this.ETCC.GetEntryDescription(slave, rxPdoMappings.Key, 0).Access;
                pdoName = this.ETCC.GetObjectDescription(slave, rxPdoMappings.Key).Name;
                this.ESIDataFile.AddRxPdo(pdoFlags, rxPdoMappings.Key, pdoName, mandatory, exRxPdoList.Distinct().ToList());

                this.addPdoEntry(slave, rxPdoMappings);
            }
            #endregion
            #region getTxPDOs
            while (currentIndex < 0x1a00)
            {
                indexCount++;
                currentIndex = objects[indexCount];
            }

            List<UInt16> assignedTxPdoIndexes = this.getSmPdoAssignList(slave, 0x1C13);
            Dictionary<UInt16, List<OdEntry>> txPdoDictionary = new Dictionary<UInt16, List<OdEntry>>();
            while (currentIndex < 0x1C00)
            {
                txPdoDictionary.Add(currentIndex, this.getPdoMappingList(slave, currentIndex));
                indexCount++;
                currentIndex = objects[indexCount];
            }

            foreach (KeyValuePair<UInt16, List<OdEntry>> txPdoMappings in txPdoDictionary)
            {
                bool mandatory = assignedTxPdoIndexes.Contains(txPdoMappings.Key);
                List<UInt16> exTxPdoList = this.getExcludedPdosList(txPdoDictionary, txPdoMappings);

                pdoFlags = this.ETCC.GetEntryDescription(slave, txPdoMappings.Key, 0).Access;
                pdoName = this.ETCC.GetObjectDescription(slave, txPdoMappings.Key).Name;
                this.ESIDataFile.AddTxPdo(pdoFlags, txPdoMappings.Key, pdoName, mandatory, exTxPdoList.Distinct().ToList());

                this.addPdoEntry(slave, txPdoMappings);
            }
            #endregion
        }

        /// <summary>
        /// Requests the object dictionary list (list type 1) and joins all returned mailbox
        /// segments into one index array. Each segment's index count is (mailbox length - 8) / 2,
        /// with the length read little-endian from bytes 0-1. For example, a length of 40 gives 16
        /// indices, read as little-endian pairs starting at byte 14.
        /// </summary>
        public UInt16[] GetAllObjects(UInt16 slave)
        {
            ResultObject ro;
            UInt16 innerIndex;
            UInt16 indexStart = 0;
            UInt16[] nl;
            UInt16[] rl = new UInt16[0];
            try
            {
                ro = this.ETCC.GetODList(slave, 1); //slave, List type
            }
            catch (EtherCATmbxException me)
            {
                if (me.mbxErrorDetail == MbxErrorDetailEnum.SERVICENOTSUPPORTED)
                {
                    throw new Exception("The slave does not support required SDO Info Service \"Get OD List\".");
                }
                throw new Exception("Get OD List failed. " + me.Message);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            do
            {
                if (ro.Wc == 1)
                {
                    // The 8 bytes taken away cover the headers that come after the length field,
                    // up to where the index pairs begin in the first segment.
                    innerIndex = (UInt16)((ro.Data[1] * 256 + ro.Data[0] - 8) / 2);

                    // In the first segment, bytes 12-13 are not taken as an index. In later
                    // segments they are read as the first index, which is why nl gets one extra
                    // slot there.
                    if (indexStart == 0)
                    {
                        nl = new UInt16[innerIndex];
                    }
                    else
                    {
                        nl = new UInt16[innerIndex + 1];
                        nl[0] = (UInt16)(ro.Data[13] * 256 + ro.Data[12]);
                    }

                    for (int i = 0; i < innerIndex; i++)
                    {
                        nl[i + indexStart] = (UInt16)(ro.Data[i * 2 + 14 + 1] * 256 + ro.Data[i * 2 + 14]);
                    }
                    indexStart = 1;
                    UInt16[] temp = rl;
                    rl = new UInt16[nl.Length + temp.Length];
                    Array.Copy(temp, 0, rl, 0, temp.Length);
                    Array.Copy(nl, 0, rl, temp.Length, nl.Length);
                    // Stops when the value built from bytes 10 and 11 is zero. Otherwise it waits
                    // for the next CoE mailbox segment and adds its indices to the end.
                    if (ro.Data[11] * 16 + ro.Data[10] == 0)
                        break;
                    ro = this.ETCC.ReceiveMailbox(slave, MbxType.COE);
                }
            } while (true);

            for (int i = 0; i < rl.Length; i++)
            {
                Console.WriteLine("ResArr: {0}, {1}", i, rl[i]);
            }
            return rl;
        }

        /// <summary>
        /// Walks the EEPROM category chain from word 0x40. Each header is a category word followed
        /// by a length word, and the next header sits at offset + length + 2. For example, a
        /// category at 0x40 with length 0x10 leads to the next one at 0x52. It returns null when it
        /// meets category 0xFFFF or goes past word 1000 before finding 0x001E. Otherwise it returns
        /// three bytes: one byte taken from word offset+4 and both bytes of word offset+5.
        /// </summary>
        public byte[] GetMailboxData(UInt16 slave)
        {
            UInt16 category, offset = 0x40;
            byte[] returnValues = new byte[3];
            byte[] tmp = this.ETCC.ReadEEPROM(slave, offset, 2).Data;
            // ReadEEPROM data is reversed before ToUInt16, so the value read is byte0 * 256 +
            // byte1, the same order MakeFmmu builds by hand.
            Array.Reverse(tmp);
            category = BitConverter.ToUInt16(tmp, 0);
            while (category != 0x001E)
            {
                if (category == 0xFFFF || offset > 1000)
                    return null;

                if (category != 0x001E)
                {
                    tmp = this.ETCC.ReadEEPROM(slave, (UInt16)(offset + 1), 2).Data;
                    Array.Reverse(tmp);
                    offset += (UInt16)(BitConverter.ToUInt16(tmp, 0) + 2);
                }
                tmp = this.ETCC.ReadEEPROM(slave, offset, 2).Data;
                Array.Reverse(tmp);
                category = BitConverter.ToUInt16(tmp, 0);
            }
            //Start address
            tmp = this.ETCC.ReadEEPROM(slave, (UInt16)(offset + 0x04), 2).Data;
            Array.Reverse(tmp);
            Array.Copy(tmp, 1, returnValues, 0, 1);
            //Size
            tmp = this.ETCC.ReadEEPROM(slave, (UInt16)(offset + 0x05), 2).Data;
            Array.Reverse(tmp);
            Array.Copy(tmp, 0, returnValues, 1, 2);
            return returnValues;
        }


        /// <summary>
        /// The size string is (word 0x3E + 1) * 1024 / 8; for example, a value of 1 gives 256.
        /// Words 0-6 and words 0x14-0x17 are each formatted as four hex digits without reversing,
        /// giving 28 and 16 characters, upper-cased before storing.
        /// </summary>
        public void MakeEEPromData()
        {
            string size = "";
            string strVendorSpecificInformation = "";
            string strVendorSpecificInformation1 = "";
            byte[] tmp = this.ETCC.ReadEEPROM(this.Slave, 0x3E, 2).Data;
            Array.Reverse(tmp);
            size = ((BitConverter.ToUInt16(tmp, 0) + 1) * 1024 / 8).ToString();
            for (UInt16 i = 0; i < 7; i++)
            {
                tmp = this.ETCC.ReadEEPROM(this.Slave, i, 2).Data;
                strVendorSpecificInformation += BitConverter.ToUInt16(tmp, 0).ToString("x4");

            }

            for (UInt16 i = 0x14; i < 0x18; i++)
            {
                tmp = this.ETCC.ReadEEPROM(this.Slave, i, 2).Data;
                strVendorSpecificInformation1 += BitConverter.ToUInt16(tmp, 0).ToString("x4");

            }
            this.ESIDataFile.SetEeprom(size, strVendorSpecificInformation.ToUpper(), strVendorSpecificInformation1.ToUpper());
        }

        /// <summary>
        /// Uses the same category walk as GetMailboxData, looking for category 0x0028. It then
        /// reads the number of data words from offset+1 and checks both bytes of each data word.
        /// Bytes 0x01, 0x02 and 0x03 add Outputs, Inputs and MBoxState FMMUs; other values are
        /// skipped. Existing FMMUs are removed before the search, so if the category is not found
        /// the document ends up with none.
        /// </summary>
        public void MakeFmmu()
        {
            UInt16 category, offset = 0x40;
            UInt16 used;
            byte[] tmp = this.ETCC.ReadEEPROM(this.Slave, offset, 2).Data;
            category = tmp[0];
            category *= 256;
            category += tmp[1];
            this.ESIDataFile.removeFmmus();
            while (category != 0x0028)
            {
                if (category == 0xFFFF || offset > 1000)
                    return;
                if (category != 0x0028)
                {
                    tmp = this.ETCC.ReadEEPROM(this.Slave, (UInt16)(offset + 1), 2).Data;
                    category = tmp[0];
                    category *= 256;
                    category += tmp[1];
                    // Here category holds the length word just read, so the offset moves past the
                    // two header words plus the data words.
                    offset = (UInt16)(offset + 2 + category);
                }
                tmp = this.ETCC.ReadEEPROM(this.Slave, offset, 2).Data;
                category = tmp[0];
                category *= 256;
                category += tmp[1];
            }
            tmp = this.ETCC.ReadEEPROM(this.Slave, (UInt16)(offset + 1), 2).Data;
            used = (UInt16)(tmp[0] * 256 + tmp[1]);
            for (UInt16 i = 2; i < 2 + used; i++)
            {
                tmp = this.ETCC.ReadEEPROM(this.Slave, (UInt16)(offset + i), 2).Data;
                // After reversing, the two bytes are checked in turn, so each word can add up to
                // two FMMUs, in the order set by this reversal.
                Array.Reverse(tmp);
                for (int byteIndex = 0; byteIndex < 2; byteIndex++)
                {
                    if (tmp[byteIndex] == 0x01)
                    {
                        this.ESIDataFile.addFmmu("Outputs");
                    }
                    else if (tmp[byteIndex] == 0x02)
                    {
                        this.ESIDataFile.addFmmu("Inputs");
                    }
                    else if (tmp[byteIndex] == 0x03)
                    {
                        this.ESIDataFile.addFmmu("MBoxState");
                    }
                }
            }
        }
    }
}
