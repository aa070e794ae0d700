/*
 * Covers the configuration-value helpers. Font-bank related values are rewritten either as renamed
 * BIX files on disk or as in-memory records plus a written NCF file. An NCF file is also written
 * whose flash and EEPROM records carry looked-up labels. Results are read back through the file
 * system and LINQ to XML.
 */
using System.Xml.Linq;
using RalriVel.LORVATROConfiguration;

namespace RalriVel.Tests
{
    /// <summary>
    /// The NCF file jobs. They share the static label table, so they stay in one class and run
    /// one after the other.
    /// </summary>
    public class ConfigurationFileTests
    {
        /// <summary>
        /// Builds a record with no source file name; its length is taken from the byte count.
        /// </summary>
        private static LORVATROConfigurationValue Value(int address, string name, params byte[] value)
        {
            return new LORVATROConfigurationValue(address, value.Length, value, name, null);
        }

        [Fact]
        public void FontBankBixFilesAreReplacedOnDiskAndInTheList()
        {
            using TempFolder tmp = new TempFolder();
            List<string> bix = new List<string>
            {
                tmp.Write("C2018_Baud.bix", new byte[] { 8 }),
                tmp.Write("C26EC_FontDataAddr-0x00200000.bix", new byte[4]),
                tmp.Write("C271D_NumberOfCodeBanksUsed-3.bix", new byte[] { 3 })
            };

            // File mode: the BIX list is rewritten in place, and the records argument is null.
            FirmwareFileUtils.ModifyConfigurationValuesForFontBanks(bix, null, 10, 2, tmp.Dir, null, true);

            // Each new value is spelled into the file name after the address prefix; 0x00278040 is
            // the font address expected for these arguments.
            string font = tmp.Dir + "C26EC_FontDataAddr-0x00278040.bix";
            string count = tmp.Dir + "C271D_NumberOfCodeBanksUsed-12.bix";
            // Replaced entries keep their list positions, and the unrelated baud file is left as
            // it was.
            Assert.Equal(new[] { tmp.Dir + "C2018_Baud.bix", font, count }, bix);
            // The file body holds the value big-endian, so 0x00278040 is stored as 00 27 80 40.
            Assert.Equal(new byte[] { 0x00, 0x27, 0x80, 0x40 }, File.ReadAllBytes(font));
            Assert.Equal(new byte[] { 12 }, File.ReadAllBytes(count));
            // Only three files remain, so the old font and bank-count files were deleted rather
            // than left beside the new ones.
            Assert.Equal(3, Directory.GetFiles(tmp.Dir).Length);
        }

        [Fact]
        public void FontBankRecordsAreReplacedAndTheNcfFileWritten()
        {
            using TempFolder tmp = new TempFolder();
            List<LORVATROConfigurationValue> flash = new List<LORVATROConfigurationValue>
            {
                Value(0x18, "BAUD", 8),
                Value(0x6EC, "FONT_DATA", 0, 0x20, 0, 0),
                Value(0x71D, "NUMBER_OF_CODE_BANKS_USED", 3)
            };
            string ncf = tmp.Dir + "config.ncf";

            // Record mode with the same bank arguments: an empty BIX list and the path of the NCF
            // file to write.
            FirmwareFileUtils.ModifyConfigurationValuesForFontBanks(new List<string>(), flash, 10, 2, tmp.Dir, ncf, false);

            Assert.Equal(new[] { "BAUD", "FONT_DATA", "NUMBER_OF_CODE_BANKS_USED" }, flash.Select(v => v.defineName));
            // In this mode the font record is expected to hold 0x00250000, not the address the
            // file mode produced.
            Assert.Equal(new byte[] { 0x00, 0x25, 0x00, 0x00 }, flash[1].value);
            // The bank-count record keeps its address and gets the value 12, as in file mode.
            Assert.Equal(0x71D, flash[2].address);
            Assert.Equal(new byte[] { 12 }, flash[2].value);
            XElement[] records = XDocument.Load(ncf).Root.Elements("flash_config").ToArray();
            // Addresses are written as uppercase hex, padded to at least three digits.
            Assert.Equal(new[] { "0x018", "0x6EC", "0x71D" }, records.Select(r => (string)r.Element("addr")));
            Assert.Equal("0x00 0x25 0x00 0x00", (string)records[1].Element("value"));
            Assert.Equal("0x0C", (string)records[2].Element("value"));
        }

        [Fact]
        public void ConfigFileHoldsFlashAndEepromSectionsWithLabels()
        {
            using TempFolder tmp = new TempFolder();
            // Fills the shared static label table that the record comments come from.
            LORVATROConfigurationValue.initCommentLookupDictionary();
            List<LORVATROConfigurationValue> flash = new List<LORVATROConfigurationValue>
            {
                new LORVATROConfigurationValue(24, 1, new byte[] { 8 }, "BAUD_RATE", "C2018_BaudRate9600.bix"),
                new LORVATROConfigurationValue(25, 1, new byte[] { 42 }, "HANDSHAKE", null),
                new LORVATROConfigurationValue(0x5F8, 3, new byte[] { 0x61, 0x62, 0x63 }, "STRING_REPLACER_PARAMS_EXTENDED", null),
                Value(0x5FB, "FLASH_STRING_REPLACER_PARAMS_EXTENDED", 0x61, 0x3C, 0x26)
            };
            List<LORVATROConfigurationValue> eeprom = new List<LORVATROConfigurationValue> { Value(0x1234, "EE_ID", 1, 2) };
            string ncf = tmp.Dir + "config.ncf";

            Assert.True(LORVATROConfigurationValue.CreateConfigFile(ncf, flash, eeprom));

            XElement root = XDocument.Load(ncf).Root;
            Assert.Equal("LORVATRO_Configuration", root.Name.LocalName);
            Assert.Equal("1.1", (string)root.Element("NCF_version"));
            XElement[] records = root.Elements("flash_config").ToArray();
            Assert.Equal(new[] { "BAUD_RATE", "0x018", "1", "0x08" },
                new[] { "define", "addr", "length", "value" }.Select(n => (string)records[0].Element(n)));
            // A record with a source file gets two comments: the looked-up label, then the file
            // name with its C-and-address prefix and its .bix extension removed.
            Assert.Equal(new[] { "9600", "BaudRate9600" }, records[0].Nodes().OfType<XComment>().Select(c => c.Value));
            // A record without a file name gets this fixed text instead.
            Assert.Equal("unknown comment value", records[1].Nodes().OfType<XComment>().Single().Value);
            // String-replacer records, with or without the FLASH_ prefix, are written as text
            // rather than as hex bytes.
            Assert.Equal("abc", (string)records[2].Element("value"));
            // The XML special characters < and & come back unchanged through the round trip.
            Assert.Equal("a<&", (string)records[3].Element("value"));
            XElement ee = root.Element("eeprom_config");
            Assert.Equal("0x1234", (string)ee.Element("addr"));
            // Multi-byte values are written as space-separated hex bytes.
            Assert.Equal("0x01 0x02", (string)ee.Element("value"));

            // A record that fails to write still leaves the file closed.
            flash.Add(new LORVATROConfigurationValue(26, 1, new byte[] { 1 }, "SHORT", "C2.bix"));
            // A two-character base name makes the write throw ArgumentOutOfRangeException after
            // the file has been opened.
            Assert.Throws<ArgumentOutOfRangeException>(() => LORVATROConfigurationValue.CreateConfigFile(ncf, flash, null));
            // Opening with FileShare.None fails while any other handle to the file is open, so
            // this open succeeding is the check.
            File.Open(ncf, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }
    }
}
