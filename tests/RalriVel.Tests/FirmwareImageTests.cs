/*
 * Builds each kind of image the library makes, from bank and BIX files written to a temporary
 * folder, and checks byte by byte where every piece lands. The images covered are DFU images, dual
 * images with a 128-byte header and CRC32, the patch and all-BIX images, and the custom command
 * bank. The Header and All helpers do the shared checks. The last tests cover name translation and
 * the errors raised on bad input.
 */
using System.Buffers.Binary;
using RalriVel.Checksum;
using RalriVel.Downloading;
using RalriVel.LORVATROConfiguration;
using static RalriVel.FirmwareFileUtils;

namespace RalriVel.Tests
{
    public class FirmwareImageTests
    {
        /// <summary>
        /// Header length: four ID bytes, a big-endian CRC32, then zeros up to this size.
        /// </summary>
        private const int R = 128;
        /// <summary>
        /// Bank size, read once from the library.
        /// </summary>
        private static readonly int B = BankSize;

        /// <summary>
        /// True when every byte in the range equals value. An empty range gives true, and a range
        /// running past the end checks only the bytes that exist.
        /// </summary>
        private static bool All(byte[] data, int offset, int length, byte value)
        {
            return data.Skip(offset).Take(length).All(b => b == value);
        }

        /// <summary>Checks the image header at offset and returns the CRC it holds.</summary>
        private static uint Header(byte[] image, int offset, byte type, byte board, byte product)
        {
            // The first byte is zero, followed by the image type, board and product.
            Assert.Equal(new byte[] { 0, type, board, product }, image.Skip(offset).Take(4).ToArray());
            Assert.True(All(image, offset + 8, R - 8, 0));
            return BinaryPrimitives.ReadUInt32BigEndian(image.AsSpan(offset + 4));
        }

