/*
 * Builds synthetic NFF files of random bytes with a header written field by field. The tests check
 * header parsing for versions one to three, BIX reads for each firmware type, and the CRC16, CRC32
 * and SHA-1 helpers over the loader, bootloader and firmware ranges. They also cover the standard
 * bank count for the value 20 and the errors raised on bad input. Expected checksums are computed
 * directly over the range each helper should cover.
 */
using System.Text;
using RalriVel.Checksum;
using static RalriVel.FirmwareFileUtils;

namespace RalriVel.Tests
{
    public class NffFileUtilsTests
    {
        /// <summary>
        /// Header length; the bank data starts here.
        /// </summary>
        private const int Offset = 128;
        /// <summary>
        /// The loader range runs from 0x40 to 0x70, inside the 128-byte header area.
        /// </summary>
        private const int LoaderOffset = 0x40, LoaderSize = 0x30;
        /// <summary>
        /// Bootloader and application sizes for GDS and IGT, where the application follows the
        /// bootloader.
        /// </summary>
        private const int BootSize = 0x4000, AppSize = 0x9000;

        /// <summary>
        /// An NFF file of random bytes: the header GetNffHeader reads, then the given number of
        /// banks from offset 128.
        /// </summary>
        private static byte[] Nff(FirmwareVersion version, FirmwareType type, byte numBanks, int banks = 32)
        {
            // Random data with the header written over its first bytes. The header fields take 95
            // bytes, which fits within the 128 before the banks.
            byte[] data = new byte[Offset + banks * BankSize];
            // Seeded from the bank count and type so each image can be rebuilt identically.
            new Random(banks + (int)type).NextBytes(data);
            // BinaryWriter writes little-endian, and the header values are expected back unchanged
            // from GetNffHeader.
            using (BinaryWriter w = new BinaryWriter(new MemoryStream(data)))
            {
                w.Write((byte)version);
                // Header size, which is also the bank offset.
                w.Write((ushort)Offset);
                w.Write((uint)LoaderOffset);
                w.Write((uint)LoaderSize);
                w.Write((ushort)0x1234);
                // Firmware data offset and length.
                w.Write((uint)Offset);
                w.Write((uint)(banks * BankSize));
                w.Write(0xCAFEF00Du);
                w.Write((ushort)0xBEEF);
                // Bank count used by the standard CRC16 and CRC32 helpers.
                w.Write(numBanks);
                // Model name in a 30-byte field; it is expected back without the newline.
                w.Write(Encoding.ASCII.GetBytes("PAYCHECK 4\n"));
                w.Write(new byte[30 - 11]);
                // Firmware type; version one reads Standard whatever this byte holds.
                w.Write((byte)type);
                // Bootloader and application sizes, then the application CRC32, CRC16 and 20-byte
                // SHA-1. These are read from version two on.
                w.Write((uint)BootSize);
                w.Write((uint)AppSize);
                w.Write(0x11223344u);
                w.Write((ushort)0x5566);
                w.Write(Enumerable.Range(1, 20).Select(i => (byte)i).ToArray());
                // Target board revision, read only for version three.
                w.Write((ushort)TagetBoardRevision.UniversalDSP);
            }
            return data;
        }

        private static int BixStart(FirmwareType type)
        {
            // For Standard, BIX data starts 0xE000 bytes into the bank after bank 30; for GDS and
            // IGT it starts at bank 29.
            return type == FirmwareType.Standard ? Offset + 31 * BankSize + 0xE000 : Offset + 29 * BankSize;
        }

        private static void SetBix(byte[] nff, FirmwareType type, int address, byte value)
        {
            // Each BIX address takes two bytes, and the value is the second one.
            nff[BixStart(type) + address * 2] = 0;
            nff[BixStart(type) + address * 2 + 1] = value;
        }

        private static byte[] Sha1(byte[] data, int length, int offset)
        {
            return System.Security.Cryptography.SHA1.HashData(data.AsSpan(offset, length));
        }

