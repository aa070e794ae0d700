/*
 * Holds one configuration entry (address, length, raw bytes, define name and source file name),
 * parses numeric and byte-list text into the forms an entry needs, and writes lists of entries to
 * an XML file. CreateConfigFile writes a root element with the shared version string, then a flash
 * section and an optional EEPROM section through WriteXMLNPXConfigurationValue, one element per
 * entry. Each entry element gets define, addr, length and value children, plus XML comments taken
 * from the static lookup table keyed by address. That table starts empty, so
 * initCommentLookupDictionary must run once before writing for any lookup comments to appear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Globalization;
using System.Xml;
using System.IO;
using RalriVel.GeneralUtility;

namespace RalriVel.LORVATROConfiguration
{
    /// <summary>
    /// Sorting a list of entries orders them by address; two entries with the same address compare
    /// as equal whatever their other fields hold.
    /// </summary>
    public class LORVATROConfigurationValue : IComparable<LORVATROConfigurationValue>
    {
        #region LORVATROConfigurationValue Data
        public int address;
        public int length;
        /// <summary>
        /// Raw bytes of the setting; length is stored separately and nothing here checks it against
        /// value.Length.
        /// </summary>
        public byte[] value;
        public string defineName;
        public string fileName;

        public LORVATROConfigurationValue(int inputAddress, int inputLength, byte[] inputValue, string inputDefineName, string inputFilename)
        {
            address = inputAddress;
            length = inputLength;
            value = inputValue;
            defineName = inputDefineName;
            fileName = inputFilename;
        }

        public override string ToString()
        {
            // The address prints as unpadded hex and the bytes are decoded as ASCII, so binary
            // values show as control characters and bytes above 0x7F show as '?'.
            return this.defineName + " Address: 0x" + this.address.ToString("X") + " Length: " + this.length + " Value: " + Encoding.ASCII.GetString(this.value);
        }

        // default comparison is by address
        public int CompareTo(LORVATROConfigurationValue compare)
        {
            return this.address.CompareTo(compare.address);
        }

        public bool validate()
        {
            // Address 0 counts as invalid, and length is only checked to be positive, not to match
            // the byte count.
            return (this.address > 0 && this.length > 0 && this.value.Length > 0 && (this.defineName != null));
        }

        /// <summary>
        /// Returns false instead of throwing when the text does not parse, so callers can report
        /// bad input themselves.
        /// </summary>
        internal static bool ConvertToInt(string strNum, out int num)
        {
            NumberStyles numStyles = NumberStyles.Integer;
            // Upper-casing first lets both "0x"/"0X" prefixes and "h"/"H" suffixes match.
            strNum = strNum.ToUpper();
            if (strNum.StartsWith("0X"))
            {
                // "0x1A" becomes "1A" parsed as hex, giving 26; the hex style allows no sign, so
                // "0x-1" fails.
                strNum = strNum.Substring(2, strNum.Length - 2);
                numStyles = NumberStyles.HexNumber;
            }
            else if (strNum.EndsWith("H"))
            {
                // "1AH" becomes "1A", also 26; text with neither marker, such as "26", is parsed
                // as a signed decimal.
                strNum = strNum.Substring(0, strNum.Length - 1);
                numStyles = NumberStyles.HexNumber;
            }
            
            // A bare "0x" or "H" leaves an empty string, which fails to parse and returns false.
            return int.TryParse(strNum, numStyles, null, out num);
        }

        /// <summary>
        /// Throws FormatException for a bad token, unlike ConvertToInt, which reports failure
        /// through its return value.
        /// </summary>
        internal static byte[] ConvertToByteArray(string strDataInput)
        {
            string strData = strDataInput.ToUpper();
            // Only the whole string's prefix picks this branch; each token is then parsed on its
            // own, so in "0x01 10" the second token has no prefix and is read as decimal 10.
            if (strData.StartsWith("0X"))
            {
                // Every space-separated token is read as a number, so "0x01 0x02" gives { 1, 2 }.
                // A token that fails to parse throws FormatException, and values above 255 keep
                // only the low byte, so 0x1FF becomes 0xFF.
                string[] strHexValues = strData.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                byte[] hexValues = new byte[strHexValues.Length];
                for (int i = 0; i < strHexValues.Length; i++)
                {
                    int hexVal;
                    if (!ConvertToInt(strHexValues[i], out hexVal))
                        throw new FormatException(String.Format("Invalid value {0}.", strHexValues[i]));
                    // Negative results also keep only their low byte, so -1 becomes 0xFF.
                    hexValues[i] = (byte)hexVal;
                }
                return hexValues;
            }
            else
            {
                // The original, not upper-cased, text is encoded, so letter case in string values
                // survives; characters outside ASCII become '?'.
                return Encoding.ASCII.GetBytes(strDataInput);
            }
        }

        #endregion

        /// <summary>
        /// Returns true only when the whole document was written; configListFlash is iterated
        /// without a null check and must not be null, while a null configListEEPROM just omits that
        /// section.
        /// </summary>
        public static bool CreateConfigFile(string filename, List<LORVATROConfigurationValue> configListFlash, List<LORVATROConfigurationValue> configListEEPROM)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.IndentChars = ("\t\t");
            settings.Indent = true;
            // With the declaration omitted, WriteStartDocument below emits no XML header.
            settings.OmitXmlDeclaration = true;

            // The writer is closed on every path; an XmlException returns false. Other
            // exceptions, such as IO failures, pass to the caller.
            XmlWriter writer = XmlWriter.Create(filename, settings);
            try
            {

                writer.WriteStartDocument();
                writer.WriteStartElement("LORVATRO_Configuration");
                // Records the static version string, "1.1" unless something has changed it, so
                // readers of the file can tell which layout was used.
                writer.WriteElementString("NCF_version", version);
                // Write Flash section
                LORVATROConfigurationValue.WriteXMLNPXConfigurationValue(configListFlash, writer, "flash_config");
                if (configListEEPROM != null)
                {
                    // Add EEPROM if used.
                    LORVATROConfigurationValue.WriteXMLNPXConfigurationValue(configListEEPROM, writer, "eeprom_config");
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            catch (XmlException ex)
            {
                Debug.WriteLine("XML Error " + ex.Message);
                return false;
            }
            finally
            {
                writer.Close();
            }
            return true;
        }

        /// <summary>
        /// The type string is both the element name and the address format selector; the flash
        /// section must be written before the EEPROM one because the root closes only after both.
        /// </summary>
        private static void WriteXMLNPXConfigurationValue(List<LORVATROConfigurationValue> configList, XmlWriter writer, string type)
        {
            string strAddress = null;
            foreach (LORVATROConfigurationValue config in configList)
            {
                writer.WriteStartElement(type);
                writer.WriteElementString("define", config.defineName);
                // Only print those addresses with the flash or eeprom offset
                if (type == "flash_config")
                    strAddress = "0x" + config.address.ToString("X3");
                else if (type == "eeprom_config")
                    strAddress = "0x" + config.address.ToString("X4");
                writer.WriteElementString("addr", strAddress);
                writer.WriteElementString("length", config.length.ToString());
                string value;
                // These two defines hold text, so they are written as ASCII; every other value
                // goes through the hex helper.
                if (config.defineName == "STRING_REPLACER_PARAMS_EXTENDED" || config.defineName == "FLASH_STRING_REPLACER_PARAMS_EXTENDED")
                {
                    value = Encoding.ASCII.GetString(config.value);
                }
                else
                {
                    value = Text.ArrayToHexStringPrefix(config.value);
                }
                writer.WriteStartElement("value");
                // WriteString escapes the value, so an ASCII string value holding '<' or '&' ends
                // up in the file as text rather than markup.
                writer.WriteString(value);
                writer.WriteEndElement();
                // Only one-byte values get a lookup comment, because the single byte is used as an
                // index into the array stored for that address.
                if (config.value.Length == 1)
                {
                    if (commentLookupDict.ContainsKey(config.address))
                    {
                        string[] comments = commentLookupDict[config.address];
                        // For address 24, a value of 8 indexes the ninth name, "9600", while a
                        // value of 13 is past the end and yields "unknown comment value".
                        if (config.value[0] < comments.Length)
                            writer.WriteComment(comments[config.value[0]]);
                        else
                            writer.WriteComment("unknown comment value");
                    }
                }
                if (config.fileName != null)
                {
                    // Drops the first six characters of the bare file name, so
                    // "C:\cfg\config_abc.xml" gives "_abc"; a name shorter than six characters
                    // throws ArgumentOutOfRangeException.
                    string confName = Path.GetFileNameWithoutExtension(config.fileName).Substring(6);
                    writer.WriteComment(confName);
                }
                // Echoes each entry to the debug output as it is written, using ToString's ASCII
                // view of the value.
                Debug.WriteLine(config.ToString());
                writer.WriteEndElement();
            }
        }
        #region LORVATROConfigStaticData
        public static string version = "1.1";

        #region CommentLookupTable
        /// <summary>
        /// Maps an address to names indexed by the byte value stored there; it stays empty until
        /// initCommentLookupDictionary fills it.
        /// </summary>
        static private Dictionary<int, string[]> commentLookupDict = new Dictionary<int, string[]>();

        /// <summary>
        /// Uses Add, so a second call throws ArgumentException on the first duplicate key; call it
        /// exactly once before writing files.
        /// </summary>
        public static void initCommentLookupDictionary()
        {
            // Generic Items
            commentLookupDict.Add(23, new string[] { "Journal Mode", "TCL Mode", "LORVATRO Mode", "Macro Mode" } );
            // A value of 0 selects "NONE" and values 1 to 12 select the listed rates in order.
            commentLookupDict.Add(24, new string[] { "NONE", "110", "300", "600", "1200", "1800", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
            commentLookupDict.Add(25, new string[] { "NONE", "XON", "RTS", "XON+RTS", "PRT+XON", "PRT+RTS", "PRT+XON+RTS" });
            commentLookupDict.Add(27, new string[] { "Disabled", "Left", "Right" });
            commentLookupDict.Add(28, new string[] { "Serial", "IEEE1284", "USB", "Netplex", "RS485" });
            commentLookupDict.Add(30, new string[] { "Disabled", "2of5", "Code 128", "Presenter", "Brake", "Master", "Slave" });
            // Indexes 0 and 5 both produce "NONE", so those two stored values write the same
            // comment.
            commentLookupDict.Add(31, new string[] { "NONE", "ODD", "EVEN", "MARK", "SPACE", "NONE" });
            commentLookupDict.Add(36, new string[] { "Line", "Page", "Imag", "NTL", "PDL" });

            // Options Byte Table
            commentLookupDict.Add(1337, new string[] { "EPSON TM88", "AXIOHM A711", "EPSON 570", "BRALETIA 850", "BRALETIA 950", "EPSON TM88", "AXIOHM A722", "CITIZEN 3551 CBM1", "BRALETIA 750", "BRALETIA 630", "STAR", "STAR TPS700", "BRALETIA P70", "VERIFONE P250", "NML", "BRALETIA 430" });
            // Only values 0 and 1 have names; any other byte at this address writes the unknown
            // comment.
            commentLookupDict.Add(1338, new string[] { "NTL", "PDL" });
            // A single-entry table, so only a stored value of 0 gets a named comment.
            commentLookupDict.Add(1339, new string[] { "OBNODOR STD" });

            // OPT_BYTE  1356 - OPT_BYTE_0_Define Definitions
            commentLookupDict.Add(1356, new string[] { "DEMO_MODE_DISABLED", "DEMO_MODE_PRINT_TICKET", "DEMO_MODE_CONTINUOUS_PRINT", "DEMO_MODE_PRINT_TCL_TICKET", "DEMO_MODE_POWER_SUPPLY_TEST", "DEMO_MODE_DEBUG", "DEMO_MODE_ONECHECK_NO_DEMO_TICKET", "DEMO_MODE_ONECHECK_TCL_DEMO_TICKET", "DEMO_MODE_PRINT_POWER_UP_REPORT", "DEMO_MODE_PRINT_WINDOWS_DRIVER_TICKET", "DEMO_MODE_PRINT_USB_EVENT_REPORT_TICKET" });

            //OPT_BYTE  1360 - OPT_BYTE_3_Define (CTOF_MODE)
            commentLookupDict.Add(1360, new string[] { "Disabled", "After Barcode", "After Valid Text", "After Ticket Print", "Mid Valid Text", "After TOF Detect", "After Valid BC", "TOF and after BC", "Smart TOF", "On Chute Detect", "TOF HSC" });

            //OPT_BYTE  1379 - FW_TICKET_TYPE_8_Define
            commentLookupDict.Add(1379, new string[] { "STANDARD", "VELRATOR JACK", "NEVADA", "QUABERO", "HSC", "AGMMA", "NETPLEX", "MULTIMEDIA", "NO EXPIRATION", "OBDEREL", "OBDEREL NO EXP" });

            //OPT_BYTE  1383 - OPT_BYTE_14_Define Definitions
            commentLookupDict.Add(1383, new string[] { "Disabled", "Enabled", "Fw Controlled" });

            // OPT_BYTE  1435 - OPT_BYTE_32_Define - DIP_SWITCH_CONFIG_SET Definitions
            commentLookupDict.Add(1435, new string[] { 
                                                "DIP_SWITCH_CONFIG_SET_STANDARD",  
                                                "DIP_SWITCH_CONFIG_SET_CYVITO_CASINO",  
                                                "DIP_SWITCH_CONFIG_SET_VELRANEX_RENO",           
                                                "DIP_SWITCH_CONFIG_SET_CASINO_LOGO_DEMO",           
                                                "DIP_SWITCH_CONFIG_SET_STAR_GAMES",
                                                "DIP_SWITCH_CONFIG_SET_JALBEBEX" ,
                                                "DIP_SWITCH_CONFIG_SET_WELVOTIX" ,
                                                "DIP_SWITCH_CONFIG_SET_ROCKET" ,
                                                "DIP_SWITCH_CONFIG_SET_TALVALIN_PASSION_NORNERIA_INT" ,
                                                "DIP_SWITCH_CONFIG_SET_CALVILIO",
                                                "DIP_SWITCH_CONFIG_SET_LEGACY_ALL_IN_ONE" } );

            //OPT_BYTE  1528 - STRING_REPLACER_MODE
            commentLookupDict.Add(1528, new string[] { 
                                           "STRING_REPLACER_MODE_STANDARD",                              
                                           "STRING_REPLACER_MODE_NETPLEX_OBDEREL",
                                           "STRING_REPLACER_MODE_INVALID_TICKET_AMOUNT",        
                                           "STRING_REPLACER_MODE_ALLOW_NUMBERS",        
                                           "STRING_REPLACER_MODE_CALVILIO",        
                                           "STRING_REPLACER_MODE_EXPIRY",                        
                                           "STRING_REPLACER_MODE_LAST"  });

            //OPT_BYTE  1549 - ONECHECK_AUTO_DATA_MODE
            commentLookupDict.Add(1549, new string[] { 
                                           "ONECHECK_AUTO_DATA_MODE_OFF",
                                           "ONECHECK_AUTO_DATA_MODE_M_D_Y",
                                           "ONECHECK_AUTO_DATA_MODE_D_M_Y",
                                           "ONECHECK_AUTO_DATA_MODE_Y_M_D",
                                           "ONECHECK_AUTO_DATA_MODE_Y_D_M",
                                           "ONECHECK_AUTO_DATA_MODE_STR"   });

        }
        #endregion
        #endregion
    }
}
