using System;
using System.Collections.Generic;
using RalriVel.LORVATROConfiguration;

namespace RalriVel.Downloading
{
    /// <summary>
    /// This class provides support for building firmware images for
    /// dual-processor STM devices, such as the Dusty printer.
    /// </summary>
    public class LorvatroDualFirmwareFileFormat
    {

        // USB Vendor ID 0x0F0F
        static readonly ushort VendorID = 0x0F0F;

        // DFU File suffix uses 0 wildcard for product IDs
        static readonly ushort DeviceID = 0x0000;

        /// <summary>
        /// The Dusty image takes exactly this many bin files; the last of them lands in the bank
        /// that also holds the image header.
        /// </summary>
        static readonly int NumDustyBins = 5;
        static readonly byte DefaultFill = 0xff;
        /// <summary>
        /// Bank index, counted from the start of the app buffer (which begins at firmware bank 5),
        /// that BIX values are patched into; 24 + 5 is firmware bank 29.
        /// </summary>
        static readonly int BixBankNumForApp = 24;

        /// <summary>
        /// Create a firmware image (for either DFU or non-DFU firmware updates) for a Dusty boot agent.
        /// An Exception is thrown if something goes wrong.
        /// </summary>
        /// <param name="binFilenames">The names of the binary files (5) to be used for the firmware banks.</param>
        /// <param name="headerCrc32">The CRC32 value of the image including the header, but not including any 
        /// DFU file suffixes.</param>
        /// <param name="dfuCrc32">The CRC32 value of the image with BOTH the header and DFU file 
        /// suffixes included (assuming the dfu flag is set; otherwise the value is invalid).</param>
        /// <param name="usbProductId">The STM USB Product ID to use.</param>
        /// <param name="headerBoard">The board type to insert in the image header.</param>
        /// <param name="headerProduct">The product type to insert in the image header.</param>
        /// <param name="isDFU">Whether to create a DFU (true) or upload (false) firmware image.</param>
        /// <returns>Array of bytes containing the firmware image.</returns>
        public static byte[] CreateDustyFirmwareImage(List<string> binFilenames, out uint headerCrc32,
            out uint dfuCrc32, ushort usbProductId, byte headerBoard, byte headerProduct, bool isDFU)
        {
            // Set first because an out parameter must be assigned on every path, including the
            // non-DFU path and the path where the header fails.
            dfuCrc32 = 0;

            FirmwareFileUtils.ImageHeader imageHeader = default(FirmwareFileUtils.ImageHeader);
            imageHeader.Version = 0;
            imageHeader.Type = (byte)FirmwareFileUtils.ImageType.Dusty;
            imageHeader.Board = headerBoard;
            imageHeader.Product = headerProduct;

            System.Diagnostics.Debug.Assert(binFilenames != null,
                "CreateDustyFirmwareImage binFilenames parameter is null");

            // Debug-only check; in release a list of the wrong length is not rejected here.
            System.Diagnostics.Debug.Assert(binFilenames.Count == LorvatroDualFirmwareFileFormat.NumDustyBins,
                String.Format("CreateDustyFirmwareImage binFilenames must contain {0} filenames",
                LorvatroDualFirmwareFileFormat.NumDustyBins));

            System.Diagnostics.Debug.WriteLine(string.Format(@"CreateDustyFirmwareImage:"));
            System.Diagnostics.Debug.WriteLine(string.Format(@"-------------------------"));

            System.Diagnostics.Debug.WriteLine(string.Format(@"Bin files:"));
            foreach (string file in binFilenames)
                System.Diagnostics.Debug.WriteLine(string.Format(@"  - {0}", file));

            // Allocate a buffer for the entire file image
            // Must insert image header in second bank
            byte[] imageDataOut = 
                new byte[31 * FirmwareFileUtils.BankSize];

            // Work out the files to copy for the banks
            // Each entry in the array is a bank. If the filename is null, then that
            // bank will be populated with the default fill character (0xFF)
            string[] bankFilenames = FirmwareFileUtils.CreateBankFilenameList(
                binFilenames, null, 31, false);

            // Copy all the bank files into the output data image
            int imageOffset = 0;
            // The offset and size are set again in every branch, so no value carries over from one
            // bank to the next.
            int bankSize = 0;
            // Banks 1 to 4 are written starting ImageHeaderReservedBytes into the bank. Banks 1 to
            // 3 copy a full BankSize from there, so each overruns into the start of the next bank,
            // and the next bank's write then covers that spill. Bank 4 is shortened by the same
            // amount so that the image still ends at the bank boundary.
            for (int index = 0; index < 31; index++)
            {
                // Last firmware bank is shortened by the image header region
                if (index == (LorvatroDualFirmwareFileFormat.NumDustyBins - 1))
                {
                    // Reserve region for image header
                    imageOffset = index * FirmwareFileUtils.BankSize +
                        FirmwareFileUtils.ImageHeaderReservedBytes;
                    // With a bank of B bytes and R reserved bytes, bank 4 is written from 4B + R
                    // for B − R bytes, ending exactly at 5B.
                    bankSize = FirmwareFileUtils.BankSize - FirmwareFileUtils.ImageHeaderReservedBytes;
                }
                else if (index == 0 || index >= LorvatroDualFirmwareFileFormat.NumDustyBins)
                {
                    // Work out the offset to write the data into the image buffer
                    imageOffset = index * FirmwareFileUtils.BankSize;
                    // Bank 0 and banks from 5 on have no shift and take the full bank.
                    bankSize = FirmwareFileUtils.BankSize;
                }
                else
                {
                    // Reserve region for image header
                    imageOffset = index * FirmwareFileUtils.BankSize +
                        FirmwareFileUtils.ImageHeaderReservedBytes;
                    bankSize = FirmwareFileUtils.BankSize;
                }

                // If there is a file for this bank, then copy it into the image
                if (bankFilenames[index] != null)
                    FirmwareFileUtils.CopyBank(imageDataOut, bankFilenames[index],
                        imageOffset, bankSize);
                else // otherwise fill it with the specified fill character
                    FirmwareFileUtils.FillBank(imageDataOut, imageOffset,
                        LorvatroDualFirmwareFileFormat.DefaultFill, bankSize);
            }

            // The header goes in last, after all bank data, because its CRC covers the finished
            // image; on failure the image becomes null and is not given a suffix.
            if (!FirmwareFileUtils.FillHeader(imageDataOut, ref imageHeader))
                imageDataOut = null;

            // Read even when the header failed, so on that path the caller gets whatever value
            // FillHeader left there.
            headerCrc32 = imageHeader.Crc32;

            // With isDFU false, or when the header failed, the image is returned as is and
            // dfuCrc32 stays 0.
            if (isDFU && imageDataOut != null)
            {
                // Append a DFU file suffix
                byte[] dfuDataOut = null;
                DfuFileSuffix.Status suffixStatus = DfuFileSuffix.AppendSuffix(
                    imageDataOut, out dfuDataOut, out dfuCrc32,
                    LorvatroDualFirmwareFileFormat.VendorID, usbProductId,
                    LorvatroDualFirmwareFileFormat.DeviceID);

                // Return the result
                if (suffixStatus == DfuFileSuffix.Status.Ok)
                    return dfuDataOut;

                // Only a failed suffix throws; a failed header returns null instead.
                throw new ApplicationException(string.Format(
                    @"Failed to add DFU suffix. Error was: {0}",
                    suffixStatus.ToString()));
            }

            return imageDataOut;
        }