        [Fact]
        public void GetNffHeaderReadsTheFieldsOfEachVersion()
        {
            // One bank is enough for the header tests.
            FullFirmwareFileHeader one = NffFileUtils.GetNffHeader(Nff(FirmwareVersion.One, FirmwareType.GDS, 3, 1));
            Assert.Equal(FirmwareVersion.One, one.Version);
            Assert.Equal((uint)LoaderSize, one.LoaderSize);
            Assert.Equal(0x1234, one.LoaderDataLrc16);
            Assert.Equal(0xCAFEF00Du, one.FirmwareDataCrc32);
            Assert.Equal(3, one.NumBanksForCrc16);
            Assert.Equal("PAYCHECK 4", one.ModelNameString);
            Assert.Equal(FirmwareType.Standard, one.FirmwwareType);
            // The version one ToString leaves out the fields that version lacks.
            Assert.DoesNotContain("FirmwareType", one.ToString());

            FullFirmwareFileHeader two = NffFileUtils.GetNffHeader(Nff(FirmwareVersion.Two, FirmwareType.GDS, 3, 1));
            Assert.Equal(FirmwareType.GDS, two.FirmwwareType);
            Assert.Equal((uint)BootSize, two.BootLoaderSize);
            Assert.Equal(0x11223344u, two.ApplicationCRC32);
            Assert.Equal(0x5566, two.ApplicationCRC16);
            Assert.Equal(20, two.ApplicationSHA1[19]);
            Assert.Equal((TagetBoardRevision)0, two.TargetBoardRevision);
            Assert.Contains("FirmwareType:      GDS", two.ToString());
            Assert.Contains("ApplicationSHA1:   01 02 03", two.ToString());
            Assert.DoesNotContain("TargetBoardRev", two.ToString());

            FullFirmwareFileHeader three = NffFileUtils.GetNffHeader(Nff(FirmwareVersion.Three, FirmwareType.IGT, 3, 1));
            Assert.Equal(FirmwareType.IGT, three.FirmwwareType);
            Assert.Equal(TagetBoardRevision.UniversalDSP, three.TargetBoardRevision);
            Assert.Contains("TargetBoardRev:    UniversalDSP", three.ToString());
        }

        [Theory]
        [InlineData(FirmwareType.Standard)]
        [InlineData(FirmwareType.GDS)]
        [InlineData(FirmwareType.IGT)]
        public void ReadBixReadsTheValueByteOfEachSlot(FirmwareType type)
        {
            // The full 32 banks keep the standard BIX area inside the data.
            byte[] nff = Nff(FirmwareVersion.Two, type, 3);
            SetBix(nff, type, 24, 8);
            SetBix(nff, type, 25, 3);
            // A slot near the top of the address range.
            SetBix(nff, type, 4094, 0x5A);

            // ReadBix returns only the value bytes, one per address.
            Assert.Equal(new byte[] { 8, 3 }, NffFileUtils.ReadBix(nff, 24, 2));
            Assert.Equal(new byte[] { 0x5A }, NffFileUtils.ReadBix(nff, 4094, 1));
        }

        [Fact]
        public void LoaderChecksumsCoverTheLoader()
        {
            byte[] nff = Nff(FirmwareVersion.Two, FirmwareType.Standard, 3, 1);

            // The seed is passed straight through to the checksum.
            Assert.Equal(CRC16.Calc(7, nff, LoaderSize, LoaderOffset), NffFileUtils.GetLoaderCrc16(nff, 7));
            Assert.Equal(CRC32.CalcX366(7, nff, LoaderSize, LoaderOffset), NffFileUtils.GetLoaderCrc32(nff, 7));
            Assert.Equal(Sha1(nff, LoaderSize, LoaderOffset), NffFileUtils.GetLoaderSha1(nff).ToByteArray());
        }

        [Fact]
        public void StandardFirmwareChecksumsCoverWholeBanks()
        {
            byte[] nff = Nff(FirmwareVersion.Two, FirmwareType.Standard, 3, 4);
            // numBanks 3 gives whole banks 0 to 2.
            int length = 3 * BankSize;

            Assert.Equal(CRC16.Calc(0, nff, length, Offset), NffFileUtils.GetFirmwareCrc16(nff, 0));
            Assert.Equal(CRC32.CalcX366(0, nff, length, Offset), NffFileUtils.GetFirmwareCrc32(nff, 0));
            Assert.Equal(Sha1(nff, length, Offset), NffFileUtils.GetFirmwareSha1(nff).ToByteArray());
        }

        [Theory]
        [InlineData(FirmwareType.GDS)]
        [InlineData(FirmwareType.IGT)]
        public void FirmwareChecksumsCoverTheApplicationAfterTheBootloader(FirmwareType type)
        {
            byte[] nff = Nff(FirmwareVersion.Two, type, 3, 1);

            // GDS and IGT firmware checksums skip the bootloader, covering AppSize bytes from
            // Offset + BootSize.
            Assert.Equal(CRC16.Calc(1, nff, AppSize, Offset + BootSize), NffFileUtils.GetFirmwareCrc16(nff, 1));
            Assert.Equal(CRC32.CalcX366(1, nff, AppSize, Offset + BootSize), NffFileUtils.GetFirmwareCrc32(nff, 1));
            Assert.Equal(Sha1(nff, AppSize, Offset + BootSize), NffFileUtils.GetFirmwareSha1(nff).ToByteArray());
        }

