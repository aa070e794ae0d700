using System;
using System.IO;

using RalriVel.Checksum;

namespace RalriVel
{
		/// <summary>
		/// Contains functions for working with the NFF format .NFF files
		/// </summary>
		public class NffFileUtils
		{
				/// <summary>
				/// Given the data contents of an .NFF firmware file, retrieves the
				/// firmware header for that file
				/// </summary>
				/// <param name="nffFileData">Data contents of a .NFF file</param>
				/// <returns>Header of the input .NFF file</returns>
				public static FirmwareFileUtils.FullFirmwareFileHeader GetNffHeader(byte[] nffFileData)
				{
						if (nffFileData == null)
								throw new ArgumentNullException();

						FirmwareFileUtils.FullFirmwareFileHeader nffHeader;
						BinaryReader reader = null;

						using (MemoryStream memStream = new MemoryStream(nffFileData, 0, nffFileData.Length))
						{
								reader = new BinaryReader(memStream);
								try
								{
										// first read the version so we know how to extact the other fields
										byte versionValue = reader.ReadByte();
										bool isInEnum = false;
										// make sure version isn't an invalid value for our enum before assigning
										Array enumValues = Enum.GetValues(typeof(FirmwareFileUtils.FirmwareVersion));
										// Each enum value is checked after a cast to byte, so an
										// enum value above 255 could match a wrapped version byte.
										foreach (FirmwareFileUtils.FirmwareVersion version in enumValues)
										{
												if ((byte)version == versionValue)
												{
														isInEnum = true;
														break;
												}
										}
										if (!isInEnum)
												throw new ApplicationException(@"NFF header version " + versionValue + " is not supported.");

										// second field is always the header size
										nffHeader = new FirmwareFileUtils.FullFirmwareFileHeader((FirmwareFileUtils.FirmwareVersion)versionValue);
										// The fields are read in the order they appear in the
										// file, little-endian as BinaryReader reads them.
										// Reordering these lines changes the layout being parsed.
										nffHeader.HeaderSize = reader.ReadUInt16();
										nffHeader.LoaderOffset = reader.ReadUInt32();
										nffHeader.LoaderSize = reader.ReadUInt32();
										nffHeader.LoaderDataLrc16 = reader.ReadUInt16();
										nffHeader.FirmwareOffset = reader.ReadUInt32();
										nffHeader.FirmwareSize = reader.ReadUInt32();
										nffHeader.FirmwareDataCrc32 = reader.ReadUInt32();
										nffHeader.FirmwareRealCrc16 = reader.ReadUInt16();
										 nffHeader.NumBanksForCrc16 = reader.ReadByte();

										// model name is terminated by a newline
										byte[] modelNameBuffer = new byte[nffHeader.HeaderSize];
										for (int modelNameIndex = 0; modelNameIndex < modelNameBuffer.Length; modelNameIndex++)
										{
												modelNameBuffer[modelNameIndex] = reader.ReadByte();

												if (modelNameBuffer[modelNameIndex] == '\n')
												{
														// The newline is kept as part of ModelName.
														nffHeader.ModelName = new byte[modelNameIndex + 1];
														Array.Copy(modelNameBuffer, nffHeader.ModelName, modelNameIndex + 1);
														break;
												}
										}

										// Version 2 added some new parameters
										if (nffHeader.Version >= FirmwareFileUtils.FirmwareVersion.Two)
										{
												// skip 30 bytes after the model name, they are unused
												reader.ReadBytes(30 - nffHeader.ModelName.Length);
												nffHeader.FirmwwareType = (FirmwareFileUtils.FirmwareType)reader.ReadByte();
												nffHeader.BootLoaderSize = reader.ReadUInt32();
												nffHeader.ApplicationSize = reader.ReadUInt32();
												nffHeader.ApplicationCRC32 = reader.ReadUInt32();
												nffHeader.ApplicationCRC16 = reader.ReadUInt16();
												nffHeader.ApplicationSHA1 = reader.ReadBytes(20);

												// Version 3 added TargetBoardRevision
												if (nffHeader.Version >= FirmwareFileUtils.FirmwareVersion.Three)
												{
														nffHeader.TargetBoardRevision = (FirmwareFileUtils.TagetBoardRevision)reader.ReadUInt16();
												}
										}
								}
								catch (Exception e)
								{
										// Any failure, including a truncated file
										// (EndOfStreamException), comes out as an
										// ApplicationException that holds the full text of the
										// inner exception.
										throw new ApplicationException(String.Format("Failed to read NFF header ({0})", e));
								}
								finally
								{
										// done with the reader
										reader.Close();
								}
						}

						// all done
						return nffHeader;
				}