        /// <summary>
        /// Create a firmware image (for either DFU or non-DFU firmware updates) for a Paycheck application.
        /// An Exception is thrown if something goes wrong.
        /// </summary>
        /// <param name="binFilenames">The names of the binary files to be used for the firmware banks.</param>
        /// <param name="fontFilenames">The names of the font files to be used for the firmware banks.</param>
        /// <param name="bixFilenames">The names of BIX files (extra files may or may not be present) to apply 
        /// to the firmware.</param>
        /// <param name="bixLORVATROConfig">The LORVATRO config to apply.  This is exclusive with bixFilenames.  Only 
        /// one approach is allowed.</param>
        /// <param name="headerCrc32">The CRC32 value of the image including the header, but not including any 
        /// DFU file suffixes.</param>
        /// <param name="dfuCrc32">The CRC32 value of the image with BOTH the header and DFU file 
        /// suffixes included (assuming the dfu flag is set; otherwise the value is invalid).</param>
        /// <param name="usbProductId">The STM USB Product ID to use.</param>
        /// <param name="headerBoard">The board type to insert in the image header.</param>
        /// <param name="headerProduct">The product type to insert in the image header.</param>
        /// <param name="isDFU">Whether to create a DFU (true) or upload (false) firmware image.</param>
        /// <returns>Array of bytes containing the firmware image.</returns>
        public static byte[] CreateAppFirmwareImage(List<string> binFilenames, List<string> fontFilenames,
            List<string> bixFilenames, List<LORVATROConfigurationValue> bixLORVATROConfig, out uint headerCrc32, out uint dfuCrc32,
            ushort usbProductId, byte headerBoard, byte headerProduct, bool isDFU)
        {
            // Assigned first so that every return path has a value for this out parameter.
            dfuCrc32 = 0;

            FirmwareFileUtils.ImageHeader imageHeader = default(FirmwareFileUtils.ImageHeader);
            imageHeader.Version = 0;
            imageHeader.Type = (byte)FirmwareFileUtils.ImageType.App;
            imageHeader.Board = headerBoard;
            imageHeader.Product = headerProduct;

            System.Diagnostics.Debug.Assert(binFilenames != null,
                "CreateAppFirmwareImage binFilenames parameter is null");

            System.Diagnostics.Debug.WriteLine(string.Format(@"CreateAppFirmwareImage:"));
            System.Diagnostics.Debug.WriteLine(string.Format(@"-----------------------"));

            System.Diagnostics.Debug.WriteLine(string.Format(@"Bin files:"));
            foreach (string file in binFilenames)
                System.Diagnostics.Debug.WriteLine(string.Format(@"  - {0}", file));

            // Allocate a buffer for banks 5 to 30, skipping the first 5 banks
            byte[] imageDataOut = 
                new byte[26 * FirmwareFileUtils.BankSize];

            // Work out the files to copy for the banks
            // Each entry in the array is a bank. If the filename is null, then that
            // bank will be populated with the default fill character (0xFF)
            string[] bankFilenames = FirmwareFileUtils.CreateBankFilenameList(binFilenames,
                fontFilenames, 31, true);

            // Start in firmware bank 5.
            // Copy all the bank files into the output data image
            int imageOffset = 0;
            // Buffer offsets subtract 5 because the buffer starts at firmware bank 5; bank 28 maps
            // to buffer bank 23.
            int bankSize = 0;
            for (int index = 5; index < 31; index++)
            {
                // Bank 28 is shortened by the image header region
                if (index == 28)
                {
                    // Reserve region for image header
                    imageOffset = (index - 5) * FirmwareFileUtils.BankSize +
                        FirmwareFileUtils.ImageHeaderReservedBytes;
                    // Bank 28 is written from 23B + R for B − R bytes, ending at 24B, the start of
                    // buffer bank 24, which is the BIX bank.
                    bankSize = FirmwareFileUtils.BankSize - FirmwareFileUtils.ImageHeaderReservedBytes;
                }
                else if (index >= 29)
                {
                    // Work out the offset to write the data into the image buffer
                    imageOffset = (index - 5) * FirmwareFileUtils.BankSize;
                    // Banks 29 and 30 have no shift and take the full bank.
                    bankSize = FirmwareFileUtils.BankSize;
                }
                else
                {
                    // Reserve region for image header
                    imageOffset = (index - 5) * FirmwareFileUtils.BankSize + FirmwareFileUtils.ImageHeaderReservedBytes;
                    // Banks 5 to 27 are shifted by the reserved bytes but still copy a full bank,
                    // running into the next bank, whose own write then covers the spill.
                    bankSize = FirmwareFileUtils.BankSize;
                }

                // If there is a file for this bank, then copy it into the image
                if (bankFilenames[index] != null)
                    FirmwareFileUtils.CopyBank(imageDataOut, bankFilenames[index],
                        imageOffset, bankSize);
                else // otherwise fill it with the specified fill character
                    FirmwareFileUtils.FillBank(imageDataOut, imageOffset,
                        LorvatroDualFirmwareFileFormat.DefaultFill, bankSize);
            }

            // Apply config options through the BIX files
            if (bixFilenames != null)
            {
                // The BIX files take priority; the config list is used only when bixFilenames is
                // null.
                FirmwareFileUtils.ApplyBIX(imageDataOut, bixFilenames, FirmwareFileUtils.BankSize, 
                    LorvatroDualFirmwareFileFormat.BixBankNumForApp, 0, true);
            }
            else
            {
                FirmwareFileUtils.ApplyBIX(imageDataOut, bixLORVATROConfig, FirmwareFileUtils.BankSize,
                    LorvatroDualFirmwareFileFormat.BixBankNumForApp, 0, true);
            }

            // Filled after the BIX patch so that the header CRC includes the patched
            // configuration.
            if (!FirmwareFileUtils.FillHeader(imageDataOut, ref imageHeader))
                imageDataOut = null;

            headerCrc32 = imageHeader.Crc32;

            if (isDFU && imageDataOut != null)
            {
                // Append a DFU file suffix
                byte[] dfuDataOut = null;
                DfuFileSuffix.Status suffixStatus = DfuFileSuffix.AppendSuffix(
                    imageDataOut, out dfuDataOut, out dfuCrc32,
                    LorvatroDualFirmwareFileFormat.VendorID, usbProductId,
                    LorvatroDualFirmwareFileFormat.DeviceID);

                // Return the result
                if (suffixStatus == DfuFileSuffix.Status.Ok)
                    return dfuDataOut;

                throw new ApplicationException(string.Format(
                    @"Failed to add DFU suffix. Error was: {0}",
                    suffixStatus.ToString()));
            }

            return imageDataOut;
        }

