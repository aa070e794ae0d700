/*
 * Builds a small image from two bank files and one BIX file. The tests then check the DFU suffix
 * it carries and the status that Validate and AppendSuffix return for bad input.
 */
using RalriVel.Downloading;

namespace RalriVel.Tests
{
    public class DfuFileSuffixTests
    {
        private static byte[] BuildImage()
        {
            using TempFolder tmp = new TempFolder();
            List<string> banks = new List<string> { tmp.Bank("fw.b00", 0x11), tmp.Bank("fw.b01", 0x22) };
            List<string> bix = new List<string> { tmp.Write("C2018_Baud.bix", new byte[] { 8 }) };
            return LorvatroDfuFileFormat.CreateDfuFirmwareImage(banks, bix, 0x1234);
        }

        [Fact]
        public void ImageFromBanksAndBixValidatesWithItsIds()
        {
            byte[] image = BuildImage();

            // The image is 31 banks plus the 16-byte suffix.
            Assert.Equal(31 * FirmwareFileUtils.BankSize + 16, image.Length);
            Assert.Equal(DfuFileSuffix.Status.Ok, DfuFileSuffix.Validate(image, out DfuFileSuffix suffix));
            // No vendor ID is passed to the builder, so 0x0F0F is the one it applies itself.
            Assert.Equal(0x0F0F, suffix.idVendor);
            Assert.Equal(0x1234, suffix.idProduct);
            Assert.Equal(0x0110, suffix.bcdDFU);
        }

        [Fact]
        public void ValidateRejectsWhatIsNotAGoodSuffix()
        {
            byte[] image = BuildImage();
            // Changing one data byte leaves the signature intact but breaks the stored CRC32. The
            // flip is then undone so the next checks start from a valid image.
            image[100] ^= 0x01;
            Assert.Equal(DfuFileSuffix.Status.InvalidCrc, DfuFileSuffix.Validate(image));
            image[100] ^= 0x01;

            Assert.Equal(DfuFileSuffix.Status.SuffixAlreadyExists,
                DfuFileSuffix.AppendSuffix(image, out byte[] again, out uint crc, 0x0F0F, 0x1234, 0));
            Assert.Null(again);

            Assert.Equal(DfuFileSuffix.Status.InvalidData, DfuFileSuffix.Validate(null));
            // 15 bytes is one byte short of the 16-byte suffix.
            Assert.Equal(DfuFileSuffix.Status.InvalidData, DfuFileSuffix.Validate(new byte[15]));
            // Sixty-four zero bytes are long enough but lack the signature bytes.
            Assert.Equal(DfuFileSuffix.Status.NoSuffix, DfuFileSuffix.Validate(new byte[64]));

            image[image.Length - 10] = 0x02; // bcdDFU high byte: 0x0210
            Assert.Equal(DfuFileSuffix.Status.InvalidVersion, DfuFileSuffix.Validate(image));
        }
    }
}
