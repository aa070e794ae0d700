using System;
using System.Collections.Generic;

namespace RalriVel.Downloading
{
    /// <summary>
    /// Provides firmware helper utilities specific to the STM DFU file format.
    /// </summary>
    public class LorvatroDfuFileFormat
    {
        /// <summary>
        /// Number of banks the short overload asks for; the output buffer is this many banks of
        /// FirmwareFileUtils.BankSize bytes.
        /// </summary>
        private static readonly int DefaultRequiredBanks = 31;
        private static readonly byte DefaultFill = 0xFF;
        /// <summary>
        /// Bank index, counted from the start of the image, that the BIX values are patched into;
        /// it must be below the required bank count or the patch falls outside the buffer.
        /// </summary>
        private static readonly int BixBankNum = 29;

        // USB Vendor ID 0x0F0F
        private static readonly ushort VendorID = 0x0F0F;

        // DFU File suffix uses 0 wildcard for product IDs
        private static readonly ushort DeviceID = 0x0000;

        /// <summary>
        /// Create a firmware DFU file from the names of a binary files.
        /// An Exception is thrown if something goes wrong.
        /// </summary>
        /// <param name="binFilenames">The names of binary files to use for the firmware banks.</param>
        /// <param name="bixFilenames">The names of BIX files to apply to the firmware.</param>
        /// <param name="productID">The STM USB Product ID to use.</param>
        /// <param name="numRequiredBanks">The number of banks required in the output firmware file.</param>
        /// <param name="fillValue">The value used to fill unused areas of the firmware image.</param>
        /// <returns>Array of bytes containing the firmware image.</returns>
        public static byte[] CreateDfuFirmwareImage(List<string> binFilenames, List<string> bixFilenames,
            ushort productID, int numRequiredBanks, byte fillValue)
        {
            // These checks run only in debug builds; in release a null list fails at the first
            // foreach with a NullReferenceException instead.
            System.Diagnostics.Debug.Assert(binFilenames != null,
                "CreateDfuFirmwareImage binFilenames parameter is null");

            System.Diagnostics.Debug.Assert(bixFilenames != null,
                "CreateDfuFirmwareImage bixFilenames parameter is null");

            System.Diagnostics.Debug.WriteLine(string.Format(@"CreateDfuFirmwareImage:"));
            System.Diagnostics.Debug.WriteLine(string.Format(@"-----------------------"));
     
            System.Diagnostics.Debug.WriteLine(string.Format(@"Bin files:"));
            foreach (string file in binFilenames)
            {
                System.Diagnostics.Debug.WriteLine(string.Format(@"  - {0}", file));
            }

            System.Diagnostics.Debug.WriteLine(string.Format(@"Bix files:"));
            foreach (string file in bixFilenames)
            {
                System.Diagnostics.Debug.WriteLine(string.Format(@"  - {0}", file));
            }

            System.Diagnostics.Debug.WriteLine(string.Format(@"Num required banks: {0}", numRequiredBanks));
            System.Diagnostics.Debug.WriteLine(string.Format(@"Fill value: {0:X2}", fillValue));
     
            // Build the image data the bin files
            byte[] imageDataOut = new byte[numRequiredBanks * FirmwareFileUtils.BankSize];

            // Work out the files to copy for the banks
            // Each entry in the array is a bank. If the filename is null, then that
            // bank will be populated with the specified fill character
            string[] bankFilenames = FirmwareFileUtils.CreateBankFilenameList(binFilenames, null, numRequiredBanks, false);

            // Copy all the bank files into the output data image
            int imageOffset;
            // Every bank up to numRequiredBanks is written, either from its file or with the fill
            // value, so no part of the buffer keeps the zeroes from allocation.
            for (int index = 0; index < numRequiredBanks; index++)
            {
                // Work out the offset to write the data into the image buffer
                imageOffset = index * FirmwareFileUtils.BankSize;

                // If there is a file for this bank, then copy it into the image
                if (bankFilenames[index] != null)
                {
                    // Each bank starts at index times BankSize, so banks never overlap; bank 3
                    // starts at 3 * BankSize.
                    FirmwareFileUtils.CopyBank(imageDataOut, bankFilenames[index], imageOffset, FirmwareFileUtils.BankSize);
                }
                else
                {
                    // Otherwise fill it with the specified fill character
                    FirmwareFileUtils.FillBank(imageDataOut, imageOffset, fillValue, FirmwareFileUtils.BankSize);
                }
            }

            // Apply config options through the BIX files ...just to bank 29.
            FirmwareFileUtils.ApplyBIX(imageDataOut, bixFilenames, FirmwareFileUtils.BankSize, LorvatroDfuFileFormat.BixBankNum, 0, true);

            // Append a DFU file suffix
            uint crc32;
            // The suffix goes on after the BIX patch so that the CRC it carries covers the patched
            // image.
            byte[] dfuDataOut;
            DfuFileSuffix.Status suffixStatus = DfuFileSuffix.AppendSuffix(imageDataOut, out dfuDataOut, out crc32,
                    LorvatroDfuFileFormat.VendorID, productID, LorvatroDfuFileFormat.DeviceID);
            // Any status other than Ok becomes an exception, so this method never returns null.
            if (suffixStatus == DfuFileSuffix.Status.Ok)
            {
                // Return the result
                return dfuDataOut;
            }
            else
            {
                throw new System.ApplicationException(string.Format("Failed to add DFU suffix. Error was: {0}", suffixStatus.ToString()));
            }
        }

        /// <summary>
        /// Create a firmware DFU file from the names of a binary file. Uses default required banks and bin files.
        /// An Exception is thrown if something goes wrong.
        /// </summary>
        /// <param name="binFilenames">The names of binary files to use for the firmware banks.</param>
        /// <param name="bixFilenames">The names of BIX files to apply to the firmware.</param>
        /// <param name="productId">The STM USB Product ID to use.</param>
        /// <returns>Array of bytes containing the firmware image.</returns>
        public static byte[] CreateDfuFirmwareImage(List<string> binFilenames, List<string> bixFilenames,
            ushort productId)
        {
            // Uses 31 banks and 0xFF fill; the bin and BIX lists must still be given by the
            // caller.
            return CreateDfuFirmwareImage(
                binFilenames,
                bixFilenames,
                productId,
                LorvatroDfuFileFormat.DefaultRequiredBanks,
                LorvatroDfuFileFormat.DefaultFill);
        }
    }
}