        [Fact]
        public void DfuFirmwareImagePlacesBanksBixAndSuffix()
        {
            using TempFolder tmp = new TempFolder();
            List<string> banks = new List<string> { tmp.Bank("fw.b00", 0x10), tmp.Bank("fw.b02", 0x12) };
            List<string> bix = new List<string> { tmp.Write("C2018_Baud.bix", new byte[] { 8, 9 }) };

            // 32 banks with fill byte 0x5A; because b01 is missing, bank 1 is filled with that
            // byte.
            byte[] image = LorvatroDfuFileFormat.CreateDfuFirmwareImage(banks, bix, 0x22, 32, 0x5A);
            Assert.Equal(32 * B + 16, image.Length);
            Assert.True(All(image, 0, B, 0x10));
            Assert.True(All(image, B, B, 0x5A));
            Assert.True(All(image, 2 * B, B, 0x12));
            // BIX values sit from bank 29 in two-byte slots with a zero high byte. Address 0x18
            // (24) is at offset 48, so bytes 46 to 53 are slots 23 to 26; the empty slots hold the
            // fill byte.
            Assert.Equal(new byte[] { 0, 0x5A, 0, 8, 0, 9, 0, 0x5A }, image.Skip(29 * B + 46).Take(8).ToArray());
            Assert.Equal(DfuFileSuffix.Status.Ok, DfuFileSuffix.Validate(image, out DfuFileSuffix suffix));
            Assert.Equal(0x22, suffix.idProduct);

            byte[] plain = LorvatroDfuFileFormat.CreateDfuFirmwareImage(banks, bix, 0x22);
            // With the defaults the image has 31 banks, and missing banks hold 0xFF.
            Assert.Equal(31 * B + 16, plain.Length);
            Assert.True(All(plain, B, B, 0xFF));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DustyImageShiftsBanksUnderItsHeader(bool isDFU)
        {
            using TempFolder tmp = new TempFolder();
            // Five banks, each filled with 0x10 plus its bank number.
            List<string> banks = Enumerable.Range(0, 5).Select(i => tmp.Bank("dusty.b0" + i, (byte)(0x10 + i))).ToList();

            byte[] image = LorvatroDualFirmwareFileFormat.CreateDustyFirmwareImage(banks, out uint headerCrc,
                out uint dfuCrc, 0x33, 4, 5, isDFU);

            // Bank 0 stays in place. The header goes at B, and banks 1 to 4 follow it shifted by
            // R.
            Assert.True(All(image, 0, B, 0x10));
            Assert.True(All(image, B + R, B, 0x11));
            Assert.True(All(image, 2 * B + R, B, 0x12));
            // Only B - R bytes of the last bank are checked here, since from 5 * B on the test
            // expects 0xFF.
            Assert.True(All(image, 4 * B + R, B - R, 0x14));
            Assert.True(All(image, 5 * B, 26 * B, 0xFF));
            // Type 1, with board 4 and product 5 from the arguments above.
            Assert.Equal(headerCrc, Header(image, B, 1, 4, 5));
            uint crc = CRC32.CalcX366(0, image, B, 0);
            // The header CRC chains bank 0 with everything after the header. B + R + (30 * B - R)
            // = 31 * B, which is the end of the image before any suffix.
            Assert.Equal(CRC32.CalcX366(crc, image, 30 * B - R, B + R), headerCrc);

            if (isDFU)
            {
                // In DFU mode the 16-byte suffix is appended, and dfuCrc matches the CRC stored in
                // it.
                Assert.Equal(31 * B + 16, image.Length);
                Assert.Equal(DfuFileSuffix.Status.Ok, DfuFileSuffix.Validate(image, out DfuFileSuffix suffix));
                Assert.Equal(suffix.dwCRC, dfuCrc);
            }
            else
            {
                Assert.Equal(31 * B, image.Length);
                // Without DFU there is no suffix, and dfuCrc stays 0.
                Assert.Equal(0u, dfuCrc);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AppImagePlacesCodeFontsAndBix(bool withBixFiles)
        {
            using TempFolder tmp = new TempFolder();
            // Code files for banks 5, 6 and 29, plus one font file.
            List<string> code = new List<string> { tmp.Bank("app.b05", 0x15), tmp.Bank("app.b06", 0x16), tmp.Bank("app.b29", 0x29) };
            List<string> fonts = new List<string> { tmp.Bank("font.f00", 0xF0) };
            List<string> bix = withBixFiles ? new List<string> { tmp.Write("C2018_Baud.bix", new byte[] { 8 }) } : null;
            List<LORVATROConfigurationValue> config = new List<LORVATROConfigurationValue>
            {
                new LORVATROConfigurationValue(0x18, 1, new byte[] { 8 }, "BAUD", null)
            };

            byte[] image = LorvatroDualFirmwareFileFormat.CreateAppFirmwareImage(code, fonts, bix, config,
                out uint headerCrc, out uint dfuCrc, 0x33, 4, 5, false);

            // 26 banks, with the header at the start.
            Assert.Equal(26 * B, image.Length);
            Assert.Equal(headerCrc, Header(image, 0, 2, 4, 5));
            // The header CRC covers everything after the header to the end: 26 * B - R bytes
            // starting at R.
            Assert.Equal(CRC32.CalcX366(0, image, 26 * B - R, R), headerCrc);
            // Code starts right after the header, with b05 first.
            Assert.True(All(image, R, B, 0x15));
            Assert.True(All(image, B + R, B, 0x16));
            // Two code files before the unused banks, so the font lands in bank 0 + 2 + 5 = 7.
            Assert.True(All(image, 2 * B + R, B, 0xF0));
            // The bank after the font stays 0xFF.
            Assert.True(All(image, 3 * B + R, B, 0xFF));
            // The baud value 8 lands in its slot at 24 * B + 0x30, whether it comes from the BIX
            // file or from the configuration record.
            Assert.Equal(new byte[] { 0, 8, 0, 0x29 }, image.Skip(24 * B + 0x30).Take(4).ToArray());
        }

        [Fact]
        public void PatchBixImageHoldsUnpackedValuesAfterItsHeader()
        {
            using TempFolder tmp = new TempFolder();
            List<string> bix = new List<string> { tmp.Write("C2FFF_Last.bix", new byte[] { 7 }), tmp.Write("C2018_Baud.bix", new byte[] { 8 }) };

            byte[] image = LorvatroDualFirmwareFileFormat.CreatePatchBixImage(bix, out uint crc);

            // The image is the header plus 4096 two-byte slots: 128 + 8192.
            Assert.Equal(R + 8192, image.Length);
            // Type 3, with the class's own board and product constants.
            Assert.Equal(crc, Header(image, 0, 3, BoardTypePaycheck, ProductTypePaycheck));
            Assert.Equal(CRC32.CalcX366(0, image, 0x2000, R), crc);
            // Slots 23 to 25: unset slots read 0x00 0xFF, and address 0x18 holds 8 even though it
            // is second in the BIX list.
            Assert.Equal(new byte[] { 0, 0xFF, 0, 8, 0, 0xFF }, image.Skip(R + 0x2E).Take(6).ToArray());
            // Address 0xFFF is the last slot, at 0xFFF * 2 = 0x1FFE.
            Assert.Equal(new byte[] { 0, 7 }, image.Skip(R + 0x1FFE).ToArray());
        }

        [Fact]
        public void AllBixImageIsPackedFromFilesOrValues()
        {
            using TempFolder tmp = new TempFolder();
            List<string> bix = new List<string> { tmp.Write("C2018_Baud.bix", new byte[] { 8, 9 }) };
            List<LORVATROConfigurationValue> config = new List<LORVATROConfigurationValue>
            {
                new LORVATROConfigurationValue(0x18, 2, new byte[] { 8, 9 }, "BAUD", null)
            };

            // The file overload and the record overload must produce the same bytes.
            foreach (byte[] image in new[] { CreateAllBixImage(bix, false), CreateAllBixImage(config, false) })
            {
                Assert.Equal(4096, image.Length);
                // Unpacked form has one byte per address, so 0x18 and 0x19 are at indexes 24 and
                // 25, with 0xFF on either side.
                Assert.Equal(new byte[] { 0xFF, 8, 9, 0xFF }, image.Skip(23).Take(4).ToArray());
            }
            foreach (byte[] image in new[] { CreateAllBixImage(bix, true), CreateAllBixImage(config, true) })
            {
                // Packed form drops the first 22 addresses: 4096 - 22 = 4074, and address 24 moves
                // to index 2.
                Assert.Equal(4074, image.Length);
                Assert.Equal(new byte[] { 0xFF, 0xFF, 8, 9, 0xFF }, image.Take(5).ToArray());
            }
        }

        [Fact]
        public void CustomCommandBankIsWrittenBigEndianAndFilledToItsEnd()
        {
            byte[] data = Enumerable.Repeat((byte)0xEE, 100).ToArray();
            List<LORVATROConfigurationValue> commands = new List<LORVATROConfigurationValue>
            {
                new LORVATROConfigurationValue(3, 2, new byte[] { 0xA1, 0xA2 }, "CMD1", null),
                new LORVATROConfigurationValue(0x0102, 1, new byte[] { 0xB1 }, "CMD2", null)
            };

            // The bank starts at offset 16, uses fill byte 0x00 and is 64 bytes long.
            CreateCustomCommandBank(data, 16, commands, 0x00, 64);

            // Two leading words come first: 0x0001, then 0x000F (15, the number of bytes used).
            // Each command follows as a big-endian address, a big-endian length and its bytes: 3,
            // 2, A1 A2, then 0x0102, 1, B1.
            Assert.Equal(new byte[] { 0, 1, 0, 15, 0, 3, 0, 2, 0xA1, 0xA2, 1, 2, 0, 1, 0xB1 }, data.Skip(16).Take(15).ToArray());
            // The rest of the bank, up to 64 bytes, gets the fill byte.
            Assert.True(All(data, 16 + 15, 64 - 15, 0x00));
            // The bytes just before and just after the bank keep 0xEE.
            Assert.Equal(0xEE, data[15]);
            Assert.Equal(0xEE, data[80]);
        }

        [Fact]
        public void ModelAndVersionNamesTranslate()
        {
            Assert.Equal("EZ TEAR", ModelToString(Model.EzTear));
            // An unknown model gives an empty string rather than an exception.
            Assert.Equal("", ModelToString((Model)42));
            // The flash image format spells names without spaces, unlike the EZ TEAR form above.
            Assert.Equal("HighSpeedVL", ModelToStringFlashImageFormat(Model.HighSpeedVL));
            Assert.Equal(Model.SpillProof, GetModelFromName("SPILL PROOF"));
            // A name that covers two boards gives the combined flags.
            Assert.Equal(TagetBoardRevision.OriginalDSP | TagetBoardRevision.UniversalDSP,
                GetTargetBoardFromName("Original or universal DSP"));
            // An unknown board name gives no flags, whereas unknown model and version names throw
            // further down.
            Assert.Equal((TagetBoardRevision)0, GetTargetBoardFromName("PCBA 2"));
            Assert.Equal("Three", FirmwareVersionToString(FirmwareVersion.Three));
            Assert.Equal(FirmwareVersion.Two, GetFirmwareVersion("Two"));
        }

        [Fact]
        public void BadFilesAndValuesAreRejected()
        {
            using TempFolder tmp = new TempFolder();
            List<string> none = new List<string>();
            // A 100-byte file is too short to be a bank.
            string shortBank = tmp.Write("fw.b00", new byte[100]);
            Assert.StartsWith("Failed to load", Assert.Throws<ApplicationException>(() =>
                LorvatroDfuFileFormat.CreateDfuFirmwareImage(new List<string> { shortBank }, none, 1)).Message);

            // A two-byte value at 0xFFF would run past the last address.
            List<string> tooFar = new List<string> { tmp.Write("C2FFF_Far.bix", new byte[] { 1, 2 }) };
            Assert.StartsWith("Failed to apply", Assert.Throws<ApplicationException>(() =>
                LorvatroDualFirmwareFileFormat.CreatePatchBixImage(tooFar, out uint crc)).Message);

            // A name not starting with C adds nothing, so the image stays all 0xFF.
            List<string> misnamed = new List<string> { tmp.Write("X2018_Baud.bix", new byte[] { 8 }) };
            Assert.True(All(CreateAllBixImage(misnamed, false), 0, 4096, 0xFF));

            byte[] data = new byte[64];
            List<LORVATROConfigurationValue> longCommand = new List<LORVATROConfigurationValue>
            {
                new LORVATROConfigurationValue(1, 16383, new byte[16383], "CMD", null)
            };
            Assert.Contains("Command too large", Assert.Throws<ApplicationException>(() =>
                CreateCustomCommandBank(data, 0, longCommand, 0, 64)).Message);
            List<LORVATROConfigurationValue> fullBank = new List<LORVATROConfigurationValue>
            {
                new LORVATROConfigurationValue(1, 56, new byte[56], "CMD", null)
            };
            Assert.Contains("Bank too large", Assert.Throws<ApplicationException>(() =>
                CreateCustomCommandBank(data, 0, fullBank, 0, 64)).Message);

            Assert.Throws<ArgumentException>(() => GetModelFromName("Paycheck 4"));
            Assert.Throws<ArgumentException>(() => GetFirmwareVersion("Four"));
        }
    }
}
