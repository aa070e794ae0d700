using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using RalriVel.Checksum;
using RalriVel.IO;

namespace RalriVel
{
    public class FirmwareFileUtils
    {
        #region Types

        public enum FirmwareVersion: byte
        {
            One = 0x01,
            Two,
            Three
        }

        [Flags]
        public enum TagetBoardRevision: short
        {
            OriginalDSP    = 0x0001,
            UniversalDSP    = 0x0002,
        }

#pragma warning disable 169
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FullFirmwareFileHeader
        {
            #region Constructors

            public FullFirmwareFileHeader(FirmwareVersion version)
            {
                Version             = version;
                HeaderSize          = 0;
                LoaderOffset        = 0;
                LoaderSize          = 0;
                LoaderDataLrc16     = 0;
                FirmwareOffset      = 0;
                FirmwareSize        = 0;
                FirmwareDataCrc32   = 0;
                FirmwareRealCrc16   = 0;
                NumBanksForCrc16    = 0;
                ModelName           = new byte[30];
                FirmwwareType       = FirmwareType.Standard;
                BootLoaderSize      = 0;
                ApplicationSize     = 0;
                ApplicationCRC32    = 0;
                ApplicationCRC16    = 0;
                ApplicationSHA1     = new byte[20];
                TargetBoardRevision = 0;
            }

            #endregion

            #region Fields

            public readonly FirmwareVersion Version;
            public UInt16 HeaderSize;
            public UInt32 LoaderOffset;
            public UInt32 LoaderSize;
            public UInt16 LoaderDataLrc16;
            public UInt32 FirmwareOffset;
            public UInt32 FirmwareSize;
            public UInt32 FirmwareDataCrc32;
            public UInt16 FirmwareRealCrc16;
            public byte NumBanksForCrc16;
            public byte[] ModelName;
            public FirmwareType FirmwwareType;
            public UInt32 BootLoaderSize;
            public UInt32 ApplicationSize;
            public UInt32 ApplicationCRC32;
            public UInt16 ApplicationCRC16;
            public byte[] ApplicationSHA1;
            public TagetBoardRevision TargetBoardRevision;

            #endregion

            #region Properties

            public string ModelNameString
            {
                get
                {
                    string sb = "";
                    foreach (byte b in ModelName)
                    {
                        if (b != '\n')
                        {
                            sb += (char)b;
                        }
                    }
                    return sb;
                }
            }

            #endregion

            public override string ToString()
            {
                StringBuilder ret = new StringBuilder();

                ret.AppendLine("Version:           " + Version);
                ret.AppendLine("HeaderSize:        " + HeaderSize);
                ret.AppendLine("LoaderOffset:      " + String.Format("{0:X8}h", LoaderOffset));
                ret.AppendLine("LoaderSize:        " + LoaderSize);
                ret.AppendLine("LoaderDataLrc16:   " + String.Format("{0:X4}h", LoaderDataLrc16));
                ret.AppendLine("FirmwareOffset:    " + FirmwareOffset);
                ret.AppendLine("FirmwareSize:      " + String.Format("{0:X8}h", FirmwareSize));
                ret.AppendLine("FirmwareDataCrc32: " + String.Format("{0:X8}h", FirmwareDataCrc32));
                ret.AppendLine("FirmwareRealCrc16: " + String.Format("{0:X4}h", FirmwareRealCrc16));
                ret.AppendLine("NumBanksForCrc16:  " + String.Format("{0:X4}h", NumBanksForCrc16));
                ret.AppendLine("ModelName:         " + ModelNameString);

                // Version 2 fields
                if (Version >= FirmwareVersion.Two)
                {
                    ret.AppendLine("FirmwareType:      " + FirmwwareType);
                    ret.AppendLine("BootLoaderSize:    " + BootLoaderSize);
                    ret.AppendLine("ApplicationSize:   " + ApplicationSize);
                    ret.AppendLine("ApplicationCRC32:  " + String.Format("{0:X8}h", ApplicationCRC32));
                    ret.AppendLine("ApplicationCRC16:  " + String.Format("{0:X4}h", ApplicationCRC16));
                    string str = "";
                    foreach (byte b in ApplicationSHA1)
                    {
                        str += String.Format("{0:X2} ", b);
                    }
                    ret.AppendLine("ApplicationSHA1:   " + str);

                    // Version 3 fields
                    if (Version >= FirmwareVersion.Three)
                    {
                        ret.AppendLine("TargetBoardRev:    " + TargetBoardRevision);
                    }
                }

                return ret.ToString();
            }
        }
#pragma warning restore 169

