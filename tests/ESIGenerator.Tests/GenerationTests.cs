/*
 * Runs whole generations and raw mailbox exchanges against the two slaves on the ecm0 line.
 * Generate follows the same order each time: an optional template load, then interface, slave
 * address and output file, then CollectESIData and CloseDevice, and finally it parses the written
 * XML. The generation tests check the vendor, object dictionary, data types, PDOs, sync managers,
 * mailbox and EEPROM sections, and which parts a template keeps. The mailbox tests open their own
 * EtherCATcom with fixed mailbox addresses and close it in finally, so a failed assertion does not
 * leave the interface open.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace ESIGenerator.Tests
{
    // These run against the two stand-in slaves in a line on ecm0 that ./test.sh starts; each
    // generation takes minutes, so they share one collection and never run at once.
    [Collection("Slave")]
    public class GenerationTests
    {
        /// <summary>
        /// The list is fetched again on each use; if ecm0 is not listed, IndexOf gives -1 and that
        /// becomes the device index.
        /// </summary>
        private static int Interface => ESIMaker.GetNetworkNames().IndexOf("ecm0");

        // Runs a generation the way Program does, and returns the written file and the progress.
        private static (XElement root, int progress) Generate(string template, ushort slave = 0)
        {
            string output = Path.GetTempFileName();
            int progress = 0;
            ESIMaker maker = new ESIMaker();
            if (template != null)
            {
                maker.loadEsiFile(template, false);
            }
            maker.DeviceIndex = Interface;
            maker.Slave = slave;
            maker.FileName = output;
            // Keeps the highest value reported, so the check for 100 holds even if a later report
            // is lower.
            maker.OnProgressUpdate += (value, status) => progress = Math.Max(progress, value);
            maker.CollectESIData(false);
            maker.CloseDevice();
            return (XElement.Load(output), progress);
        }

        private static XElement DataType(XElement device, string name) =>
            device.Descendants("DataTypes").Single().Elements("DataType").Single(d => d.Element("Name").Value == name);

        [Fact]
        public void GeneratesTheSlavesEsiFile()
        {
            var (root, progress) = Generate(null);
            XElement device = root.Descendants("Device").Single();

            Assert.Equal(100, progress);
            Assert.Equal("#xABC", root.Element("Vendor").Element("Id").Value);
            Assert.Equal("Stand-in Slave", device.Element("Type").Value);
            Assert.Equal("#x00012345", device.Element("Type").Attribute("ProductCode").Value);
            Assert.Equal("#x00020001", device.Element("Type").Attribute("RevisionNo").Value);
            Assert.Equal("Stand-in Slave", device.Element("Name").Value);

            // Nine standard objects, then 0x2000 through 0x2011 from Range(0x2000, 18), then three
            // more: 30 indexes in file order, the same count the template and second-slave tests
            // check.
            string[] expected = new[] { "1000", "1008", "1018", "1600", "1601", "1A00", "1C00", "1C12", "1C13" }
                .Concat(Enumerable.Range(0x2000, 18).Select(i => i.ToString("X")))
                .Concat(new[] { "6000", "7000", "8000" }).Select(i => "#x" + i).ToArray();
            Assert.Equal(expected, device.Descendants("Object").Select(o => o.Element("Index").Value));
            Assert.Equal("STRING(14)", device.Descendants("Object").ElementAt(1).Element("Type").Value);

            XElement identity = DataType(device, "DT1018");
            Assert.Equal("144", identity.Element("BitSize").Value);
            // Subindex 0 sits at bit 0 and entry 1 at bit 16, then each entry takes 32 bits: 48,
            // 80, 112, and 112 + 32 = 144 is the BitSize.
            Assert.Equal(new[] { "0", "1", "2", "3", "4" }, identity.Elements("SubItem").Select(s => s.Element("SubIdx").Value));
            Assert.Equal(new[] { "0", "16", "48", "80", "112" }, identity.Elements("SubItem").Select(s => s.Element("BitOffs").Value));
            // The 0x1C00 array holds 4 USINT elements, 4 × 8 = 32 bits, and the last SubItem of
            // DT1C00 refers to it with no SubIdx.
            XElement array = DataType(device, "DT1C00ARR");
            Assert.Equal("USINT", array.Element("BaseType").Value);
            Assert.Equal("32", array.Element("BitSize").Value);
            Assert.Equal("4", array.Element("ArrayInfo").Element("Elements").Value);
            XElement elements = DataType(device, "DT1C00").Elements("SubItem").Last();
            Assert.Null(elements.Element("SubIdx"));
            Assert.Equal("DT1C00ARR", elements.Element("Type").Value);

            // Two RxPdos, each excluding the other; only the first is assigned to sync manager 2
            // and fixed.
            XElement[] rxPdos = device.Elements("RxPdo").ToArray();
            Assert.Equal(2, rxPdos.Length);
            Assert.Equal("2", rxPdos[0].Attribute("Sm").Value);
            Assert.Equal("1", rxPdos[0].Attribute("Fixed").Value);
            Assert.Equal("#x1601", rxPdos[0].Element("Exclude").Value);
            Assert.Null(rxPdos[1].Attribute("Sm"));
            Assert.Equal("0", rxPdos[1].Attribute("Fixed").Value);
            Assert.Equal("#x1600", rxPdos[1].Element("Exclude").Value);
            XElement txPdo = device.Elements("TxPdo").Single();
            Assert.Equal("3", txPdo.Attribute("Sm").Value);
            // Each TxPdo entry is flattened to its child values in order: index, subindex, bit
            // length, name, type.
            Assert.Equal(new[] { "#x6000 1 8 Input 1 USINT", "#x6000 2 32 Input 2 UDINT" },
                txPdo.Elements("Entry").Select(e => string.Join(" ", e.Elements().Select(x => x.Value))));

            // Only the mailbox sync managers carry DefaultSize; for Outputs and Inputs the string
            // cast of the missing attribute is null, which leaves the trailing space. The mailbox
            // addresses and sizes match those set in Mailbox().
            Assert.Equal(new[] { "MBoxOut #x1000 64", "MBoxIn #x1080 64", "Outputs #x1100 ", "Inputs #x1180 " },
                device.Elements("Sm").Select(s => s.Value + " " + s.Attribute("StartAddress").Value + " " + (string)s.Attribute("DefaultSize")));
            Assert.Equal(new[] { "Outputs", "Inputs", "MBoxState" }, device.Elements("Fmmu").Select(f => f.Value));
            XElement mailbox = device.Element("Mailbox");
            Assert.Equal("1", mailbox.Element("CoE").Attribute("SdoInfo").Value);
            Assert.Equal("0", mailbox.Element("CoE").Attribute("CompleteAccess").Value);
            Assert.NotNull(mailbox.Element("FoE"));
            Assert.Null(mailbox.Element("EoE"));
            XElement eeprom = device.Element("Eeprom");
            Assert.Equal("1024", eeprom.Element("ByteSize").Value);
            // ConfigData and BootStrap are compared as the exact hex text written into the file.
            Assert.Equal("050C000E00000000000000000000", eeprom.Element("ConfigData").Value);
            Assert.Equal("0010800080108000", eeprom.Element("BootStrap").Value);
        }

        [Fact]
        public void TemplateSettingsCarryIntoTheNewFile()
        {
            string template = Path.GetTempFileName();
            // The template's vendor Id #x1 and device Type Old differ from the slave's, so the
            // asserts below show which side wins for each section.
            File.WriteAllText(template,
                "<EtherCATInfo><Vendor><Id>#x1</Id><Name>Template Vendor</Name></Vendor><Descriptions>" +
                "<Groups><Group><Type>TemplateGroup</Type><Name>Template Group</Name></Group></Groups>" +
                "<Devices><Device><Type>Old</Type><Sm MaxSize=\"128\">MBoxOut</Sm>" +
                "<Mailbox><CoE><InitCmd><Transition>PS</Transition><Index>#x8000</Index><SubIndex>1</SubIndex>" +
                "<Data>0a00</Data></InitCmd></CoE></Mailbox>" +
                "<Dc><OpMode><Name>FreeRun</Name><Desc>Free Run</Desc><AssignActivate>#x0000</AssignActivate></OpMode></Dc>" +
                "<ESC><Reg0400>1234</Reg0400></ESC><ImageData16x14>424D</ImageData16x14></Device></Devices>" +
                "</Descriptions></EtherCATInfo>");

            XElement root = Generate(template).root;
            XElement device = root.Descendants("Device").Single();

            // The vendor name comes from the template but the Id comes from the slave. Groups, ESC
            // registers, Sm MaxSize, Dc op modes, image data and the CoE InitCmd carry over, while
            // the device Type and the 30 objects come from the slave.
            Assert.Equal("Template Vendor", root.Element("Vendor").Element("Name").Value);
            Assert.Equal("#xABC", root.Element("Vendor").Element("Id").Value);
            XElement group = root.Descendants("Group").Single();
            Assert.Equal("TemplateGroup", group.Element("Type").Value);
            Assert.Equal("Template Group", group.Element("Name").Value);
            Assert.Equal("1234", device.Element("ESC").Element("Reg0400").Value);
            Assert.Equal("128", device.Elements("Sm").Single(s => s.Value == "MBoxOut").Attribute("MaxSize").Value);
            Assert.Equal("FreeRun", device.Element("Dc").Element("OpMode").Element("Name").Value);
            Assert.Equal("424D", device.Element("ImageData16x14").Value);
            Assert.Equal("#x8000", device.Descendants("InitCmd").Single().Element("Index").Value);
            Assert.Equal("Stand-in Slave", device.Element("Type").Value);
            Assert.Equal(30, device.Descendants("Object").Count());
        }

        [Fact]
        public void GeneratesFromTheSecondSlaveOnTheLine()
        {
            // Position addressing reaches the second slave with 0xFFFF.
            XElement device = Generate(null, 0xFFFF).root.Descendants("Device").Single();
            Assert.Equal(30, device.Descendants("Object").Count());
        }

        private static EtherCATcom Mailbox()
        {
            EtherCATcom com = new EtherCATcom(Interface);
            // The In and Out addresses here are the slave's MBoxOut (0x1000) and MBoxIn (0x1080)
            // start addresses seen in the generated file, both 64 bytes.
            com.MBxAddrIn = 0x1000;
            com.MBxSizeIn = 64;
            com.MBxAddrOut = 0x1080;
            com.MBxSizeOut = 64;
            return com;
        }

        /// <summary>
        /// Wraps an SDO upload of 0x1018 at the given subindex in the CoE and mailbox headers, in
        /// the same way the frame layout test builds them.
        /// </summary>
        private static MBHeaderFrame Upload(ushort subIndex) =>
            new MBHeaderFrame(0, 0x3, 1, new CoEHeaderFrame(0x2, new SDOUploadFrame(0, 0x1018, subIndex)));

        [Fact]
        public async Task MailboxWriteRetriesWhileFullAndGivesUpWithoutASlave()
        {
            EtherCATcom com = Mailbox();
            try
            {
                // The stand-in refuses a write while the request before it is still in the mailbox.
                com.SendMailbox(0, Upload(1));
                com.SendMailbox(0, Upload(2));
                // The first reply, to subindex 1, is discarded; the second, to subindex 2, holds
                // 0x12345 at data offset 12, the same value the generated file gives as
                // ProductCode.
                com.ReceiveMailbox(0, MbxType.COE);
                Assert.Equal(0x12345u, BitConverter.ToUInt32(com.ReceiveMailbox(0, MbxType.COE).Data, 12));

                // There is no third slave on the line.
                Task write = Task.Run(() => com.SendMailbox(0xFFFE, Upload(1)));
                // The 30-second delay bounds the wait: if the write never gives up, Delay wins
                // WhenAny and Assert.Same fails instead of hanging the run.
                Assert.Same(write, await Task.WhenAny(write, Task.Delay(TimeSpan.FromSeconds(30))));
                // The faulted task's Exception is an AggregateException, so the thrown message is
                // on InnerException.
                Assert.Equal("Timeout when writing mailbox", write.Exception.InnerException.Message);
            }
            finally
            {
                com.CloseDevice();
            }
        }

        [Fact]
        public void MailboxErrorReplyThrowsWithItsDetail()
        {
            EtherCATcom com = Mailbox();
            try
            {
                // Sends a request typed FOE that carries a CoE header; the reply read back is a
                // mailbox error, which ReceiveMailbox turns into EtherCATmbxException.
                com.SendMailbox(0, new MBHeaderFrame(0, (ushort)MbxType.FOE, 1, new CoEHeaderFrame(0, new SDOFrame(1, 1))));
                var e = Assert.Throws<EtherCATmbxException>(() => com.ReceiveMailbox(0, MbxType.COE));
                Assert.Equal(MbxErrorDetailEnum.UNSUPPORTEDPROTOCOL, e.mbxErrorDetail);
                Assert.Equal("Mailbox response error: The Mailbox protocol is not supported.", e.Message);
            }
            finally
            {
                com.CloseDevice();
            }
        }

        [Fact]
        public void TemplateThatIsNotAnEsiFileIsRefused()
        {
            string template = Path.GetTempFileName();
            File.WriteAllText(template, "<Foo/>");
            // Assert.Throws matches the exact type, so this passes only when loadEsiFile throws a
            // plain Exception, not a subclass.
            var e = Assert.Throws<Exception>(() => new ESIMaker().loadEsiFile(template, false));
            Assert.Equal("Not a valid ESI file, first tag not called 'EtherCATInfo'", e.Message);
        }
    }
}