				/// <summary>
				/// Retrieves the data from a .NFF file at the given BIX address/length
				/// </summary>
				/// <param name="nffFileData">Contents of the .NFF file</param>
				/// <param name="bixAddress">Address in BIX space to read from</param>
				/// <param name="bixLength">Number of bytes to read</param>
				/// <returns>Array containing the bytes read from the BIX bin region</returns>
				/// <exception cref="ArgumentNullException">
				/// Thrown if nffFileData is null
				/// </exception>
				/// <exception cref="ArgumentException">
				/// Thrown if the bixAddress + bixLength > FirmwareFileUtils.BixMaxAddress
				/// </exception>
				public static byte[] ReadBix(byte[] nffFileData, UInt32 bixAddress, UInt32 bixLength)
				{
						if (nffFileData == null)
								throw new ArgumentNullException();
						// The UInt32 sum can wrap past the maximum and slip through this check.
						// For example, an address of 0xFFFFFFF0 is already rejected by the first
						// test, but a large length can still overflow the sum.
						if (bixAddress > FirmwareFileUtils.BixMaxAddress
								|| bixLength < 1 || bixAddress + bixLength > FirmwareFileUtils.BixMaxAddress)
								throw new ArgumentException();

						// Every ReadBix call parses the header again.
						// GetNumBytesForStandardFirmwareChecksum calls it twice per checksum.
						FirmwareFileUtils.FullFirmwareFileHeader nffHeader = GetNffHeader(nffFileData);

						// In the file, each BIX byte takes two bytes, and the value is in the
						// second one. For example, BIX address 3 starts at the BIX base plus 6,
						// and its value is read at base plus 7.
						UInt32 absoluteAddressInNffFile = (UInt32)(GetStartOfBixDataInNffFile(nffHeader)
								+ (bixAddress * 2));

						// jump over 2 bytes for each byte we're reading
						byte[] ret = new byte[bixLength];
						int retIndex = 0;
						while (bixLength-- > 0)
						{
								ret[retIndex] = nffFileData[absoluteAddressInNffFile + (retIndex * 2) + 1];
								retIndex++;
						}

						return ret;
				}

				/// <summary>
				/// Calculates the CRC16 checksum of the loader in the supplied NFF
				/// </summary>
				/// <param name="nffFileData">Data contents of the NFF firmware file</param>
				/// <param name="seed">Check-summing seed value</param>
				/// <returns>The CRC16 of the loader part of the .NFF file</returns>
				/// <exception cref="ArgumentNullException">
				/// Thrown if nffFileData is null.
				/// </exception>
				public static ushort GetLoaderCrc16(byte[] nffFileData, ushort seed)
				{
						if (nffFileData == null)
								throw new ArgumentNullException();

						FirmwareFileUtils.FullFirmwareFileHeader nffHeader = GetNffHeader(nffFileData);
						ushort retVal = 0;

						if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.Standard
										|| nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.GDS
										|| nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.IGT)
						{
								// The loader range is taken directly from the header's offset and
								// size. The casts to int turn sizes of 2^31 or more into negative
								// values.
								retVal = CRC16.Calc(seed, nffFileData, (int)nffHeader.LoaderSize, (int)nffHeader.LoaderOffset);
						}
						else
						{
								throw new ApplicationException(@"NFF header version " + nffHeader.Version + " is not supported.");
						}

						return retVal;
				}

				/// <summary>
				/// Calculates the CRC32 checksum of the loader of the supplied NFF
				/// </summary>
				/// <param name="nffFileData">Data contents of the NFF firmware file</param>
				/// <param name="seed">Check-summing seed value</param>
				/// <returns>The CRC32 of the loader part of the .NFF file</returns>
				/// <exception cref="ArgumentNullException">
				/// Thrown if nffFileData is null.
				/// </exception>
				/// <remarks>Uses the X366-style of calculation</remarks>
				public static uint GetLoaderCrc32(byte[] nffFileData, uint seed)
				{
						if (nffFileData == null)
								throw new ArgumentNullException();

						FirmwareFileUtils.FullFirmwareFileHeader nffHeader = GetNffHeader(nffFileData);
						uint retVal = 0;

						if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.Standard
										|| nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.GDS
										|| nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.IGT)
						{
								retVal = CRC32.CalcX366(seed, nffFileData, (int)nffHeader.LoaderSize, (int)nffHeader.LoaderOffset);
						}
						else
						{
								throw new ApplicationException(@"NFF header version " + nffHeader.Version + " is not supported.");
						}