        public enum ImageType {
            Dusty = 1, // unexec normal firmware that does not interfeer with brick
            App   = 2, // unexec rom safe area firmware region only, can be used with brick
            PatchBix = 3, // BIX patch to run from FD, added to a type 1 or type 2 to modify config values
            Debug = 0xFE, // dont break a running printer, this is an exec firmware image that loads and directly starts executing in ram!!!
        }

        public enum FirmwareType : byte
        {
            // Not essentially one of these values.
            // Newer firmware files have a describeing value in it
            Standard    = 0,
            IGT         = 1,
            GDS         = 2,
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ImageHeader
        {
            public byte Version;    // ---------
            public byte Type;		// 2/28 additions for checksum checking
            public byte Board;	    //	|
            public byte Product;	//	|
            public uint Crc32;	    //	|-(doesn't include these fields)
        }

        #region Flash Images

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CustomCommand
        {
            public ushort TargetParser;
            public ushort CommandLength;
            public byte[] Data;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CustomCommandBank
        {
            public ushort Version;
            public ushort Size;
            public CustomCommand[] Records;
        }


        #endregion

        public enum Model : int
        {
            Paycheck3       = 0,    // official model name: PAYCHECK 3
            Paycheck4       = 1,    // official model name: PAYCHECK 4
            PaycheckHsc     = 2,    // official model name: PAYCHECK HSC
            PaycheckSlim    = 3,    // official model name: PAYCHECK SLIM
            HighSpeedKiosk  = 4,    // official model name: HIGH SPEED KIOSK
            HighSpeedVL     = 5,    // official model name: HIGH SPEED VL
            SpillProof      = 6,    // official model name: SPILL PROOF
            SpillProofCuts  = 7,    // official model name: SPILL PROOF CUTS
            EzLoad          = 8,    // official model name: EZ LOAD
            EzTear          = 9     // official model name: EZ TEAR
        }

        #endregion

        #region Member Variables

        // NB: These mirror the enum above.
        // NB: These are the official model names, and these HAVE to be all uppercase.
        // WARNING: If you add models, you must also update the translator in functions below this.
        static private string[] ModelNames =
        {
            "PAYCHECK 3"            /* 0x00 */,
            "PAYCHECK 4"            /* 0x01 */,
            "PAYCHECK HSC"          /* 0x02 */,
            "PAYCHECK SLIM"         /* 0x03 */,
            "HIGH SPEED KIOSK"      /* 0x04 */,
            "HIGH SPEED VL"         /* 0x05 */,
            "SPILL PROOF"           /* 0x06 */,
            "SPILL PROOF CUTS"      /* 0x07 */,
            "EZ LOAD"               /* 0x08 */,
            "EZ TEAR"               /* 0x09 */
        };

        //NOTE: Also used for 3rd and 4th model name in new flash layout
        static private string[] ModelNamesFlashImage =
        {
            "Paycheck3"      /* 0x00 */,
            "Paycheck4"      /* 0x01 */,
            "PaycheckHsc"    /* 0x02 */,
            "PaycheckSlim"   /* 0x03 */,
            "HighSpeedKiosk" /* 0x04 */,
            "HighSpeedVL"    /* 0x05 */,
            "SpillProof"     /* 0x06 */,
            "SpillProofCuts" /* 0x07 */,
            "EzLoad"         /* 0x08 */,
            "EzTear"         /* 0x09 */
        };

        static public readonly byte    BoardTypePaycheck      = 0;     // official name: PAYCHECK PCBA VERSION 2
        static public readonly byte    ProductTypePaycheck    = 0;

        static public readonly int      BankSize                        = 64*1024;
        static public readonly int      ImageHeaderReservedBytes        = 128;
        static public readonly int      FileHeaderReservedBytes         = 128;
        static public readonly int      DfuSuffixSize                   = 16;

        static public readonly int      BixBankForStandardFirmare       = 31;
        static public readonly int      BixBankForGdsFirmare            = 29;
        static public readonly int      BixBankForIgtFirmare            = 29;
        static public readonly int      BixOffsetInBankForStandardFirmware  = 0xE000;
        static public readonly int      BixOffsetInBankForGdsFirmware       = 0x0000;
        static public readonly int      BixOffsetInBankForIgtFirmware       = 0x0000;
        static public readonly int      BixMaxAddress                   = 4095;     // BIX file address max
        static private   readonly int   BixMaxSize                      = 2*4096;   // 2 bytes per address

        #endregion

        #region Methods

        #region Flash Image fuinctions

        public static byte[] CreateAllBixImage(List<string> bixFilenames, bool startAt2016)
        {
            // 4096 bytes, the packed size of the BIX area: one byte per address 0 to 4095.
            byte[] image = new byte[BixMaxSize / 2];
            // The image starts as 0xFF, so bytes no BIX record covers keep that value.
            FillBank(image, 0, 0xFF, image.Length);
            // Packed mode with bank 0 and offset 0, so each record lands at its own address inside
            // this buffer.
            ApplyBIX(image, bixFilenames, BixMaxSize / 2, 0, 0, false);
            if (startAt2016)
            {
                // Dropping the first 22 bytes makes index 0 of the result hold address 22; the
                // returned array is 4074 bytes long.
                byte[] adjustedImage = new byte[image.Length - 22];
                Array.Copy(image, 22, adjustedImage, 0, adjustedImage.Length);
                return adjustedImage;
            }
            return image;
        }

        public static byte[] CreateAllBixImage(List<LORVATROConfiguration.LORVATROConfigurationValue> bixLORVATROConfig, bool startAt2016)
        {
            byte[] image = new byte[BixMaxSize / 2];
            FillBank(image, 0, 0xFF, image.Length);
            ApplyBIX(image, bixLORVATROConfig, BixMaxSize / 2, 0, 0, false);
            if (startAt2016)
            {
                byte[] adjustedImage = new byte[image.Length - 22];
                Array.Copy(image, 22, adjustedImage, 0, adjustedImage.Length);
                return adjustedImage;
            }
            return image;
        }

        public static String[] CreateBankFilenameList(List<string> binFilenames, List<string> fontFilenames, int numBanks, bool IGTGdsApp)
        {
            // Create a string for each bank
            string[] bankFilenames = new string[numBanks];
            foreach (string filename in binFilenames)
            {
                // Parse the signature to get the bank number
                string extensionString = Path.GetExtension(filename);
                int bankNum = 0;
                // Characters 2 and 3 of the extension are read as a decimal bank number, so ".b05"
                // gives bank 5. Extensions shorter than four characters throw, and a bank of
                // numBanks or more is out of range.
                if (int.TryParse(extensionString.Substring(2, 2), out bankNum))
                    bankFilenames[bankNum] = filename;
            }

            // Every code file counts toward the font start except those in banks 22 to 30. This
            // loop throws if numBanks is 30 or less.
            int numberOfFiles = binFilenames.Count;
            // Don't forget to skip the unused banks
            for (int bank = 22; bank < 31; bank++)
            {
                if (bankFilenames[bank] != null) {
                    --numberOfFiles;
                }
            }

            // Create a string for each bank, continued with font banks
            if (fontFilenames != null && fontFilenames.Count > 0)
            {
                foreach (string filename in fontFilenames)
                {
                    string extensionString = Path.GetExtension(filename);
                    int bankNum = 0;
                    if (int.TryParse(extensionString.Substring(2, 2), out bankNum))
                    {
                        if (IGTGdsApp) {
                            // With IGTGdsApp set, font banks start 5 banks further on. Example: 20
                            // counted code files and font extension ".f02" give bank 27, or 22
                            // without the flag.
                            bankNum += (numberOfFiles + 5);
                        }
                        else {
                            bankNum += numberOfFiles;
                        }
                        bankFilenames[bankNum] = filename;
                    }
                }
            }

            return bankFilenames;
        }

        static internal int GetBixAddressFromFilename(string filenameWithPath)
        {
            int address = -1;
            // The name is upper-cased first, so the "C2" prefix, the ".BIX" extension and the hex
            // digits match in any case. Names shorter than six characters make Substring throw
            // rather than return -1.
            string fileNameOnly = Path.GetFileName(filenameWithPath).ToUpper();
            if (Path.GetExtension(fileNameOnly) == ".BIX" &&
                fileNameOnly.Substring(0, 2) == "C2" && //constant part 1
                fileNameOnly.Substring(5, 1) == "_")    //constant part 2
            {
                // Three hex digits after "C2" give an address from 0x000 to 0xFFF, matching
                // BixMaxAddress of 4095.
                if (!int.TryParse(fileNameOnly.Substring(2, 3), System.Globalization.NumberStyles.AllowHexSpecifier, null, out address))
                    address = -1;
            }
            if (address == -1)
            {
                Debug.WriteLine(String.Format("Failed to apply {0} because the filename format was wrong.", filenameWithPath));
            }
            return address;
        }

        static internal int GetEEPOMBixAddressFromFilename(string filenameWithPath)
        {
            int address = -1;
            string fileNameOnly = Path.GetFileName(filenameWithPath).ToUpper();
            if (Path.GetExtension(fileNameOnly) == ".BIX" &&
                fileNameOnly.Substring(0, 2) == "C1" && //constant part 1
                fileNameOnly.Substring(5, 1) == "_")    //constant part 2
            {
                // The four characters after index 1 are parsed as hex, so the digit following the
                // "C" is part of the address; "C1" plus three hex digits always yields a value of
                // at least 0x1000, above BixMaxAddress.
                if (!int.TryParse(fileNameOnly.Substring(1, 4), System.Globalization.NumberStyles.AllowHexSpecifier, null, out address))
                    address = -1;
            }
            if (address == -1)
            {
                Debug.WriteLine(String.Format("Failed to parse {0} because the filename format was wrong.", filenameWithPath));
            }
            return address;
        }



        // copy a whole bank file into an image at a specific offset, expects the file to be bankSize
        public static void CopyBank(byte[] firmwareImage, string filename, int targetOffset, int bankSize)
        {
            FileStream stream = null;
            try
            {
                stream  = File.OpenRead(filename);
                // Only one Read call is made, and a short count is an error even if the file holds
                // more data. The ApplicationException thrown here is itself wrapped by the catch
                // below.
                int count = stream.Read(firmwareImage, targetOffset, bankSize);
                if (count != bankSize)
                    throw new ApplicationException(String.Format("File should be {0} bytes but only read {1} bytes", bankSize, count));
            }
            catch(Exception e)
            {
                throw new ApplicationException(String.Format("Failed to load {0}", filename), e);
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        // fill a given number of bytes with a given value. fills to end of image 
        public static void FillBank(byte[] data, Int32 offset, byte fill, int bankSize)
        {
            // bankSize counts from offset; the range check covers the whole span before any byte
            // is written.
            int endOffset = offset + bankSize;
            if (offset >= 0 && endOffset <= data.Length)
                for (int i = offset; i < endOffset; ++i)
                    data[i] = fill;
            else
                throw new ApplicationException(String.Format("Problem filling data in image at offset {0}.", offset));
        }

        internal static byte[] CustomCommandBankToByteArray(CustomCommandBank bank)
        {
            // The result length is whatever was written, not bank.Size.
            byte[] data;

            using (MemoryStream m = new MemoryStream())
            using (BEBinaryWriter b = new BEBinaryWriter(m))
            {
                b.Write(bank.Version);
                b.Write(bank.Size);
                foreach (CustomCommand record in bank.Records)
                {
                    b.Write(record.TargetParser);
                    b.Write(record.CommandLength);
                    b.Write(record.Data);
                }
                data = m.ToArray();
            }
            return data;
        }

        public static void CreateCustomCommandBank(byte[] data, int offset, List<LORVATROConfiguration.LORVATROConfigurationValue> customCommand, byte fill, int bankSize)
        {
            CustomCommand[] records = new CustomCommand[customCommand.Count];
            int i = 0;
            int totalSize = 0;
            CustomCommandBank bank;
            bank.Version = 1;
            totalSize += 2; //for version
            foreach (LORVATROConfiguration.LORVATROConfigurationValue customCommandRecord in customCommand)
            {
                // The limit is 14 bits. Longer commands are rejected before anything is written to
                // data.
                if (customCommandRecord.length < 16383) // 14 bits
                {
                    records[i].TargetParser = (ushort)customCommandRecord.address;
                    totalSize += 2; //for TargetParser
                    records[i].CommandLength = (ushort)customCommandRecord.length;
                    totalSize += 2; //for CommandLength
                    // The array is stored by reference, and length bytes of it are written later,
                    // so it must hold at least length bytes.
                    records[i].Data = customCommandRecord.value;
                    totalSize += customCommandRecord.length;
                    ++i;
                }
                else
                {
                    throw new ApplicationException(String.Format("Custom Command Command too large {0}.", customCommandRecord.length));
                    
                }
            }
            bank.Records = records;
            // The two terminator bytes are counted in Size, but CustomCommandBankToByteArray never
            // writes them; Array.Copy below then copies past its output.
            totalSize += 2; //termination "bbbb"
            bank.Size = (ushort)totalSize;
            // The bank must be strictly smaller than bankSize, so a bank that would exactly fill
            // it is rejected.
            if (totalSize < bankSize)
            {
                byte[] bankData = CustomCommandBankToByteArray(bank);
                Array.Copy(bankData, 0, data, offset, totalSize);
                // Padding runs from the end of the bank data to the end of the bank.
                int endOffset = offset + bankSize; //Padding
                if (offset >= 0 && endOffset <= data.Length)
                    for (i = (offset + totalSize); i < endOffset; ++i)
                        data[i] = fill;
                else
                    throw new ApplicationException(String.Format("Problem filling data in image for Custom Command Bank at offset {0}.", offset));
            }
            else
            {
                throw new ApplicationException(String.Format("Custom Command Bank too large{0}.", totalSize));
            }
		}
            
		// takes a list and applies the BIX files in the list to the image offset by address or to the bank offset by index. this allows for future use as well as backward compatibility
        static internal void ApplyBIX(byte[] data, List<string> bixFileNames, int bankSize, int bixBankNum, int specialOffset, bool unpacked)
        {
            int bankOffset = specialOffset + (bixBankNum*bankSize);

            // We must clean out the unpacked BIX files at the same time.  
            int i;
            if (unpacked)
            {
                // Only even offsets are cleared, which are the pad bytes in front of each data
                // byte. Odd offsets keep their old content until a record writes them.
                for (i = bankOffset; i < bankOffset + BixMaxSize; i += 2)
                    data[i] = 0;
            }

            // Sorting is in place on the caller's list. Later files overwrite earlier ones where
            // their addresses overlap, so sorted order decides which value wins.
            bixFileNames.Sort();

            // Add each bix file
            int address = -1;
            foreach (string itFilename in bixFileNames)
            {
                address = GetBixAddressFromFilename(itFilename);

                // Doubling happens before the negative check, so -1 becomes -2 and is still
                // skipped.
                if (unpacked)
                    address *= 2;

                if (address < 0)
                    continue;


                FileStream stream = null;
                try
                {
                    stream = File.OpenRead(itFilename);
                    // The limit counts each source byte twice in both modes, so in packed mode a
                    // file may only fill half of the BixMaxSize area past its address.
                    long length = stream.Length * 2; // Double this to account for padded bytes.
                    // Example, unpacked: address 0x7F0 doubles to 0xFE0; a 16-byte file needs 32
                    // bytes, and 0xFE0 + 32 = 0x1000 = BixMaxSize, which just fits.
                    if ((address + length) <= BixMaxSize)
                    {
                        byte[] buffer = new byte[stream.Length];

                        if (stream.Read(buffer, 0, (int)stream.Length) != stream.Length)
                            throw new ApplicationException(String.Format("Failed to read all of {0}", itFilename));

                        Int32 offset = specialOffset + (bixBankNum*bankSize) + address;
                        for (i = 0; i < stream.Length; ++i)
                        {
                            if (unpacked)
                                data[offset++] = 0;
                            data[offset++] = buffer[i];
                        }
                    }
                    else
                    {
                        throw new ApplicationException(String.Format("Failed to apply {0} because it would exceed the maximum bix area.", itFilename));
                    }
                }
                catch (Exception e)
                {
                    // This catch also wraps the size-limit exception thrown above, so callers see
                    // the per-file message with the real cause as InnerException.
                    throw new ApplicationException(String.Format("Failed to apply {0}", itFilename), e);
                }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }
                Debug.WriteLine(String.Format("At offset: {0:X4}  Applied {1}", address, itFilename));
            }
        }

        // takes a list of LORVATROConfiguration Values and applies the BIX files in the list to the image offset by address or to the bank offset by index. this allows for future use as well as backward compatibility
        static internal void ApplyBIX(byte[] data, List<LORVATROConfiguration.LORVATROConfigurationValue> bixLORVATROConfig, int bankSize, int bixBankNum, int specialOffset, bool unpacked)
        {

            
            int bankOffset = specialOffset + (bixBankNum * bankSize);

            // We must clean out the unpacked BIX files at the same time.  
            int i;
            if (unpacked)
            {
                for (i = bankOffset; i < bankOffset + BixMaxSize; i += 2)
                    data[i] = 0;
            }

            

            // Add each bix file
            int address = -1;
            foreach (LORVATROConfiguration.LORVATROConfigurationValue bixRecord in bixLORVATROConfig)
            {
                
                address = bixRecord.address;
                if (unpacked)
                    address *= 2;

                if (address < 0)
                    continue;

                try
                {
                   
                    // The length comes from the record, not from value.Length. A value array
                    // shorter than length throws inside the copy loop and is reported through the
                    // catch below.
                    long length = bixRecord.length * 2; // Double this to account for padded bytes.
                    if ((address + length) <= BixMaxSize)
                    {
                        byte[] buffer = bixRecord.value;

                        Int32 offset = specialOffset + (bixBankNum * bankSize) + address;
                        for (i = 0; i < bixRecord.length; ++i)
                        {
                            if (unpacked)
                                data[offset++] = 0;
                            data[offset++] = buffer[i];
                        }
                    }
                    else
                    {
                        throw new ApplicationException(String.Format("Failed to apply {0} because it would exceed the maximum bix area.", bixRecord.defineName));
                    }
                }
                catch (Exception e)
                {
                    throw new ApplicationException(String.Format("Failed to apply {0}", bixRecord.defineName), e);
                }
               
                Debug.WriteLine(String.Format("At offset: {0:X4}  Applied {1}", address, bixRecord.defineName));
            }
        }

        // creates the firmware image header. this replaces any file vesions in the data that was passed in. this methods expectes to be called after everything is done, especially CRC calculations
        // expects the first 128 bytes to be available for the header based on imageType. it automatically places the data in the image at the correct offset.
        static internal bool FillHeader(byte[] image, ref ImageHeader header)
        {
            int fileHeaderOffset = 0;

            switch ((ImageType)header.Type)
            {
                // Bank 0 is included in the CRC, then the 128 reserved header bytes at the start
                // of bank 1 are skipped, and the sum runs on to the end of bank 30. The header is
                // written at BankSize.
                case ImageType.Dusty:
                    // CRC starts after bank 0. this image type doesn't insert a header there so just skip it
                    header.Crc32 = CRC32.CalcX366(0, image, BankSize, 0);

                    // skip the hole where the header goes
                    header.Crc32 = CRC32.CalcX366(header.Crc32, image, (BankSize*30) - ImageHeaderReservedBytes, BankSize + ImageHeaderReservedBytes);

                    fileHeaderOffset = BankSize;
                    break;

                case ImageType.App:
                    // The CRC covers 26 banks less the 128-byte header that sits at the start of
                    // the image.
                    header.Crc32 = CRC32.CalcX366(0, image, (BankSize*26) - ImageHeaderReservedBytes, ImageHeaderReservedBytes);

                    fileHeaderOffset = 0;
                    break;

                    case ImageType.PatchBix:
                    // A patch image is checked over its BIX area after its 128-byte header.
                    header.Crc32 = CRC32.CalcX366(0, image, BixMaxSize, ImageHeaderReservedBytes);

                    fileHeaderOffset = 0;
                    break;

                default:
                    // should throw exceptions from fxns that call this
                    Debug.WriteLine("ERROR: FillHeader -> invalid type");
                    return(false);
            }

            using (MemoryStream mem = new MemoryStream(image, fileHeaderOffset, ImageHeaderReservedBytes))
            using (BinaryWriter writer = new BinaryWriter(mem))
            {
                writer.Write(header.Version);
                writer.Write(header.Type);
                writer.Write(header.Board);
                writer.Write(header.Product);
                // The CRC is written high byte first, while BinaryWriter would write a uint low
                // byte first.
                writer.Write((byte)((header.Crc32 >> 24) & 0xFF));
                writer.Write((byte)((header.Crc32 >> 16) & 0xFF));
                writer.Write((byte)((header.Crc32 >>  8) & 0xFF));
                writer.Write((byte)((header.Crc32      ) & 0xFF));
                // Zeros fill the rest of the reserved block.
                while (writer.BaseStream.Position < writer.BaseStream.Length)
                    writer.Write((byte)0);
            }
            return(true);
        }

        #endregion

        #region Model Naming

        // convert a model enum to it's byte build of materials
        static internal byte[] ModelToByteArray(Model model)
        {
            // NB: These are always the official model names, and these HAVE to be all uppercase, no 0 terminatation ending on the string
            string temp = ModelNames[(int)model] + '\n';
            int length = temp.Length;
            byte[] buffer = new byte[length];
            for (int i = 0; i < length; ++i)
                buffer[i] = (byte)temp[i];
            return (buffer);
        }

        // convert a model enum to it's string
        public static string ModelToString(Model model)
        {
            // Only the upper bound is checked, so a negative enum value indexes out of range and
            // throws.
            if ((int)model < ModelNames.Length)
                return (ModelNames[(int)model]);
            return ("");
        }

        // convert a model enum to it's string
        public static string ModelToStringFlashImageFormat(Model model)
        {
            if ((int)model < ModelNamesFlashImage.Length)
                return (ModelNamesFlashImage[(int)model]);
            return ("");
        }

        public static Model GetModelFromName(string name)
        {
            foreach (Model model in Enum.GetValues(typeof(Model)))
            {
                // The match is exact and case-sensitive, so only the upper-case official names are
                // accepted. An unknown name throws ArgumentException.
                if (ModelNames[(int)model] == name)
                    return model;
            }
            throw new ArgumentException();
        }

        // Old firmware images may not have any target board rev stored in the header.
        // Translate a string from the LORVATRO-80401-1 file into a real enum
        public static FirmwareFileUtils.TagetBoardRevision GetTargetBoardFromName(string name)
        {
            TagetBoardRevision targetBoardRevision = 0;

            // The enum names have a space in them, and since the file field may have spaces 
            //   we cannot do a straigt-forward compare. Let's make everything upper case 
            //   and then split the file field words. Then let's check those one at a time.
            name = name.ToUpper();
            string[] fileNameWords = name.Split(' ');
            
             // Words are matched one at a time, so a name containing both words sets both flags. A
             // name with neither gives 0.
             foreach (string word in fileNameWords)
             {
                 if (word == "ORIGINAL")
                 {
                     targetBoardRevision |= TagetBoardRevision.OriginalDSP;
                 }
                 else if (word == "UNIVERSAL")
                 {
                     targetBoardRevision |= TagetBoardRevision.UniversalDSP;
                 }
             }
            return targetBoardRevision;
        }

        #endregion

        #region Firmware Version

        static private string[] FirmwareVersionNames =
        {
            null,
            "One",
            "Two",
            "Three"
        };

        public static string FirmwareVersionToString(FirmwareVersion version)
        {
            if ((byte)version < FirmwareVersionNames.Length)
                return (FirmwareVersionNames[(byte)version]);
            return ("");
        }

        public static FirmwareVersion GetFirmwareVersion(string name)
        {
            foreach (FirmwareVersion version in Enum.GetValues(typeof(FirmwareVersion)))
            {
                if (FirmwareVersionNames[(byte)version] == name)
                    return version;
            }
            throw new ArgumentException();
        }
        #endregion

        public static void ModifyConfigurationValuesForFontBanks(List<string> bixFileNames, List<LORVATROConfiguration.LORVATROConfigurationValue> flashConfig, int numberOfBinFiles, 
                                                                    int numberOfFontFiles, string currentDirectory, string ncfFilename, bool IGTGDSApp)
        {
            // clear FONT_DATA setting
            if (bixFileNames.Count > 0)
            {
                // Existing font-address patch files are deleted from disk as well as removed from
                // the list, so an old address never stays next to the new one.
                List<string> modifyBixFileNames = bixFileNames.Where(s => s.Contains("C26EC_FontDataAddr-")).ToList();
                foreach (string fileName in modifyBixFileNames)
                {
                    File.Delete(fileName);
                    bixFileNames.Remove(fileName);
                }
            }
            else
            {
                // Removal stops after the first match, which avoids changing the list while it is
                // still being enumerated.
                foreach (LORVATROConfiguration.LORVATROConfigurationValue item in flashConfig)
                {
                    if (item.address == 0x06EC && item.defineName == "FONT_DATA")
                    {
                        flashConfig.Remove(item);
                        break;
                    }
                }
            }

            // Each code bin file adds 0x8000 to the font address. Example: 10 files give 0x200000
            // + 0x50000 = 0x250000, and with IGTGDSApp set, 0x278040.
            uint fileNameAddress = (uint)(0x200000 + (0x8000 * numberOfBinFiles));

            if (IGTGDSApp)
            {
                fileNameAddress += 0x28000;
                fileNameAddress += 64;
            }

            //Write new bix file that holds the font data address
            if (bixFileNames.Count > 0)
            {
                Console.WriteLine("\n -> C26EC_FontDataAddr-0x{0:X8}.bix", fileNameAddress);
                // The file name starts with C26EC, so GetBixAddressFromFilename maps it to address
                // 0x6EC. It must stay in this form.
                using (FileStream stream = new FileStream(String.Format(@"{0}C26EC_FontDataAddr-0x{1:X8}.bix", currentDirectory, fileNameAddress), FileMode.Create))
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // The address is written high byte first, the same order used for the config
                    // record in the else branch.
                    writer.Write((byte)((fileNameAddress >> 24) & 0xFF));
                    writer.Write((byte)((fileNameAddress >> 16) & 0xFF));
                    writer.Write((byte)((fileNameAddress >>  8) & 0xFF));
                    writer.Write((byte)((fileNameAddress      ) & 0xFF));
                    writer.Flush();
                    stream.Close();
                    // Sorting again keeps the list in the order ApplyBIX expects before the next
                    // patch is added.
                    bixFileNames.Add(stream.Name);
                    bixFileNames.Sort();
                }
            }
            else
            {
                //Flash config is already sorted
                string bixFileName = String.Format("C26EC_FontDataAddr-0x{0:X8}.bix", fileNameAddress);
                int address = 0x06EC;
                int length = 4;
                byte[] value = new byte[4];
                value[0] = (byte) (fileNameAddress >> 24);
                value[1] = (byte) (fileNameAddress >> 16);
                value[2] = (byte) (fileNameAddress >>  8);
                value[3] = (byte) (fileNameAddress      );
                LORVATROConfiguration.LORVATROConfigurationValue record = new LORVATROConfiguration.LORVATROConfigurationValue(address, length, value, "FONT_DATA", bixFileName);
                flashConfig.Add(record);
                flashConfig.Sort();
            }

            // clear NUMBER_OF_CODE_BANKS_USED setting

            if (bixFileNames.Count > 0)
            {
                List<string> modifyBixFileNames = bixFileNames.Where(s => s.Contains("C271D_NumberOfCodeBanksUsed-")).ToList();
                foreach (string fileName in modifyBixFileNames)
                {
                    File.Delete(fileName);
                    bixFileNames.Remove(fileName);
                }
            }
            else
            {
                foreach (LORVATROConfiguration.LORVATROConfigurationValue item in flashConfig)
                {
                    if (item.address == 0x071D && item.defineName == "NUMBER_OF_CODE_BANKS_USED")
                    {
                        flashConfig.Remove(item);
                        break;
                    }
                }
            }

            if (bixFileNames.Count > 0)
            {
                // Modify NUMBER_OF_USED_BANKS
                Console.WriteLine("\n -> C271D_NumberOfCodeBanksUsed-{0}.bix", (numberOfBinFiles + numberOfFontFiles));
                // The C271D prefix puts this file at BIX address 0x71D, as the config record below.
                using (FileStream stream = new FileStream(String.Format(@"{0}C271D_NumberOfCodeBanksUsed-{1}.bix", currentDirectory, (numberOfBinFiles + numberOfFontFiles)), FileMode.Create))
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // Only the low byte of the bank count is stored, so totals of 256 or more
                    // wrap.
                    writer.Write((byte)(numberOfBinFiles + numberOfFontFiles));	     
                    writer.Flush();
                    stream.Close();
                    bixFileNames.Add(stream.Name);
                    bixFileNames.Sort();
                }
            }
            else
            {
                //Flash config is already sorted
                string bixFileName = String.Format("C271D_NumberOfCodeBanksUsed-{0}.bix", (numberOfBinFiles + numberOfFontFiles));
                int address = 0x071D;
                int length = 1;
                byte[] value = new byte[1];
                value[0] = (byte) (numberOfBinFiles + numberOfFontFiles);
                LORVATROConfiguration.LORVATROConfigurationValue record = new LORVATROConfiguration.LORVATROConfigurationValue(address, length, value, "NUMBER_OF_CODE_BANKS_USED", bixFileName);
                flashConfig.Add(record);
                flashConfig.Sort();
                // The config file is written only here, after both the font and bank-count records
                // are in place. The bix-file path never writes it.
                LORVATROConfiguration.LORVATROConfigurationValue.CreateConfigFile(ncfFilename, flashConfig, null);
            }
        }

        #endregion
    }
}