        /// <summary>
        /// Create a firmware image (for either a DFU or a non-DFU firmware update) for patching BIX values.
        /// An Exception is thrown if something goes wrong.
        /// NOTE: Does not add DFU file suffix!  Used only with upload files, not DFU files.
        /// </summary>
        /// <param name="bixFilenames">The names of the BIX files to be patched. Cannot be null.</param>
        /// <param name="crc32">The CRC32 value of the image including the header.</param>
        /// <returns>Array of bytes containing the firmware image.</returns>
        public static byte[] CreatePatchBixImage(List<string> bixFilenames, out uint crc32)
        {
            // Board and product are fixed to Paycheck no matter the input.
            FirmwareFileUtils.ImageHeader imageHeader = default(FirmwareFileUtils.ImageHeader);

            imageHeader.Version = 0;
            imageHeader.Type = (byte)FirmwareFileUtils.ImageType.PatchBix;
            imageHeader.Board = FirmwareFileUtils.BoardTypePaycheck;
            imageHeader.Product = FirmwareFileUtils.ProductTypePaycheck;

            // Debug-only; with a null list in release, whatever ApplyBIX does with null decides
            // the outcome.
            System.Diagnostics.Debug.Assert(bixFilenames != null,
                "CreatePatchBixImage bixFilenames parameter is null");

            // Allocate a buffer for the entire file image
            byte[] imageDataOut = new byte[8192 + FirmwareFileUtils.ImageHeaderReservedBytes];

            // Initialize bix area with 0xff
            FirmwareFileUtils.FillBank(imageDataOut, 0, LorvatroDualFirmwareFileFormat.DefaultFill, imageDataOut.Length);

            // Apply config options through the BIX files
            FirmwareFileUtils.ApplyBIX(imageDataOut, bixFilenames, imageDataOut.Length,
                0, FirmwareFileUtils.ImageHeaderReservedBytes, true);

            // The header is written over the reserved bytes at the start of the buffer, where the
            // BIX data was kept out by its offset; a failure returns null with no exception.
            if (!FirmwareFileUtils.FillHeader(imageDataOut, ref imageHeader))
                imageDataOut = null;

            // Read even when the header fails, so the caller should check the returned array for
            // null first.
            crc32 = imageHeader.Crc32;

            // No DFU suffix is ever added here, whatever the target.
            return imageDataOut;
        }
    }
}
