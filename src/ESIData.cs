/*
 * Builds and edits an EtherCAT slave information XML tree held in one root element, either loaded
 * from a file or created as a skeleton, and writes it back out with a generator comment. Nearly
 * every public method reaches its target through the shared path walkers setElemValue, getElem,
 * getElemValue and getElemWithValue, which create any missing ancestors on the way, so even reads
 * can add empty elements to the tree. Dictionary, PDO and FMMU content is rebuilt by clearing
 * first (emptyDictionary, removePdoMappings, removeFmmus) and then adding, and PDO entries attach
 * to whichever RxPdo or TxPdo was added last. finishFile reorders the Device children before Save
 * writes the file. The CoE init command list is read by GetCoeInitCmdList and written back by
 * SetMailboxData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;

namespace ESIGenerator
{
    // Class for representing the standard info from a ESI file
    // in object oriented form
    public class ESIData
    {
        // Used for parsing and working with the xml structure
        XElement root; // Holds the xml structure
        /// <summary>
        /// Set by each AddRxPdo call to the RxPdo element it just appended; AddRxPdoEntry adds to
        /// it, so entries land in the last RxPdo created, and calling AddRxPdoEntry before any
        /// AddRxPdo dereferences null.
        /// </summary>
        XElement RxPdo; // Holds the Current RxPdo node
        /// <summary>
        /// Same role for the transmit side: set by AddTxPdo and used as the target of
        /// AddTxPdoEntry.
        /// </summary>
        XElement TxPdo; // Holds the Current TxPdo node

        // Holds a list of the CoE initialization commands
        public List<CoeInitCmd> CoeInitCmdList;

        /// <summary>
        /// Either builds a skeleton tree, in which case the file name is not used, or loads the
        /// named file and accepts it only if its root element is EtherCATInfo. Load or parse
        /// failures and a failed name check both reach the caller as exceptions.
        /// </summary>
        public ESIData(String templateFileName, bool createEmpty)
        {
            // If a file is not loaded create an empty template file prior to
            // exiting the program
            if (createEmpty)
            {
                createEmptyFile();
            }
            else
            {
                // Read the previous ESI to initialize all varibles that are
                // not changed by sections of code.
                try
                {
                    // XElement.Load parses the whole file at once; a missing file or malformed XML
                    // throws here and is passed on by the catch below.
                    root = XElement.Load(templateFileName);
                    // The string converts to an XName with no namespace, so only a root named
                    // EtherCATInfo outside any namespace passes.
                    if (root.Name != "EtherCATInfo")
                    {
                        throw new System.Exception("Not a valid ESI file, first tag not called 'EtherCATInfo'");
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            // Runs after either branch, so the list is empty right after construction even when
            // the loaded file already holds InitCmd elements; GetCoeInitCmdList must be called to
            // pick them up.
            CoeInitCmdList = new List<CoeInitCmd>();
         }
        /// <summary>
        /// Builds the minimum skeleton: the root with schema attributes, Vendor, one Group under
        /// Descriptions/Groups and one Device with Name, mailbox timeouts and a Mailbox element.
        /// Each helper call creates every missing element along its path, so the order of these
        /// calls fixes the document order of siblings.
        /// </summary>
        private void createEmptyFile()
        {
            // The xmlns:xsi declaration is added first so the namespaced noNamespaceSchemaLocation
            // attribute added below is written with the xsi prefix.
            root = new XElement("EtherCATInfo",
                            new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance")
                            );

            XNamespace myNamespace = XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance");

            //Create root element
            root.Add(new XAttribute("Version", "1.13"));
            root.Add(new XAttribute(myNamespace + "noNamespaceSchemaLocation", "EtherCATInfo.xsd"));

            // Static tags
            getElemValue("Id", new string[] {"Vendor"});
            this.setElemValue("Name", new string[]{"Vendor"}, "VendorName");


            this.setElemValue("Type",
                              new string[] { "Descriptions", "Groups", "Group" },
                              "GroupType");

            // setElemValue returns the element it just set, which lets the LcId attribute be put
            // on that Name directly.
            XElement groupName = this.setElemValue("Name",
                                               new string[] { "Descriptions", "Groups", "Group" },
                                               "GroupName");

            groupName.SetAttributeValue("LcId", "1033");

            // getElem creates Descriptions/Devices/Device here, so every later call using that
            // path finds this same Device.
            XElement deviceElement = this.getElem("Device", new string[] { "Descriptions", "Devices" });

            deviceElement.SetAttributeValue("Physics", "YY");

            // Device has no Name yet, so getElem creates it empty; SetTypeData later fills it.
            XElement nameElement = this.getElem("Name", new string[] { "Descriptions", "Devices", "Device"});

            nameElement.SetAttributeValue("LcId", "1033"); 

            //----------------- Info section ------------//
            this.setElemValue("RequestTimeout",

                              new string[] { "Descriptions", "Devices", "Device", "Info", "Mailbox", "Timeout" }, "100");
            // Timeout already exists from the previous call, so both timeout values end up as
            // siblings inside one Timeout element.
            this.setElemValue("ResponseTimeout",
                   new string[] { "Descriptions", "Devices", "Device", "Info", "Mailbox", "Timeout" }, "6000");
            
            // This is the Mailbox directly under Device, separate from the Info/Mailbox element
            // that holds the timeouts.
            XElement mailboxElement = this.getElem("Mailbox",
                                                   new string[] { "Descriptions", "Devices", "Device" });
            mailboxElement.SetAttributeValue("DataLinkLayer", "1");

        }

        // Deletes the objects in the current dictionary
        // Make sure this function is called prior to adding objects
        // to the dictionary
        public void emptyDictionary()
        {
            // RemoveAll clears child nodes and attributes of DataTypes but keeps the element
            // itself, so later addDataType calls append into an empty container. If the Dictionary
            // path is absent, getElem creates it first.
            this.getElem("DataTypes", new string[] { "Descriptions", 
                                                     "Devices", 
                                                     "Device",
                                                     "Profile",
                                                     "Dictionary" }).RemoveAll();

            // Same clearing for Objects, so addObject calls after this start from an empty list.
            this.getElem("Objects", new string[] { "Descriptions", 
                                                    "Devices", 
                                                    "Device",
                                                    "Profile",
                                                    "Dictionary" }).RemoveAll();
        }


        /// <summary>
        /// Builds the Object element and appends it after any objects already in
        /// Dictionary/Objects; call order sets document order and nothing checks for a repeated
        /// index.
        /// </summary>
        public void addObject(ObjectDescription inObj)
        {
            XElement obj = createObjEle(inObj);

            XElement dictionary = this.getElem("Objects", new string[] { "Descriptions", 
                                                                         "Devices", 
                                                                         "Device",
                                                                         "Profile",
                                                                         "Dictionary" });
            dictionary.Add(obj);
        }

        /// <summary>
        /// Translates the packed Access bit field into ESI flag strings, then assembles Object with
        /// Index, Name, Type, BitSize, Info and, for most object codes, Flags. Bits 0-2 are the
        /// read states and bits 3-5 the write states, each in the order PreOP, SafeOP, OP; bits 6
        /// and 7 select the PdoMapping letters; bit 8 adds Backup and bit 9 adds Setting.
        /// </summary>
        private XElement createObjEle(ObjectDescription inObj)
        {
            string tempAccessString = "";
            string tempPdoString = "";
            string tempReadRestrictions = "";
            string tempWriteRestrictions = "";

            // Calculate the data types
            // Most of the time the read access is used to determine the
            // access option
            if ((inObj.Access & 7) > 0)
            {
                if ((inObj.Access & (8 + 16 + 32)) > 0)
                {
                    tempAccessString = "rw";
                }
                else
                {
                    tempAccessString = "ro";
                }
            }
            else
            {
                if ((inObj.Access & (8 + 16 + 32)) > 0)
                {
                    tempAccessString = "wo";
                }

            }
            if (tempAccessString == "rw" ||tempAccessString == "ro")
            {
                // Only single states and pairs have names; all three read states (7) fall to the
                // default and no ReadRestrictions attribute is written. Example 0x0F: read 7 gives
                // none, write 8 gives WriteRestrictions "PreOP".
                switch (inObj.Access & 7)
                {
                    case 1:
                        tempReadRestrictions = "PreOP";
                        break;
                    case 3:
                        tempReadRestrictions = "PreOP_SafeOP";
                        break;
                    case 5:
                        tempReadRestrictions = "PreOP_OP";
                        break;
                    case 2:
                        tempReadRestrictions = "SafeOP";
                        break;
                    case 6:
                        tempReadRestrictions = "SafeOP_OP";
                        break;
                    case 4:
                        tempReadRestrictions = "OP";
                        break;
                    default:
                        tempReadRestrictions = "";
                        break;
                }
            }
            if (tempAccessString == "rw" || tempAccessString == "wo")
            {
                // Same mapping shifted left three bits: 8, 16 and 32 are PreOP, SafeOP and OP, and
                // 56, all three, gives no restriction.
                switch (inObj.Access & (8 + 16 + 32))
                {
                    case 8:
                        tempWriteRestrictions = "PreOP";
                        break;
                    case 24:
                        tempWriteRestrictions = "PreOP_SafeOP";
                        break;
                    case 40:
                        tempWriteRestrictions = "PreOP_OP";
                        break;
                    case 16:
                        tempWriteRestrictions = "SafeOP";
                        break;
                    case 48:
                        tempWriteRestrictions = "SafeOP_OP";
                        break;
                    case 32:
                        tempWriteRestrictions = "OP";
                        break;
                    default:
                        tempWriteRestrictions = "";
                        break;
                }
            }

            // Bit 6 alone gives "r", bit 7 alone "t" and both "tr"; with neither the string stays
            // empty and PdoMapping is left out. Example: Access 0xC7 gives "tr".
            if ((inObj.Access & (64)) > 0) // PDO Mapping
            {
                if ((inObj.Access & (128)) > 0)
                {
                    tempPdoString = "tr";
                }
                else
                {
                    tempPdoString = "r";
                }
            }
            else
            {
                if ((inObj.Access & (128)) > 0)
                {
                    tempPdoString = "t";
                }
            }


          
            // Create sub item list          
            XElement subRoot = new XElement("Info");

            
            // Created before the Object so it can be filled after the Object is built; the same
            // instance is attached below, so later Add calls still reach the output.
            XElement flags = new XElement("Flags");


            // Index is upper-case hex without padding, e.g. ObjIndex 0x1a00 gives "#x1A00" and
            // 0x10 gives "#x10". subRoot is attached here empty and filled by the loop below.
            XElement objElement = new XElement("Object",
                                             new XElement("Index", "#x" + inObj.ObjIndex.ToString("X")),
                                             new XElement("Name", inObj.Name),
                                             new XElement("Type", inObj.Type),
                                             new XElement("BitSize", inObj.BitLen),
                                             subRoot 
                                             );

            // Flags are left off when ObjCode is 8 or 9, yet the code below still fills the flags
            // element. It is simply never attached to the object.
            if ((inObj.ObjCode != 8) && (inObj.ObjCode != 9))
            {
                objElement.Add(flags);
            }

            

            // Create the subitems
            for (int i = 0; i < inObj.SubObjectList.Count; i++)
            {
                // Sub-objects with Type 0 are skipped, so Info can hold fewer SubItem elements
                // than SubObjectList.Count. Each SubItem carries only its Name and an empty Info.
                if (inObj.SubObjectList[i].Type != 0)
                {
                    XElement subItems = new XElement("SubItem",
                                                        new XElement("Name", inObj.SubObjectList[i].Name),
                                                                                new XElement("Info")
                                                     );


                    // Add to subitems
                    subRoot.Add(subItems);
                }
            }
     
            // Restriction attributes are added only when non-empty, so an object readable and
            // writable in every state gets a bare Access value.
            XElement accessElement = new XElement("Access", tempAccessString);
            if (tempReadRestrictions != "")
            {
                accessElement.Add(new XAttribute("ReadRestrictions", tempReadRestrictions));
            }
            if (tempWriteRestrictions != "")
            {
                accessElement.Add(new XAttribute("WriteRestrictions", tempWriteRestrictions));
            }

            // Access is added first, so it precedes PdoMapping, Backup and Setting inside Flags.
            flags.Add(accessElement);

                    
            if (tempPdoString != "")
            {
                flags.Add(
                        new XElement("PdoMapping", tempPdoString)
                    );
            }
            // Comparing against the mask tests the single bit 8 (value 256); bit 9 (512) below is
            // tested the same way.
            if ((inObj.Access & (1<<8))==(1<<8))
            {
                flags.Add(
                    new XElement("Backup", 1)
                );
            }
            if ((inObj.Access & (1<<9))==(1<<9))
            {
                flags.Add(
                    new XElement("Setting", 1)
                );
            }
            return objElement;
        }

        /// <summary>
        /// Appends one DataType after any already in Dictionary/DataTypes; there is no check for an
        /// existing type of the same name.
        /// </summary>
        public void addDataType(DataType inDataType)
        {
            XElement obj = createDataEle(inDataType);

            XElement dictionary = this.getElem("DataTypes", new string[] { "Descriptions", 
                                                                           "Devices", 
                                                                           "Device",
                                                                           "Profile",
                                                                           "Dictionary" });
            dictionary.Add(obj);

        }

        /// <summary>
        /// Builds a DataType element whose shape depends on the codes: ObjCode 8 and Type 10 or 11
        /// get BaseType and ArrayInfo, and ObjCode 9 gets one SubItem per entry with full flags.
        /// The child order Name, BaseType, BitSize, ArrayInfo, SubItem follows from the order of
        /// the Add calls.
        /// </summary>
        private XElement createDataEle(DataType inDataType)
        {
            string tempAccessString = "";
            string tempPdoString = "";
            string tempReadRestrictions = "";
            string tempWriteRestrictions = "";

            XElement dataEle = new XElement("DataType",
                                             new XElement("Name", inDataType.Name)
                                             );

            // If item is a array the base type must be specified
            if ((inDataType.ObjCode == 8) ||
                (inDataType.Type == 10) ||
                (inDataType.Type == 11))
            {
                // BaseType must sit before BitSize and ArrayInfo after it, which is why the same
                // condition is tested twice.
                dataEle.Add(new XElement("BaseType", inDataType.BaseType));
            }

            dataEle.Add( new XElement("BitSize", inDataType.BitSize));

            // Arrays contain an additional xml element containing the
            // allowable index range
            if ((inDataType.ObjCode == 8) ||
                (inDataType.Type == 10) ||
                (inDataType.Type == 11))
            {
                // LBound and Elements are written as given; nothing here relates them to BitSize.
                dataEle.Add(
                                new XElement("ArrayInfo",
                                             new XElement("LBound", inDataType.LBound),
                                             new XElement("Elements", inDataType.Elements)
                                             )
                             );
            }

            // Other object codes produce no SubItem elements even when SubItems is not empty.
            if (inDataType.ObjCode == 9)
            {
                // If item is a data type with subitems
                for (int i = 0; i < inDataType.SubItems.Count; i++)
                {
                    // Reset on each pass because the strings are declared outside the loop;
                    // without it a sub-item with no write bits would keep the previous sub-item's
                    // WriteRestrictions.
                    tempAccessString = "";
                    tempPdoString = "";
                    tempReadRestrictions = "";
                    tempWriteRestrictions = "";

                    // Calculate the data types

                    if ((inDataType.SubItems[i].Access & 7) > 0)
                    {
                        // Same decoding as in createObjEle. Example: Access 0x21 gives read 1 and
                        // write 32, so "rw" with ReadRestrictions PreOP and WriteRestrictions OP.
                        if ((inDataType.SubItems[i].Access & (8 + 16 + 32)) > 0)
                        {
                            tempAccessString = "rw";
                        }
                        else
                        {
                            tempAccessString = "ro";
                        }
                    }
                    else
                    {
                        if ((inDataType.SubItems[i].Access & (8+16+32)) > 0)
                        {
                            tempAccessString = "wo";
                        }
                    }
                    if (tempAccessString == "rw"|| tempAccessString == "ro")
                    {
                        switch (inDataType.SubItems[i].Access & 7)
                        {
                            case 1:
                                tempReadRestrictions = "PreOP";
                                break;
                            case 3:
                                tempReadRestrictions = "PreOP_SafeOP";
                                break;
                            case 5:
                                tempReadRestrictions = "PreOP_OP";
                                break;
                            case 2:
                                tempReadRestrictions = "SafeOP";
                                break;
                            case 6:
                                tempReadRestrictions = "SafeOP_OP";
                                break;
                            case 4:
                                tempReadRestrictions = "OP";
                                break;
                            default:
                                tempReadRestrictions = "";
                                break;
                        }
                    }
                    if (tempAccessString == "rw" || tempAccessString == "wo")
                    {
                        switch (inDataType.SubItems[i].Access & (8 + 16 + 32))
                        {
                            case 8:
                                tempWriteRestrictions = "PreOP";
                                break;
                            case 24:
                                tempWriteRestrictions = "PreOP_SafeOP";
                                break;
                            case 40:
                                tempWriteRestrictions = "PreOP_OP";
                                break;
                            case 16:
                                tempWriteRestrictions = "SafeOP";
                                break;
                            case 48:
                                tempWriteRestrictions = "SafeOP_OP";
                                break;
                            case 32:
                                tempWriteRestrictions = "OP";
                                break;
                            default:
                                tempWriteRestrictions = "";
                                break;
                        }
                    }


                    XElement flags = new XElement("Flags");

                    // Access is attached to flags before its restriction attributes exist; the
                    // same instance is held, so the attributes added further down still appear,
                    // and Access stays first in Flags.
                    XElement access = new XElement("Access", tempAccessString);
                    flags.Add(access);


                    if ((inDataType.SubItems[i].Access & (64)) > 0)  // PDO Anmapping
                    {
                        if ((inDataType.SubItems[i].Access & (128)) > 0)
                        {
                            tempPdoString = "tr";
                        }
                        else
                        {
                            tempPdoString = "r";
                        }
                    }
                    else
                    {
                        if ((inDataType.SubItems[i].Access & (128)) > 0)
                        {
                            tempPdoString = "t";
                        }
                    }
                    if (tempPdoString != "")
                    {
                        flags.Add(
                            new XElement("PdoMapping", tempPdoString)
                            );
                    }
                    // Backup and then Setting follow PdoMapping inside Flags.
                    if ((inDataType.SubItems[i].Access & (1 << 8)) == (1 << 8))
                    {
                        flags.Add(
                            new XElement("Backup", 1)
                        );
                    }
                    if ((inDataType.SubItems[i].Access & (1 << 9)) == (1 << 9))
                    {
                        flags.Add(
                            new XElement("Setting", 1)
                        );
                    }

                    if (tempReadRestrictions != "")
                    {
                        access.Add(new XAttribute("ReadRestrictions", tempReadRestrictions));
                    }
                    if (tempWriteRestrictions != "")
                    {
                        access.Add(new XAttribute("WriteRestrictions", tempWriteRestrictions));
                    }
                    
                    // A SubIdx of 0xFFFF leaves subIdxXml null, and XElement ignores null content,
                    // so that SubItem starts directly with Name.
                    XElement subIdxXml = null;
                    if (inDataType.SubItems[i].SubIdx != 0xFFFF)
                    {
                        subIdxXml = new XElement("SubIdx", inDataType.SubItems[i].SubIdx);
                    }


                    // Child order within each SubItem is SubIdx when present, Name, Type, BitSize,
                    // BitOffs, Flags.
                    dataEle.Add(
                         new XElement("SubItem",
                                          subIdxXml,
                                          new XElement("Name", inDataType.SubItems[i].Name),
                                          new XElement("Type", inDataType.SubItems[i].Type),
                                          new XElement("BitSize", inDataType.SubItems[i].BitSize),
                                          new XElement("BitOffs", inDataType.SubItems[i].BitOffs),
                                          flags
                                  )
                            );
                     
                }
            }
            return dataEle;
           
        }

        /// <summary>
        /// getElemWithValue returns an existing Fmmu with the same text or appends a new one, so
        /// repeating a type adds nothing while different types pile up in call order.
        /// </summary>
        public void addFmmu(string inType)
        {
            getElemWithValue("Fmmu", new string[] {"Descriptions", "Devices", "Device"}, inType);
        }

        // This function removes all the Fmmus from the file. This 
        // is performed as they are required by the EtherCAT master
        // therefore the availability is not something that should
        // be configured by this program
        public void removeFmmus()
        {
            // getElem creates Descriptions/Devices/Device when absent, so this works on a fresh
            // skeleton too.
            XElement device = this.getElem("Device",
                                           new string[] { "Descriptions", "Devices" });

            // The matches are copied to a list first because removing nodes while enumerating the
            // live Elements sequence can end the enumeration early.
            List<XElement> deviceNodes =
                                        (from el in device.Elements("Fmmu")
                                         select el).ToList();

            foreach (XElement current in deviceNodes)
                current.Remove();
        }
        // Removes all the RxPdo and TxPdo mappings from the file. This is a
        // precursor to adding mappings if any are required.
        public void removePdoMappings()
        {
            // Removes every RxPdo and TxPdo under Device, entries included. The RxPdo and TxPdo
            // fields still point at the detached elements until the next AddRxPdo or AddTxPdo, so
            // entries added in between do not reach the tree.
            XElement device = this.getElem("Device",
                                           new string[] { "Descriptions", "Devices" });

            List<XElement> deviceNodes =
                                        (from el in device.Elements("RxPdo")
                                         select el).ToList();

            foreach (XElement current in deviceNodes)
                current.Remove();

            deviceNodes =
                         (from el in device.Elements("TxPdo")
                          select el).ToList();

            foreach (XElement current in deviceNodes)
                current.Remove();
        }


        
        // Function to add new Pdo's. The InName variable should be 1 letter.
        public void AddRxPdo(UInt16 Access,
                             UInt16 Index, 
                             string InName, 
                             bool sm,
                             List<UInt16> excludedPdos)
        {
            // Each call appends a new RxPdo after existing ones and makes it the target of
            // AddRxPdoEntry. Attribute order is Sm, only when sm is true, then Fixed.
            XElement device = this.getElem("Device", new string[] { "Descriptions", "Devices" });
            RxPdo = new XElement("RxPdo");
            device.Add(RxPdo);
            if (sm)
            {
                RxPdo.Add(new XAttribute("Sm", "2"));
            }
            // Fixed is "1" unless any of bits 3-5 in Access is set; e.g. Access 0x08 gives "0" and
            // Access 0x01 gives "1".
            string tempFixed = "1";

            if ((Access & (8 + 16 + 32)) > 0)
            {
                tempFixed = "0";
            }
            RxPdo.Add(new XAttribute("Fixed", tempFixed));
                
            // Index is upper-case hex, e.g. 0x1600 gives "#x1600"; the Exclude values below are
            // written with ToString("x") only, so 0x1a01 gives "#x1a01".
            RxPdo.Add(new XElement("Index", "#x" + Index.ToString("x").ToUpper()));
            RxPdo.Add(new XElement("Name", InName));
            // One Exclude per list item in list order; an empty list adds none, and a null list
            // throws at the foreach.
            foreach (UInt16 pdoEntry in excludedPdos)
            {
                RxPdo.Add(new XElement("Exclude", "#x" + pdoEntry.ToString("x")));
            }

        }
        /// <summary>
        /// Mirrors AddRxPdo for the transmit side: appends TxPdo, sets the TxPdo field for
        /// AddTxPdoEntry, uses Sm "3" when sm is true and writes Exclude values in upper-case hex.
        /// </summary>
        public void AddTxPdo(UInt16 Access, 
                             UInt16 Index, 
                             string InName,
                             bool sm,
                             List<UInt16> excludedPdos)
        {
            XElement device = this.getElem("Device", new string[] { "Descriptions", "Devices" });
            TxPdo = new XElement("TxPdo");
            device.Add(TxPdo);
            if (sm)
            {
                TxPdo.Add(new XAttribute("Sm", "3"));
            }
            string tempFixed = "1";

            if ((Access & (8 + 16 + 32)) > 0)
            {
                tempFixed = "0";
            }
            TxPdo.Add(new XAttribute("Fixed", tempFixed));
            
            TxPdo.Add(new XElement("Index", "#x" + Index.ToString("x").ToUpper()));
            TxPdo.Add(new XElement("Name", InName));
            foreach (UInt16 pdoEntry in excludedPdos)
            {
                TxPdo.Add(new XElement("Exclude", "#x" + pdoEntry.ToString("x").ToUpper()));
            }
        }
        // Adds an Rx pdo entry. Take into account if this is an object
        // or a data type when calculating the data type. As the display
        // will be completely differnt depending on the type.
        public void AddRxPdoEntry(byte[] inData, 
                                  string name,
                                  string itemDataType)
        {
            // inData packs one mapping entry: byte 0 is the bit length, byte 1 the sub-index and
            // bytes 2-3 the index. Example: {0x10, 0x01, 0x00, 0x70} on a little-endian machine
            // gives Index "#x7000", SubIndex 1, BitLen 16. At least four bytes are needed.
            XElement entry = new XElement("Entry");
            // BitConverter reads the two index bytes in the machine's byte order, and
            // ToString("x") drops leading zeros, so index 0x0010 becomes "#x10".
            string tempIndex = (BitConverter.ToUInt16(inData, 2)).ToString("x");
            tempIndex = tempIndex.ToUpper();

            entry.Add(new XElement("Index", "#x" + tempIndex));
            entry.Add(new XElement("SubIndex", inData[1]));
            entry.Add(new XElement("BitLen", inData[0]));
            entry.Add(new XElement("Name", name));
            entry.Add(new XElement("DataType", itemDataType));
            // Entries go into the RxPdo most recently created by AddRxPdo, in call order.
            RxPdo.Add(entry);
        }
        /// <summary>
        /// Same byte layout and formatting as AddRxPdoEntry, appended to the TxPdo last created by
        /// AddTxPdo.
        /// </summary>
        public void AddTxPdoEntry(byte[] inData,
                                  string name,
                                  string itemDataType)
        {
            XElement entry = new XElement("Entry");
            string tempIndex = (BitConverter.ToUInt16(inData, 2)).ToString("x");
            tempIndex = tempIndex.ToUpper();

            entry.Add(new XElement("Index", "#x" + tempIndex));
            entry.Add(new XElement("SubIndex", inData[1]));
            entry.Add(new XElement("BitLen", inData[0]));
            entry.Add(new XElement("Name", name));
            entry.Add(new XElement("DataType", itemDataType));
            TxPdo.Add(entry);
        }


        // Access function for the various fields
        public void SetId(UInt32 inId)
        {
            // Unpadded upper-case hex with a "#x" prefix, e.g. 0x9A gives "#x9A"; setElemValue
            // replaces any existing Vendor/Id value.
            string tempStr = inId.ToString("x");
            tempStr = tempStr.ToUpper();
            tempStr = "#x" + tempStr;

            setElemValue("Id", new string[] { "Vendor" }, tempStr);
        }
        /// <summary>
        /// Writes Device/Type holding the device name plus RevisionNo and ProductCode attributes,
        /// then replaces the content of Device/Name with a CDATA section holding the same name.
        /// Both numbers are padded to eight hex digits, e.g. inRev 1 gives "#x00000001".
        /// </summary>
        public void SetTypeData(UInt32 inRev, UInt32 inProd, string DeviceName)
        {
            string tempStrRev = inRev.ToString("x8");
            tempStrRev = tempStrRev.ToUpper();
            tempStrRev = "#x" + tempStrRev;

            string tempStrProd = inProd.ToString("x8");
            tempStrProd = tempStrProd.ToUpper();
            tempStrProd = "#x" + tempStrProd;

            XElement tempTypeEle = this.setElemValue("Type",
                              new string[] { "Descriptions", "Devices", "Device" },
                              DeviceName);
                                                       
            tempTypeEle.SetAttributeValue("RevisionNo", tempStrRev);
            tempTypeEle.SetAttributeValue("ProductCode", tempStrProd);
          
            // Sets the name and the block to be uncoded.
            XElement tempEle = getElem("Name", new string[] { "Descriptions", "Devices", "Device" });
            // RemoveNodes clears the old text but keeps attributes such as LcId, so only the
            // content is swapped for CDATA.
            tempEle.RemoveNodes();
            tempEle.Add(new XCData(DeviceName));
        }

        /// <summary>
        /// Reads three service bytes: index 0 for CoE, 1 for FoE and 2 for EoE, with bit 0 of each
        /// enabling that service. An enabled service gets its element under Device/Mailbox, created
        /// if missing, and a disabled one is removed; the array must hold at least three bytes.
        /// </summary>
        public void SetMailboxData(byte[] mbxServicesEnabled)
        {

            byte cByte = mbxServicesEnabled[0];
            byte fByte = mbxServicesEnabled[1];
            UInt16 eByte = mbxServicesEnabled[2];

            // Perform the EoE configuration
            if ((eByte & (0x1)) > 0)
            {
                // getElem only makes sure EoE exists; an existing EoE keeps its attributes and
                // content.
                getElem("EoE", new string[] { "Descriptions", "Devices", "Device", "Mailbox" });
            }
            else
            {
                removeElem("EoE", new string[] { "Descriptions", "Devices", "Device", "Mailbox" });
            }

            // Perform the CoE configuration
            if ((cByte & (0x1)) > 0)
            {
                // For CoE, bits 1-5 of byte 0 set SdoInfo, PdoAssign, PdoConfig, PdoUpload and
                // CompleteAccess. Example: cByte 0x07 gives SdoInfo 1, PdoAssign 1 and the other
                // three 0.
                XElement tempEle = getElem("CoE", new string[] { "Descriptions", "Devices", "Device", "Mailbox" });
                                
                string tempStr = ((cByte & (0x02)) > 0) ? "1" : "0";
                tempEle.SetAttributeValue("SdoInfo", tempStr);
                tempStr = ((cByte & (0x04)) > 0) ? "1" : "0";
                tempEle.SetAttributeValue("PdoAssign", tempStr);
                tempStr = ((cByte & (0x08)) > 0) ? "1" : "0";
                tempEle.SetAttributeValue("PdoConfig", tempStr);
                tempStr = ((cByte & (0x10)) > 0) ? "1" : "0";
                tempEle.SetAttributeValue("PdoUpload", tempStr);
                tempStr = ((cByte & (0x20)) > 0) ? "1" : "0";
                tempEle.SetAttributeValue("CompleteAccess", tempStr);

                // Remove previous contents
                tempEle.RemoveNodes();

                // Add the current initialization commands
                foreach (var cmd in CoeInitCmdList)
                {
                    // Create the temporary Element
                    XElement tempInitEle = new XElement("InitCmd");
                    // Each command from the shared list becomes one InitCmd with Transition,
                    // Index, SubIndex, Data and an optional Comment, in list order. The
                    // RemoveNodes call above cleared the old InitCmd children but left the
                    // attributes just set.
                    XElement tempTransEle = new XElement("Transition", cmd.transition);
                    tempInitEle.Add(tempTransEle);
                    // cmd.index is stored without the "#x" prefix, which GetCoeInitCmdList strips
                    // when it reads the file.
                    XElement tempIdxEle = new XElement("Index", "#x" + cmd.index);
                    tempInitEle.Add(tempIdxEle);
                    XElement tempSubIdxEle = new XElement("SubIndex",cmd.subIndex);
                    tempInitEle.Add(tempSubIdxEle);
                    XElement tempDataEle = new XElement("Data", cmd.data);
                    tempInitEle.Add(tempDataEle);
                    
                    // An empty string leaves the Comment element out; a null comment passes this
                    // test and gives an empty Comment element.
                    if (cmd.comment != "")
                    {
                        // Comment ele does not exist so create it
                        XElement tempComEle = new XElement("Comment", cmd.comment);
                        tempInitEle.Add(tempComEle);
                    }

                    tempEle.Add(tempInitEle);

                }
                              
            }
            else
            {
                // removeElem does nothing when Mailbox or CoE is already missing.
                removeElem("CoE", new string[] { "Descriptions", "Devices", "Device", "Mailbox" });
            }

            // Perform the FoE configuration
            if ((fByte & (0x1)) > 0)
            {
                getElem("FoE", new string[] { "Descriptions", "Devices", "Device", "Mailbox" });
            }
            else
            {
                removeElem("FoE", new string[] { "Descriptions", "Devices", "Device", "Mailbox" });
            }
            
            // Remove the mailbox element if it is empty
            XElement mailbox = getElem("Mailbox", new string[] { "Descriptions", "Devices", "Device" });
            // The getElem call just above recreates Mailbox if it had been removed, so this check
            // drops it again when no service element is left, e.g. when all three enable bits are
            // clear.
            if (!mailbox.HasElements)
            {
                mailbox.Remove();
            }        
        }
        /// <summary>
        /// Adds or removes an OpMode under Device/Dc, matched by Name. With add true an existing
        /// OpMode of that name is kept unchanged, so Desc and AssignActivate are not updated; with
        /// add false it is removed. Dc is created by getElem on entry and removed again whenever it
        /// is left with no children.
        /// </summary>
        public void AddOpMode(string name,
                              string desc,
                              string assAct,
                              bool add)
        {
            XElement dc = getElem("Dc", new string[] { "Descriptions", "Devices", "Device" });
            var opModeList = from el in dc.Elements("OpMode") select el;

            // Go through each of the previous nodes and delete the specified
            // control
            foreach (XElement current in opModeList)
            {
                // Every OpMode is expected to have a Name child; one without it throws here.
                if (current.Element("Name").Value == name)
                {
                    if (!add)
                    {
                        current.Remove();
                        if (!dc.HasElements)
                        {
                            dc.Remove();
                        }
                    }
                    // Returning right after Remove also ends the lazy enumeration of opModeList
                    // over the children just changed.
                    return; // Stop processing node (was already there) 
                   
                }
            }
            // Reached only when no OpMode has this name.
            if (!add)
            {
                if (!dc.HasElements)
                {
                    dc.Remove();
                }
                return; // nothing to do as this opmode is not present
            }


            XElement opModeEle = new XElement("OpMode");
            opModeEle.Add(
                            new XElement("Name", name),
                            new XElement("Desc", desc),
                            new XElement("AssignActivate", assAct)
                            );
            // Only DcSync gets timing children: CycleTimeSync0 with value 0 and Factor 1, followed
            // by ShiftTimeSync0 of 0.
            if (name == "DcSync")
            {
                opModeEle.Add(
                new XElement("CycleTimeSync0",
                               new object[] { 
                                        0,
                                        new XAttribute("Factor", 1)}
                           ),
                new XElement("ShiftTimeSync0", 0));  
            }
                            


            // New modes are appended after any existing ones.
            dc.Add(opModeEle);

         
        }
        /// <summary>
        /// Finds the Sm whose text equals name, or appends a new one, and sets its attributes.
        /// SetAttributeValue with null removes the attribute, so a size of 0 drops DefaultSize and
        /// an empty maxSize or minSize drops MaxSize or MinSize.
        /// </summary>
        public void AddSm(UInt16 address, byte cByte, UInt16 size, Byte enable, string maxSize, string minSize, string name)
        {
            XElement extSm = getElemWithValue("Sm", new string[] { "Descriptions", "Devices", "Device" }, name);

            extSm.SetAttributeValue("Enable", enable);
            // Unpadded upper-case hex, e.g. address 0x1000 gives "#x1000" and cByte 0x26 gives
            // "#x26".
            extSm.SetAttributeValue("StartAddress", "#x" + address.ToString("x").ToUpper());
            extSm.SetAttributeValue("ControlByte", "#x" + cByte.ToString("x").ToUpper()); 
                                       
            string tempSize = null;
            if (size > 0)
            {
                tempSize = size.ToString();
            }
            extSm.SetAttributeValue("DefaultSize", tempSize);

            if (maxSize == "") // Check for default entry
                maxSize = null;
            extSm.SetAttributeValue("MaxSize", maxSize);
                  
            if (minSize == "") // Check for default entry
                minSize = null;
            extSm.SetAttributeValue("MinSize", minSize);
        }
        /// <summary>
        /// Each value replaces the matching child of Device/Eeprom, creating Eeprom when needed; a
        /// null value removes that child, since SetElementValue removes on null.
        /// </summary>
        public void SetEeprom(string ByteSize,string ConfigData, string BootStrap)
        {
            setElemValue("ByteSize", new string[] { "Descriptions",
                                                    "Devices",
                                                    "Device",
                                                    "Eeprom" }, ByteSize);
            setElemValue("ConfigData", new string[] { "Descriptions",
                                                    "Devices",
                                                    "Device",
                                                    "Eeprom" }, ConfigData);
            setElemValue("BootStrap", new string[] { "Descriptions",
                                                    "Devices",
                                                    "Device",
                                                    "Eeprom" }, BootStrap);

        }
        /// <summary>
        /// An empty string becomes null, which makes setElemValue remove Vendor/ImageData16x14
        /// instead of writing an empty element.
        /// </summary>
        public void addVendorImage(string imageString)
        {

            if (imageString == "")
                imageString = null;
            setElemValue("ImageData16x14", new string[] { "Vendor" }, imageString);
        }
        /// <summary>
        /// Same rule for the image under Descriptions/Groups/Group: an empty string removes it.
        /// </summary>
        public void addGroupImage(string imageString)
        {
            if (imageString == "")
                imageString = null;

            setElemValue("ImageData16x14", new string[] { "Descriptions", 
                                                           "Groups", "Group"}, 
                                           imageString);
        }
        /// <summary>
        /// Same rule for the image under Device: an empty string removes it.
        /// </summary>
        public void addDeviceImage(string imageString)
        {
            if (imageString == "")
                imageString = null;
            setElemValue("ImageData16x14", new string[] { "Descriptions", "Devices", "Device" }, imageString);
        }
        /// <summary>
        /// Maps a field key to a path and element name, then writes the value through setElemValue.
        /// GroupType targets Group/Type while GroupType2 targets Device/GroupType. An unrecognised
        /// key leaves an empty element name, which the XName conversion rejects with an exception.
        /// </summary>
        public void addInputData(string input, string data)
        {
            string[] path;
            string element;
            switch (input)
            {
                case "Reg0400":
                    path = new string[] { "Descriptions", "Devices", "Device", "ESC" };
                    element = "Reg0400";
                    break;
                case "Reg0420":
                    path = new string[] { "Descriptions", "Devices", "Device", "ESC" };
                    element = "Reg0420";
                    break;

                case "RequestTimeout":
                    path = new string[] { "Descriptions", "Devices", "Device", "Info", "Mailbox", "Timeout" };
                    element = "RequestTimeout";
                    break;
                case "ResponseTimeout":
                    path = new string[] { "Descriptions", "Devices", "Device", "Info", "Mailbox", "Timeout" };
                    element = "ResponseTimeout";
                    break;
                case "VendorName":
                    path = new string[] { "Vendor" };
                    element = "Name";
                    break;
                case "GroupType":
                    path = new string[] { "Descriptions", "Groups", "Group" };
                    element = "Type";
                    break;
                case "GroupType2":
                    path = new string[] { "Descriptions", "Devices", "Device" };
                    element = "GroupType";
                    break;
                case "GroupName":
                    path = new string[] { "Descriptions", "Groups", "Group" };
                    element = "Name";
                    break;                
                case "IdentificationReg134":
                    path = new string[] { "Descriptions", "Devices", "Device", "Info" };
                    element = "IdentificationReg134";
                    break; 
                default:
                    path = new string[0];
                    element = "";
                    break;
            }

            setElemValue(element, path, data);
        }
        //Sets the element to element value given a path
        public XElement setElemValue(String element, String[] path, String elementValue)
        {
            // Walks path from root, creating each missing step as an empty element and reusing
            // existing ones; only the first child with a given name is followed. Example: path
            // {"Vendor"} with element "Id" sets root/Vendor/Id.
            XElement current = root;
            foreach (string path_el in path)
            {
                if (current.Element(path_el) == null)
                {
                    //If the element doesnt exist we create it
                    current.SetElementValue(path_el, "");
                }
                current = current.Element(path_el);
            }

            // Replaces the value of the first child named element or creates it; a null value
            // removes that child, and the method then returns null.
            current.SetElementValue(element, elementValue);  
            current = current.Element(element);

            return current;
        }
        // Reads an element from a given path and returns xelement
        public XElement getElem(String element, String[] path)
        {
            // Same walk as setElemValue, but the target is created empty only when absent and an
            // existing one is returned untouched. Callers use it to fetch or ensure an element,
            // which is also why read paths such as GetEsiValue can add elements.
            XElement current = root;
            foreach (string path_el in path)
            {
                if (current.Element(path_el) == null)
                {
                    // If the element doesnt exist we need to add it first
                    current.SetElementValue(path_el, "");
                }
                current = current.Element(path_el);
            }

            // Create the element
            if (current.Element(element) == null)
            {
                //If the element doesnt exist we need to create it first
                current.SetElementValue(element, "");

            }
            current = current.Element(element);

            return current;
        }

        // Reads an element from a given path and returns the value
        public string getElemValue(String element, String[] path)
        {
            // Same walk and creation as getElem, returning the text instead of the element.
            XElement current = root;
            foreach (string path_el in path)
            {
                if (current.Element(path_el) == null)
                {
                    // If the element doesnt exist we need to add it first
                    current.SetElementValue(path_el, "");
                }
                current = current.Element(path_el);
            }

            // Create the element
            if (current.Element(element) == null)
            {
                //If the element doesnt exist we need to create it first
                current.SetElementValue(element, "");

            }
            current = current.Element(element);

            // Value joins the text of the element and all its descendants; a newly created element
            // gives "".
            return current.Value;
        }
        // Gets most recently updated element of the same type with the same
        // value
        public XElement getElemWithValue(String element, String[] path, String elementValue)
        {
            // The walk creates only the ancestors; the target itself is matched by text among all
            // children with that name.
            XElement current = root;
            foreach (string path_el in path)
            {
                if (current.Element(path_el) == null)
                {
                    // If the element doesnt exist we need to add it first
                    current.SetElementValue(path_el, "");
                }
                current = current.Element(path_el);
            }

            // The first match in document order is returned, e.g. with two Sm elements both
            // holding MBoxIn the earlier one wins.
            foreach (XElement currElem in current.Elements(element))
            {
                if (currElem.Value == elementValue)
                {
                    return currElem;
                }
            }

            // No element with the correct value has been found so add an element
            // to the end of the structure list.


            XElement newElem = new XElement(element, elementValue);
            // Appended last among the parent's children; finishFile later regroups Device children
            // by name.
            current.Add(newElem);
            return newElem;
            
       }

        // Removes an element from the xml structure
        public void removeElem(String element, String[] path)
        {
            // Unlike the other walkers this one creates nothing: a missing step ends the call.
            // Only the first child named element is removed.
            XElement current = root;
            foreach (string path_el in path)
            {
                if (current.Element(path_el) == null)
                {
                    //If the element doesnt exist we are done
                    return;
                }
                current = current.Element(path_el);
            }
            // Remove element if it is present
            if (current.Element(element) != null)
            {
                current.Element(element).Remove();
            }
            return;
        }
        /// <summary>
        /// Fixes the child order of Device: for each name in xmlOrder, every child of that name is
        /// detached and appended at the end. Afterwards the listed names follow xmlOrder, same-name
        /// children keep their relative order, and unlisted children end up ahead of them. Example:
        /// Sm, Type, Name becomes Type, Name, Sm.
        /// </summary>
        public void finishFile()
        {
            string[] xmlOrder = new string[]{ "Type",
                                              "HideType",
                                              "AlternativeType",
                                              "SubDevice",
                                              "Name",
                                              "Comment",
                                              "URL",
                                              "Info",
                                              "GroupType",
                                              "Profile",
                                              "Fmmu",
                                              "Sm",
                                              "Su",
                                              "RxPdo",
                                              "TxPdo",
                                              "Mailbox",
                                              "Dc",
                                              "Slots",
                                              "ESC",
                                              "Eeprom",
                                              "Image16x14",
                                              "ImageFile16x14",
                                              "ImageData16x14"
                                            };       
        
            // getElem creates Device when absent, so this also runs on an empty tree.
            XElement xElem = getElem("Device", new string[] {"Descriptions",
                                                                    "Devices"});

            foreach (string element in xmlOrder)
            {
                List<XElement> xMove = (from el in xElem.Elements(element)
                                        select el).ToList();

                // xMove is a copied list, so detaching and re-adding elements does not disturb the
                // enumeration.
                foreach (XElement xEle in xMove)
                {
                    xEle.Remove();
                    // Add on the same parent places the element last, which is what moves it
                    // behind everything processed so far.
                    xElem.Add(xEle);
                }
            }
        }

        // The following code is used to retrieve data from the ESI
        // file into the viewer output tab.
        public String GetEsiValue(String element)
        {
            // Maps a display key to a value read from the tree. Simple keys go through
            // getElemValue, which creates the element empty when missing; FreeRun and Dc scan
            // OpMode names; the four mailbox keys read size attributes from the Sm whose text is
            // MBoxIn or MBoxOut. Unknown keys return "".
            string[] path;
            string retVal = "";
            XElement current;

            switch (element)
            {
                case "Reg0400":
                    path = new string[] { "Descriptions", "Devices", "Device", "ESC" };
                    element = "Reg0400";
                    retVal = getElemValue(element, path);
                    break;
                case "Reg0420":
                    path = new string[] { "Descriptions", "Devices", "Device", "ESC" };
                    element = "Reg0420";
                    retVal = getElemValue(element, path);
                    break;
                case "RequestTimeout":
                    path = new string[] { "Descriptions", "Devices", "Device", "Info", "Mailbox", "Timeout" };
                    element = "RequestTimeout";
                    retVal = getElemValue(element, path);
                    break;
                case "ResponseTimeout":
                    path = new string[] { "Descriptions", "Devices", "Device", "Info", "Mailbox", "Timeout" };
                    element = "ResponseTimeout";
                    retVal = getElemValue(element, path);
                    break;
                case "VendorName":
                    path = new string[] { "Vendor" };
                    element = "Name";
                    retVal = getElemValue(element, path);
                    break;
                case "GroupType":
                    path = new string[] { "Descriptions", "Groups", "Group" };
                    element = "Type";
                    retVal = getElemValue(element, path);
                    break;
                case "GroupName":
                    path = new string[] { "Descriptions", "Groups", "Group" };
                    element = "Name";
                    retVal = getElemValue(element, path);
                    break;
                case "IdentificationReg134":
                    path = new string[] { "Descriptions", "Devices", "Device", "Info"};
                    element = "IdentificationReg134";
                    retVal = getElemValue(element, path);
                    break;
                case "VendorImage":
                    path = new string[] { "Vendor"};
                    element = "ImageData16x14";
                    retVal = getElemValue(element, path);
                    break;
                case "GroupImage":
                    path = new string[] { "Descriptions", "Groups", "Group" };
                    element = "ImageData16x14";
                    retVal = getElemValue(element, path);
                    break;
                case "DeviceImage":
                    path = new string[] { "Descriptions", "Devices", "Device" };
                    element = "ImageData16x14";
                    retVal = getElemValue(element, path);
                    break;
                case "FreeRun":
                    current = getElem("Dc", new string[] { "Descriptions", "Devices", "Device" });
                    // Gives "true" if any OpMode under Dc is named FreeRun, skipping OpModes
                    // without Name. getElem creates an empty Dc when absent, so this read can add
                    // one.
                    retVal = "false";
                    foreach (XElement currElem in current.Elements("OpMode"))
                    {
                        if (currElem.Element("Name") != null)
                        {
                            if (currElem.Element("Name").Value == "FreeRun")
                            {
                                retVal = "true";
                                break;
                            }
                        }
                    }
                    break;
                case "Dc":
                    current = getElem("Dc", new string[] { "Descriptions", "Devices", "Device" });
                    // Same scan as FreeRun, looking for an OpMode named DcSync.
                    retVal = "false";

                    foreach (XElement currElem in current.Elements("OpMode"))
                    {
                        if (currElem.Element("Name") != null)
                        {
                            if (currElem.Element("Name").Value == "DcSync")
                            {
                                retVal = "true";
                                break;
                            }
                        }
                    }
                    break;
                case "MBinMin":
                    // getElemWithValue appends an Sm with text MBoxIn if none exists, so this read
                    // can add one. A missing MinSize makes Attribute return null and .Value throw,
                    // which the catch turns into "".
                    current = getElemWithValue("Sm", new string[] { "Descriptions", "Devices", "Device" },
                                                        "MBoxIn");
                    try
                    {
                        retVal = current.Attribute("MinSize").Value;
                    }
                    catch
                    {
                        retVal = "";
                    }
                    break;
                case "MBinMax":
                    // Same pattern for the MaxSize attribute of the MBoxIn Sm.
                    current = getElemWithValue("Sm", new string[] { "Descriptions", "Devices", "Device" },
                                                        "MBoxIn");
                    try
                    {
                        retVal = current.Attribute("MaxSize").Value;
                    }
                    catch
                    {
                        retVal = "";
                    }
                    break;
                case "MBoutMin":
                    // Same pattern for the MBoxOut Sm, appended when absent.
                    current = getElemWithValue("Sm", new string[] { "Descriptions", "Devices", "Device" },
                                                        "MBoxOut");
                    try
                    {
                        retVal = current.Attribute("MinSize").Value;
                    }
                    catch
                    {
                        retVal = "";
                    }
                    break;
                case "MBoutMax":
                    current = getElemWithValue("Sm", new string[] { "Descriptions", "Devices", "Device" },
                                                        "MBoxOut");
                    try
                    {
                        retVal = current.Attribute("MaxSize").Value;
                    }
                    catch
                    {
                        retVal = "";
                    }
                    break;
                default:
                   
                    retVal = "";
                    break;

            }
            return retVal;
        }

        // Functions used to enter the CoE Init Commands
        public List<CoeInitCmd> GetCoeInitCmdList()
        {
            // Replaces the shared list with a fresh one on each call, so a list returned earlier
            // is no longer the one SetMailboxData writes out.
            CoeInitCmdList = new List<CoeInitCmd>();
             
            // Search for any initialization commands in the file
            var coeInitList =
                          from el in getElem("CoE", new string[] { "Descriptions", "Devices", "Device", "Mailbox" }).Elements("InitCmd")
                          select el;
            // The getElem call in the query creates Mailbox/CoE when absent, so reading can add an
            // empty CoE element.
            foreach (XElement current in coeInitList)
            {
                string transition;
                string index;
                string subIndex;
                string data;
                string comment;

                try
                {
                    transition = current.Element("Transition").Value;                                        
                    // The "#x" prefix is stripped here and re-added by SetMailboxData, so a
                    // read-write cycle keeps a single prefix. Example: "#x1C12" becomes "1C12".
                    index = current.Element("Index").Value.Replace("#x", "");
                    subIndex = current.Element("SubIndex").Value;
                    data = current.Element("Data").Value;
                }
                catch (Exception)
                {
                    // A missing Transition, Index, SubIndex or Data stops the whole scan, keeping
                    // commands read so far and skipping every later one.
                    break;// Malformed file, abort processing
                }

                try
                {
                    // Comment is optional; a missing one is stored as "", which SetMailboxData
                    // then leaves out.
                    comment = current.Element("Comment").Value;
                }
                catch (Exception)
                {
                    comment = "";
                }
                // The constructor takes index, subIndex, transition, data, comment, an order
                // different from the element order in the file.
                CoeInitCmdList.Add(new CoeInitCmd(index,subIndex,transition,data,comment));

            }
            return CoeInitCmdList;
        }


        // Used for developmental purposes
        // to view the entire structure of the file
        public void printTree()
        {
            // Writes the whole tree as indented XML text to the console.
            System.Console.WriteLine("{0}", root.ToString());
        }

        // Saves the file with a comment naming the generating application
        public void Save(string filename)
        {
            // The generator comment is added before the root, so it appears ahead of EtherCATInfo
            // in the saved file. The title comes from the executing assembly's AssemblyTitle
            // attribute and the version from its assembly name.
            XDocument doc = new XDocument();

            AssemblyTitleAttribute titleAttributeClass =
                Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute),
                false)
                    [0] as AssemblyTitleAttribute;

            string applicationName = "EtherCAT Slave Information file generated by "
                                               + titleAttributeClass.Title + " "
                                               +Assembly.GetExecutingAssembly().GetName().Version.ToString();

            
            XComment tempComment = new XComment(applicationName);
            doc.Add(tempComment);

            // Create the actual file contents
            doc.Add(root);         

            // Echoes the target file name to the console before writing.
            System.Console.WriteLine("{0}", filename);
            doc.Save(filename);



        }

        // Holds a single CoE initialization command
        public class CoeInitCmd
        {
            /// <summary>
            /// Hex text without the "#x" prefix, e.g. "1C12"; SetMailboxData adds the prefix when
            /// writing.
            /// </summary>
            public string index { get; set; }
            public string subIndex { get; set; }
            public string transition { get; set; }
            public string data { get; set; }
            /// <summary>
            /// An empty string means no Comment element is written for this command.
            /// </summary>
            public string comment { get; set; }

            public CoeInitCmd(string index, string subIndex, string transition, string data, string comment)
            {
                this.index = index;
                this.subIndex = subIndex;
                this.transition = transition;
                this.data = data;
                this.comment = comment;
            }
        }

    }
}