						return retVal;
				}

				/// <summary>
				/// Calculates the SHA1 checksum of the loader part of the supplied NFF
				/// </summary>
				/// <param name="nffFileData">Data contents of the NFF firmware file</param>
				/// <returns>The SHA1 value of the loader part of the NFF file</returns>
				/// <exception cref="ArgumentNullException">
				/// Thrown if nffFileData is null
				/// </exception>
				public static SHA1.SHA1Hash GetLoaderSha1(byte[] nffFileData)
				{
						if (nffFileData == null)
								throw new ArgumentNullException();

						FirmwareFileUtils.FullFirmwareFileHeader nffHeader = GetNffHeader(nffFileData);

						if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.Standard
										|| nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.GDS
										|| nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.IGT)
						{
								return SHA1.Calc(nffFileData, (int)nffHeader.LoaderSize, (int)nffHeader.LoaderOffset);
						}
						else
						{
								throw new ApplicationException(@"NFF header version " + nffHeader.Version + " is not supported.");
						}
				}

				/// <summary>
				/// Calculates the CRC16 checksum of the firmware in the supplied NFF.
				/// </summary>
				/// <param name="nffFileData">Data contents of the NFF firmware file</param>
				/// <param name="seed">Check-summing seed value</param>
				/// <returns>The CRC16 of the firmware in the NFF file</returns>
				/// <exception cref="ArgumentNullException">
				/// Thrown if nffFileData is null.
				/// </exception>
				public static ushort GetFirmwareCrc16(byte[] nffFileData, ushort seed)
				{
						if (nffFileData == null)
								throw new ArgumentNullException();

						FirmwareFileUtils.FullFirmwareFileHeader nffHeader = GetNffHeader(nffFileData);
						ushort retVal = 0;

						if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.Standard)
						{
								// Standard firmware has no bootloader, so the checksum covers
								// whole banks starting at FirmwareOffset.
								retVal = CRC16.Calc(seed, nffFileData, GetNumBytesForStandardFirmwareChecksum(nffHeader, nffFileData),
										(int)nffHeader.FirmwareOffset);
						}
						else if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.GDS
										|| nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.IGT)
						{
								// For GDS and IGT, the application follows the bootloader, so
								// it starts BootLoaderSize bytes after FirmwareOffset.
								retVal = CRC16.Calc(seed, nffFileData, (int)nffHeader.ApplicationSize, 
										(int)(nffHeader.FirmwareOffset + nffHeader.BootLoaderSize));
						}
						else
						{
								throw new ApplicationException(@"NFF header version " + nffHeader.Version + " is not supported.");
						}

						return retVal;
				}

				/// <summary>
				/// Calculates the CRC32 of the firmware given in the supplied NFF file
				/// </summary>
				/// <param name="nffFileData">Contents of the .NFF file</param>
				/// <param name="seed">Check-sum seed value</param>
				/// <returns>The CRC32 value of the firmware in the NFF file</returns>
				/// <exception cref="ArgumentNullException">
				/// Thrown if nffFileData is null.
				/// </exception>
				public static uint GetFirmwareCrc32(byte[] nffFileData, uint seed)
				{
						if (nffFileData == null)
								throw new ArgumentNullException();

						FirmwareFileUtils.FullFirmwareFileHeader nffHeader = GetNffHeader(nffFileData);
						uint retVal = 0;

						if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.Standard)
						{
								retVal = CRC32.CalcX366(seed, nffFileData, GetNumBytesForStandardFirmwareChecksum(nffHeader, nffFileData), 
										(int)nffHeader.FirmwareOffset);
						}
						else if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.GDS
										|| nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.IGT)
						{
								retVal = CRC32.CalcX366(seed, nffFileData, (int)nffHeader.ApplicationSize,
										(int)(nffHeader.FirmwareOffset + nffHeader.BootLoaderSize));
						}
						else
						{
								throw new ApplicationException(@"NFF header version " + nffHeader.Version + " is not supported.");
						}

						return retVal;
				}

				/// <summary>
				/// Calculates the SHA1 checksum of the firmware of the NFF
				/// </summary>
				/// <param name="nffFileData">Contents of the .NFF file</param>
				/// <returns>SHA1 value for the firmware part of the NFF</returns>
				/// <exception cref="ArgumentNullException">
				/// Thrown if nffFileData is null
				/// </exception>
				public static SHA1.SHA1Hash GetFirmwareSha1(byte[] nffFileData)
				{
						if (nffFileData == null)
								throw new ArgumentNullException();

						FirmwareFileUtils.FullFirmwareFileHeader nffHeader = GetNffHeader(nffFileData);

						if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.Standard)
						{
								return SHA1.Calc(nffFileData, GetNumBytesForStandardFirmwareChecksum(nffHeader, nffFileData),
										(int)nffHeader.FirmwareOffset);
						}
						else if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.GDS
										|| nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.IGT)
						{
								return SHA1.Calc(nffFileData, (int)nffHeader.ApplicationSize,
										(int)(nffHeader.FirmwareOffset + nffHeader.BootLoaderSize));
						}
						else
						{
								throw new ApplicationException(@"NFF header version " + nffHeader.Version + " is not supported.");
						}
				}

				/// <summary>
				/// Calculates the CRC16 checksum of the bootloader in the supplied NFF
				/// </summary>
				/// <param name="nffFileData">Data contents of the .NFF firmware file</param>
				/// <param name="seed">Check-summing seed value</param>
				/// <returns>The CRC16 of the bootloader part of the .NFF file</returns>
				/// <exception cref="ArgumentNullException">
				/// Thrown if nffFileData is null.
				/// </exception>
				public static ushort GetBootloaderCrc16(byte[] nffFileData, ushort seed)
				{
						if (nffFileData == null)
								throw new ArgumentNullException();

						FirmwareFileUtils.FullFirmwareFileHeader nffHeader = GetNffHeader(nffFileData);
						ushort retVal = 0;

						if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.Standard)
						{
								throw new ApplicationException("This file does not contain a bootloader.");
						}
						else if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.GDS
										|| nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.IGT)
						{
								// The bootloader is the first part of the firmware region,
								// starting at FirmwareOffset.
								retVal = CRC16.Calc(seed, nffFileData, (int)nffHeader.BootLoaderSize, 
										(int)nffHeader.FirmwareOffset);
						}
						else
						{
								throw new ApplicationException(@"NFF header version " + nffHeader.Version + " is not supported.");
						}

						return retVal;
				}

				/// <summary>
				/// Calculates the CRC32 of the bootloader given in the supplied NFF file
				/// </summary>
				/// <param name="nffFileData">Contents of the .NFF file</param>
				/// <param name="seed">Check-sum seed value</param>
				/// <returns>The CRC32 value of the bootloader in the NFF file</returns>
				/// <exception cref="ArgumentNullException">
				/// Thrown if nffFileData is null.
				/// </exception>
				public static uint GetBootloaderCrc32(byte[] nffFileData, uint seed)
				{
						if (nffFileData == null)
								throw new ArgumentNullException();

						FirmwareFileUtils.FullFirmwareFileHeader nffHeader = GetNffHeader(nffFileData);
						uint retVal = 0;

						if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.Standard)
						{
								throw new ApplicationException("This file does not contain a bootloader.");
						}
						else if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.GDS
										|| nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.IGT)
						{
								retVal = CRC32.CalcX366(seed, nffFileData, (int)nffHeader.BootLoaderSize,
										(int)nffHeader.FirmwareOffset);
						}
						else
						{
								throw new ApplicationException(@"NFF header version " + nffHeader.Version + " is not supported.");
						}

						return retVal;
				}

				/// <summary>
				/// Calculates the SHA1 checksum of the bootloader of the NFF
				/// </summary>
				/// <param name="nffFileData">Contents of the .NFF file</param>
				/// <returns>SHA1 value for the bootloader part of the NFF</returns>
				/// <exception cref="ArgumentNullException">
				/// Thrown if nffFileData is null
				/// </exception>
				public static SHA1.SHA1Hash GetBootloaderSha1(byte[] nffFileData)
				{
						if (nffFileData == null)
								throw new ArgumentNullException();

						FirmwareFileUtils.FullFirmwareFileHeader nffHeader = GetNffHeader(nffFileData);

						if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.Standard)
						{
								throw new ApplicationException("This file does not contain a bootloader.");
						}
						else if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.GDS
										|| nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.IGT)
						{
								return SHA1.Calc(nffFileData, (int)nffHeader.BootLoaderSize,
										(int)nffHeader.FirmwareOffset);
						}
						else
						{
								throw new ApplicationException(@"NFF header version " + nffHeader.Version + " is not supported.");
						}
				}

				
				// given a standard firmware NFF header and the contents of the file,
				// determine the number of bytes of firmware that are used for the checksum calculation
				private static int GetNumBytesForStandardFirmwareChecksum(FirmwareFileUtils.FullFirmwareFileHeader nffHeader, byte[] nffFileData)
				{
						if (nffHeader.FirmwwareType != FirmwareFileUtils.FirmwareType.Standard)
								throw new ApplicationException("GetNumBytesForStandardFirmwareChecksum() is only use ful with standard firmware.");

						// By default the length is NumBanksForCrc16 whole banks. The value 20
						// triggers the lookups in the BIX data below.
						int retVal = nffHeader.NumBanksForCrc16 * FirmwareFileUtils.BankSize;
						// The BIX bytes at 1443 and 1821 decide the bank count. A value of 1 at
						// 1443 fixes the count at 25 banks. Otherwise the byte at 1821 gives the
						// count, with 0xFF meaning the banks must be scanned.
						if (nffHeader.NumBanksForCrc16 == 20)
						{
								byte[] nffBinValue = ReadBix(nffFileData, 1821, 1);
								byte numberOfCodeBanksUsed = nffBinValue[0];
								nffBinValue = ReadBix(nffFileData, 1443, 1);
								if (nffBinValue[0] == 1)
								{
										retVal = 25 * FirmwareFileUtils.BankSize;
								}
								else if (numberOfCodeBanksUsed == 0xFF)
								{
										// there doesn't seem to be any better way to find out
										// how many banks to check than scanning for the marker bank
										int maxBanks = (int)nffHeader.FirmwareSize / FirmwareFileUtils.BankSize;
										int idealNumBanks = 0;
										// The scan looks for the first bank whose CRC16, seeded
										// with 0, equals 0xF0B8, and counts only the banks before
										// it. If none matches, idealNumBanks stays 0 and the
										// checksum covers zero bytes.
										for (int bank = 0; bank < maxBanks; bank++)
										{
												if (CRC16.Calc(0, nffFileData, FirmwareFileUtils.BankSize,
														(int)nffHeader.FirmwareOffset + (bank * FirmwareFileUtils.BankSize)) == 0xF0B8)
												{
														idealNumBanks = bank;
														break;
												}
										}

										retVal = idealNumBanks * FirmwareFileUtils.BankSize;
								}
								else
								{
										retVal = numberOfCodeBanksUsed * FirmwareFileUtils.BankSize;
								}
						}

						return retVal;
				}

				// given an NFF header, return the absolute index in an .NFF firmware file
				// stream that contains the start of the BIX bin contents
				private static int GetStartOfBixDataInNffFile(FirmwareFileUtils.FullFirmwareFileHeader nffHeader)
				{
						if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.Standard)
						{
								// The BIX start is the reserved header bytes, plus the chosen bank
								// times BankSize, plus the offset within that bank. Each firmware
								// type has its own bank and offset constants.
								return FirmwareFileUtils.FileHeaderReservedBytes 
										+ (FirmwareFileUtils.BixBankForStandardFirmare * FirmwareFileUtils.BankSize)
										+ FirmwareFileUtils.BixOffsetInBankForStandardFirmware;
						}
						else if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.GDS)
						{
								return FirmwareFileUtils.FileHeaderReservedBytes
										+ (FirmwareFileUtils.BixBankForGdsFirmare * FirmwareFileUtils.BankSize)
										+ FirmwareFileUtils.BixOffsetInBankForGdsFirmware;
						}
						else if (nffHeader.FirmwwareType == FirmwareFileUtils.FirmwareType.IGT)
						{
								return FirmwareFileUtils.FileHeaderReservedBytes
										+ (FirmwareFileUtils.BixBankForIgtFirmare * FirmwareFileUtils.BankSize)
										+ FirmwareFileUtils.BixOffsetInBankForIgtFirmware;
						}
						else
						{
								throw new ApplicationException(@"Unkown firmware type: " + nffHeader.FirmwwareType.ToString());
						}
				}

		}
}