        [Theory]
        [InlineData(FirmwareType.GDS)]
        [InlineData(FirmwareType.IGT)]
        public void BootloaderChecksumsCoverTheBootloader(FirmwareType type)
        {
            byte[] nff = Nff(FirmwareVersion.Three, type, 3, 1);

            Assert.Equal(CRC16.Calc(2, nff, BootSize, Offset), NffFileUtils.GetBootloaderCrc16(nff, 2));
            Assert.Equal(CRC32.CalcX366(2, nff, BootSize, Offset), NffFileUtils.GetBootloaderCrc32(nff, 2));
            Assert.Equal(Sha1(nff, BootSize, Offset), NffFileUtils.GetBootloaderSha1(nff).ToByteArray());
        }

        [Theory]
        [InlineData(5, 0, 5)]      // the count stands at BIX 1821
        [InlineData(5, 1, 25)]     // BIX 1443 set to 1 fixes 25 banks
        [InlineData(0xFF, 0, 7)]   // the banks before the first marker bank
        public void StandardBankCountFor20ComesFromTheBix(byte bix1821, byte bix1443, int banks)
        {
            // numBanks 20 makes the standard count come from the BIX values instead of the header.
            byte[] nff = Nff(FirmwareVersion.Two, FirmwareType.Standard, 20);
            SetBix(nff, FirmwareType.Standard, 1821, bix1821);
            SetBix(nff, FirmwareType.Standard, 1443, bix1443);
            // Bank 7 ends with the complement of its own CRC16, so its CRC16 is 0xF0B8.
            int end = Offset + 8 * BankSize;
            ushort crc = (ushort)~CRC16.Calc(0, nff, BankSize - 2, end - BankSize);
            nff[end - 2] = (byte)crc;
            nff[end - 1] = (byte)(crc >> 8);

            // In the 0xFF case, bank 7 is the first with the 0xF0B8 residue, so the CRC covers 7 *
            // BankSize bytes from Offset.
            Assert.Equal(CRC32.CalcX366(0, nff, banks * BankSize, Offset), NffFileUtils.GetFirmwareCrc32(nff, 0));
        }

        [Fact]
        public void Sha1GivesTheStandardDigests()
        {
            // An empty input, a one-block input, and 60 bytes, which with padding and length need
            // two 64-byte blocks.
            foreach (string text in new[] { "", "abc", new string('q', 60) })
            {
                byte[] data = Encoding.ASCII.GetBytes(text);
                Assert.Equal(System.Security.Cryptography.SHA1.HashData(data), SHA1.Calc(data).ToByteArray());
            }
            // ToString gives uppercase hex bytes separated by spaces.
            Assert.Equal("A9 99 3E 36 47 06 81 6A BA 3E 25 71 78 50 C2 6C 9C D0 D8 9D",
                SHA1.Calc(Encoding.ASCII.GetBytes("abc")).ToString());
        }

        [Fact]
        public void LrcAddsTheBytesAndWraps()
        {
            // 0xFFFF + 2 wraps to 1 in 16 bits.
            Assert.Equal(1, LRC.Calc(0xFFFF, new byte[] { 2 }));
            // Length 2 from offset 1 sums 2 + 3 = 5.
            Assert.Equal(5, LRC.Calc(0, new byte[] { 1, 2, 3, 4 }, 2, 1));
        }

        [Fact]
        public void BadInputIsRejected()
        {
            Assert.Throws<ArgumentNullException>(() => NffFileUtils.GetNffHeader(null));
            Assert.Throws<ArgumentNullException>(() => NffFileUtils.ReadBix(null, 1, 1));
            Assert.Throws<ArgumentNullException>(() => NffFileUtils.GetFirmwareSha1(null));

            byte[] nff = Nff(FirmwareVersion.Two, FirmwareType.Standard, 3, 1);
            // Version 9 is unsupported.
            nff[0] = 9;
            Assert.Contains("not supported", Assert.Throws<ApplicationException>(() => NffFileUtils.GetNffHeader(nff)).Message);
            nff[0] = 2;
            Assert.StartsWith("Failed to read NFF header",
                Assert.Throws<ApplicationException>(() => NffFileUtils.GetNffHeader(nff.Take(60).ToArray())).Message);

            // BixMaxAddress itself is out of range, and so is a length of zero.
            Assert.Throws<ArgumentException>(() => NffFileUtils.ReadBix(nff, (uint)BixMaxAddress, 1));
            Assert.Throws<ArgumentException>(() => NffFileUtils.ReadBix(nff, 1, 0));

            // Standard firmware has no bootloader range.
            Assert.Contains("does not contain a bootloader",
                Assert.Throws<ApplicationException>(() => NffFileUtils.GetBootloaderCrc32(nff, 0)).Message);
        }
    }
}
