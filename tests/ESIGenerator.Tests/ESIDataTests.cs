/*
 * Checks the XML that ESIData builds under Descriptions/Devices/Device. This covers how CoE access
 * bits become Flags, how op modes, sync managers, mailbox protocols and init commands are added,
 * replaced or removed, and the child order that finishFile leaves. Most tests construct ESIData
 * with an empty path and true, call its add and set methods, and read the tree back through
 * Device. Flags reduces a Flags element to one string, so each case is a single comparison.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ESIGenerator.Tests
{
    public class ESIDataTests
    {
        private static readonly string[] DevicePath = { "Descriptions", "Devices", "Device" };

        private static XElement Device(ESIData data) => data.getElem("Device", new[] { "Descriptions", "Devices" });

        // An object description reply with an empty name, then the fields the flags are made from.
        private static ObjectDescription Object(ushort index, byte objCode, ushort access)
        {
            // Index, object code and access are assigned after construction, so these three come
            // from the arguments and not from the buffer.
            byte[] reply = new byte[18];
            reply[0] = 12;
            ObjectDescription obj = new ObjectDescription(reply);
            obj.ObjIndex = index;
            obj.ObjCode = objCode;
            obj.Access = access;
            return obj;
        }

        private static string Flags(XElement flags)
        {
            XElement access = flags.Element("Access");
            // A missing restriction attribute casts to null, and string.Join writes null as empty,
            // so "ro  " means ro with neither restriction. Every child after Access is appended as
            // name=value.
            return string.Join(" ", new[] { access.Value, (string)access.Attribute("ReadRestrictions"), (string)access.Attribute("WriteRestrictions") }
                .Concat(flags.Elements().Skip(1).Select(e => e.Name + "=" + e.Value)));
        }

        [Fact]
        public void AccessBitsBecomeObjectFlags()
        {
            ESIData data = new ESIData("", true);
            // Each access word doubles as the object's index. 0x00 is added last and expected
            // last, so objects are expected in addObject call order, not index order.
            ushort[] access = { 0x07, 0x09, 0x14, 0x38, 0x47, 0x87, 0xC7, 0x307, 0x00 };
            foreach (ushort a in access)
            {
                data.addObject(Object(a, 7, a));
            }
            data.addObject(Object(0x1018, 9, 0x07));
            data.addObject(Object(0x1C12, 8, 0x07));

            XElement[] objects = Device(data).Descendants("Object").ToArray();
            // 0x09 (read 0x01, write 0x08) gives rw limited to PreOP both ways, and 0x14 (0x04 |
            // 0x10) reads in OP and writes in SafeOP. 0x38 gives wo, 0x40 and 0x80 give PdoMapping
            // r and t, and 0x100 and 0x200 give Backup and Setting. 0x00 leaves Access empty.
            Assert.Equal(new[] { "ro  ", "rw PreOP PreOP", "rw OP SafeOP", "wo  ", "ro   PdoMapping=r", "ro   PdoMapping=t",
                "ro   PdoMapping=tr", "ro   Backup=1 Setting=1", "  " },
                objects.Take(access.Length).Select(o => Flags(o.Element("Flags"))));
            // The record (code 9) and array (code 8) objects get no Flags element, even with
            // access 0x07.
            Assert.Null(objects[access.Length].Element("Flags"));
            Assert.Null(objects[access.Length + 1].Element("Flags"));
        }

        [Fact]
        public void AccessBitsBecomeDataTypeSubItemFlags()
        {
            ESIData data = new ESIData("", true);
            DataType record = new DataType { Name = "DT8000", ObjCode = 9 };
            record.SubItems.Add(new SubDataItem("Count", "USINT", 0x03));
            record.SubItems.Add(new SubDataItem("Out", "UINT", 0x20 | 0x40));
            record.SubItems.Add(new SubDataItem("In", "UINT", 0x07 | 0x80 | 0x100));
            record.SubItems.Add(new SubDataItem("Both", "UINT", 0x3F | 0xC0 | 0x200));
            data.addDataType(record);

            XElement type = Device(data).Descendants("DataType").Single();
            // 0x03 reads in PreOP and SafeOP but not OP, which gives the joined read restriction
            // PreOP_SafeOP. 0x20 writes only in OP, which gives wo with write restriction OP.
            // Sub-items follow the same bit rules as objects.
            Assert.Equal(new[] { "ro PreOP_SafeOP ", "wo  OP PdoMapping=r", "ro   PdoMapping=t Backup=1", "rw   PdoMapping=tr Setting=1" },
                type.Elements("SubItem").Select(s => Flags(s.Element("Flags"))));
        }

        [Fact]
        public void OpModesAreAddedOnceAndRemoved()
        {
            ESIData data = new ESIData("", true);

            data.AddOpMode("FreeRun", "Free Run", "#x0000", true);
            // Adding FreeRun a second time is expected to leave a single FreeRun entry.
            data.AddOpMode("FreeRun", "Free Run", "#x0000", true);
            data.AddOpMode("DcSync", "DC for synchronization", "#x0300", true);
            XElement dc = Device(data).Element("Dc");
            Assert.Equal(new[] { "FreeRun", "DcSync" }, dc.Elements("OpMode").Select(o => o.Element("Name").Value));
            // FreeRun, passed #x0000, has no CycleTimeSync0, while DcSync, passed #x0300, gets one
            // with Factor 1.
            Assert.Null(dc.Elements("OpMode").First().Element("CycleTimeSync0"));
            Assert.Equal("1", dc.Elements("OpMode").Last().Element("CycleTimeSync0").Attribute("Factor").Value);

            data.AddOpMode("FreeRun", "Free Run", "#x0000", false);
            // dc still refers to the element read earlier, so this sees the removal in the live
            // tree.
            Assert.Equal("DcSync", dc.Element("OpMode").Element("Name").Value);
            data.AddOpMode("DcSync", "DC for synchronization", "#x0300", false);
            // Removing the last op mode removes the Dc element itself. Removing again with Dc
            // already absent is expected to pass without error.
            Assert.Null(Device(data).Element("Dc"));
            data.AddOpMode("FreeRun", "Free Run", "#x0000", false);
            Assert.Null(Device(data).Element("Dc"));
        }

        [Fact]
        public void SmSizesAreLeftOffWhenUnset()
        {
            ESIData data = new ESIData("", true);

            data.AddSm(0x1000, 0x26, 128, 1, "256", "64", "MBoxOut");
            data.AddSm(0x1080, 0x22, 0, 1, "", "", "MBoxIn");
            XElement[] sms = Device(data).Elements("Sm").ToArray();
            // The address and control byte are written as #x hex, while the sizes stay decimal:
            // 128, then 256 and 64.
            Assert.Equal(new[] { "1", "#x1000", "#x26", "128", "256", "64" }, sms[0].Attributes().Select(a => a.Value));
            // A size of 0 and empty strings leave all size attributes out, so only three
            // attributes remain.
            Assert.Equal(new[] { "Enable", "StartAddress", "ControlByte" }, sms[1].Attributes().Select(a => a.Name.LocalName));

            data.AddSm(0x1000, 0x26, 0, 1, "", "", "MBoxOut");
            // A second AddSm for 0x1000 updates the existing Sm instead of adding a third. sms[0],
            // taken before the call, loses DefaultSize and MaxSize in place.
            Assert.Equal(2, Device(data).Elements("Sm").Count());
            Assert.Null(sms[0].Attribute("DefaultSize"));
            Assert.Null(sms[0].Attribute("MaxSize"));
        }

        [Fact]
        public void FinishFilePutsDeviceChildrenInSchemaOrder()
        {
            ESIData data = new ESIData("", true);
            data.SetEeprom("256", "00", "00");
            data.AddSm(0x1000, 0x26, 64, 1, "", "", "MBoxOut");
            data.addFmmu("Outputs");
            data.SetTypeData(1, 2, "Device");
            data.addInputData("Reg0400", "1");
            data.addDeviceImage("424D");
            data.addFmmu("Inputs");

            data.finishFile();

            // Children are added out of order, with Fmmu after Sm and the image before the second
            // Fmmu. finishFile is expected to sort them into this sequence while keeping both Fmmu
            // elements.
            Assert.Equal(new[] { "Type", "Name", "Info", "Fmmu", "Fmmu", "Sm", "Mailbox", "ESC", "Eeprom", "ImageData16x14" },
                Device(data).Elements().Select(e => e.Name.LocalName));
            // The two Fmmu elements keep their call order, Outputs before Inputs.
            Assert.Equal(new[] { "Outputs", "Inputs" }, Device(data).Elements("Fmmu").Select(e => e.Value));
        }

        [Fact]
        public void InputDataIsReadBackByItsKey()
        {
            ESIData data = new ESIData("", true);
            string[] keys = { "Reg0400", "Reg0420", "RequestTimeout", "ResponseTimeout", "VendorName", "GroupType", "GroupName", "IdentificationReg134" };

            foreach (string key in keys)
            {
                data.addInputData(key, key + " value");
            }
            data.addVendorImage("01");
            data.addGroupImage("02");
            data.addDeviceImage("03");

            // Each key is read back unchanged through GetEsiValue, and the three images are read
            // back under VendorImage, GroupImage and DeviceImage.
            Assert.Equal(keys.Select(k => k + " value"), keys.Select(k => data.GetEsiValue(k)));
            Assert.Equal(new[] { "01", "02", "03" }, new[] { "VendorImage", "GroupImage", "DeviceImage" }.Select(k => data.GetEsiValue(k)));
            data.addDeviceImage("");
            // An empty device image removes ImageData16x14 from the Device.
            Assert.Null(Device(data).Element("ImageData16x14"));
        }

        [Fact]
        public void MailboxDataSetsProtocols()
        {
            ESIData data = new ESIData("", true);

            data.SetMailboxData(new byte[] { 0x2B, 1, 1 });
            XElement mailbox = Device(data).Element("Mailbox");
            // 0x2B has bits 0, 1, 3 and 5 set, and the five CoE attributes expected are bits 1 to
            // 5 in turn: 1, 0, 1, 0, 1.
            Assert.Equal(new[] { "1", "0", "1", "0", "1" }, mailbox.Element("CoE").Attributes().Select(a => a.Value));
            // The second and third bytes, both 1, bring EoE and FoE, with EoE placed before CoE.
            Assert.Equal(new[] { "EoE", "CoE", "FoE" }, mailbox.Elements().Select(e => e.Name.LocalName));

            data.SetMailboxData(new byte[] { 0x01, 0, 0 });
            Assert.Equal(new[] { "0", "0", "0", "0", "0" }, mailbox.Element("CoE").Attributes().Select(a => a.Value));
            // With only bit 0 set, CoE stays with all five attributes 0, and EoE and FoE are
            // removed.
            Assert.Equal(new[] { "CoE" }, mailbox.Elements().Select(e => e.Name.LocalName));

            data.SetMailboxData(new byte[] { 0, 0, 0 });
            // With every byte 0, the Mailbox element is removed entirely.
            Assert.Null(Device(data).Element("Mailbox"));
        }

        [Fact]
        public void CoeInitCommandsKeepTheirIndexThroughATemplate()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file,
                "<EtherCATInfo><Descriptions><Devices><Device><Mailbox><CoE><InitCmd><Transition>PS</Transition>" +
                "<Index>#x8000</Index><SubIndex>1</SubIndex><Data>0a00</Data><Comment>limit</Comment></InitCmd>" +
                "</CoE></Mailbox></Device></Devices></Descriptions></EtherCATInfo>");
            // The template is loaded with false as the second argument, unlike the other tests.
            ESIData data = new ESIData(file, false);

            data.GetCoeInitCmdList();
            // GetCoeInitCmdList is called before SetMailboxData. The test expects the template's
            // InitCmd, including its #x8000 index and all five children, to still be there
            // afterwards.
            data.SetMailboxData(new byte[] { 0x01, 0, 0 });

            XElement cmd = Device(data).Descendants("InitCmd").Single();
            Assert.Equal(new[] { "PS", "#x8000", "1", "0a00", "limit" }, cmd.Elements().Select(e => e.Value));
        }
    }
}
