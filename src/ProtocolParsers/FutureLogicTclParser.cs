/*
 * Decodes a ticket printer's command protocol into named ProtocolMessage objects, each with an
 * optional field-by-field description. Host commands are framed as ^X|...|^ and printer replies as
 * *X|...|*. The constructor sets the parser name and calls InitProtocolMessageInfo, which pairs
 * each message name and sender with a regular expression and a creator delegate, then registers
 * every name with its enabled flag in AvailableMessageTypes. Each creator turns the matched bytes
 * into ASCII, usually splits them on both '|' and '^', checks the field count or byte length for
 * its command, and builds description text only when DetailsEnabled is set. Most creators return
 * null when the shape is wrong or an exception is thrown. The status-reply creator reads fixed
 * character positions and relies on GetAbnormalFlagsString and GetNameForStatusFlag to name each
 * set status bit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RalriVel.ProtocolParsers
{
    /// <summary>
    /// Future Logic Remote Parallel TCL Protocol Parser
    /// </summary>
    public class FutureLogicTclParser : ProtocolParser
    {
        #region Construction

        /// <summary>
        /// Used when no options are given: the details flag is passed as true and the visual flag
        /// as false to the two-argument constructor.
        /// </summary>
        public FutureLogicTclParser()
            : this(true, false)
        {
        }

        /// <summary>
        /// Passes both flags to the base parser, names this parser and then fills the message
        /// table, so the table exists as soon as the instance is built.
        /// </summary>
        public FutureLogicTclParser(bool enableDetails, bool enableVisual)
            : base(enableDetails, enableVisual)
        {
            // This name is passed as the first argument of every ProtocolMessage the creators
            // below return.
            Name = "FutureLogic TCL";
            InitProtocolMessageInfo();
        }

        /// <summary>
        /// Builds the list of known messages and registers them as available message types
        /// </summary>
        public override void InitProtocolMessageInfo()
        {
            // Each entry pairs a display name, the sending side, a regular expression over the
            // message text and the creator that decodes a match. In the patterns, '^', '|' and '*'
            // are escaped, so host commands read literally as ^X|...|^ and printer replies as
            // *X|...|*. Entries whose pattern is fixed text with no parameters use
            // BasicMessageCreator. A few creators serve two entries, such as the regular and
            // extended status replies, or the P and S forms of the version tag select.
            _protocolMessageDefs = new ProtocolMessageDefinition[]
            {
                new ProtocolMessageDefinition("Define template (^T)", ProtocolMessage.MsgSender.Host, "\\^T\\|[A-Za-z0-9 \\|\\$]*\\|\\^", new MessageCreator(CreateMessageDefineTemplate)),
                new ProtocolMessageDefinition("Define print region (^R)", ProtocolMessage.MsgSender.Host, "\\^R\\|[A-Za-z0-9 \\|\\$]*\\|\\^", new MessageCreator(CreateMessageDefinePrintRegion)),
                new ProtocolMessageDefinition("Print batch", ProtocolMessage.MsgSender.Host, "\\^P\\|[\\x20-\\x7E\\r\\n]*\\|\\^", new MessageCreator(CreateMessagePrintBatch)),
                new ProtocolMessageDefinition("Flush commands (all print jobs) (^F|A)", ProtocolMessage.MsgSender.Host, "\\^F\\|A\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Flush commands (current print job) (^F|C)", ProtocolMessage.MsgSender.Host, "\\^F\\|C\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Set communication params to parallel (^A|P)", ProtocolMessage.MsgSender.Host, "\\^A\\|P\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Set communication params (^A)", ProtocolMessage.MsgSender.Host, "\\^A\\|[0-9]+\\|[NE]\\|[87]\\|[XR\\+]\\|\\^", new MessageCreator(CreateMessageSetCommParams)),
                new ProtocolMessageDefinition("Set paper specs (^L)", ProtocolMessage.MsgSender.Host, "\\^L\\|[0-9A-Za-z]+\\|[0-9]+\\|\\^", new MessageCreator(CreateMessageSetPaperSpecs)),
                new ProtocolMessageDefinition("Select printer operation mode (online) (^O|C)", ProtocolMessage.MsgSender.Host, "\\^O\\|C\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Select printer operation mode (on demand) (^O|D)", ProtocolMessage.MsgSender.Host, "\\^O\\|D\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Select printer operation mode (auto demand) (^O|d)", ProtocolMessage.MsgSender.Host, "\\^O\\|d\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Library management command (^l)", ProtocolMessage.MsgSender.Host, "\\^l\\|[A-Za-z0-9\\x00 \\|\\$]*\\|\\^", new MessageCreator(CreateMessageLibraryManagement)),
                new ProtocolMessageDefinition("Inventory poll reponse (*lI)", ProtocolMessage.MsgSender.Printer, "\\*lI\\|[^\\|]*\\|\\*", new MessageCreator(CreateMessageInventoryPollResponse)),
                new ProtocolMessageDefinition("Condensed inventory poll response", ProtocolMessage.MsgSender.Printer, "--------------------\\r\\nLI5 [Tt]emplates: [0-9a-zA-Z, ]*\\r\\n", new MessageCreator(CreateMessageCondensedInventoryPollResponse)),
                new ProtocolMessageDefinition("Clear error status (not including paper jam) (^C)", ProtocolMessage.MsgSender.Host, "\\^C\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Clear error status (paper jam) (^C|j)", ProtocolMessage.MsgSender.Host, "\\^C\\|j\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Obtain CRC (^G)", ProtocolMessage.MsgSender.Host, "\\^G\\|.{6}\\|\\^", new MessageCreator(CreateMessageObtainCRC)),
                new ProtocolMessageDefinition("CRC response", ProtocolMessage.MsgSender.Printer, "\\*G\\|.{2}\\|\\*", new MessageCreator(CreateMessageCRCResponse)),
                new ProtocolMessageDefinition("Request printer status (regular) (^S)", ProtocolMessage.MsgSender.Host, "\\^S\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Request printer status (extended) (^Se)", ProtocolMessage.MsgSender.Host, "\\^Se\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Request printer status (extended) (ENQ)", ProtocolMessage.MsgSender.Host, "\u0005", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Status response", ProtocolMessage.MsgSender.Printer, "\\*S\\|0\\|[^\\*\\|\\^~]{9}\\|[\\x40-\\x7F]\\|[\\x40-\\x7F]\\|[\\x40-\\x7F]\\|P[\\x20-\\x7E]\\|\\*", new MessageCreator(CreateMessageStatusResponse)),
                new ProtocolMessageDefinition("Status response (extended)", ProtocolMessage.MsgSender.Printer, "\\*S\\|0\\|[^\\*\\|\\^~]{9}\\|[\\x40-\\x7F]\\|[\\x40-\\x7F]\\|[\\x40-\\x7F]\\|[\\x40-\\x7F]\\|[\\x40-\\x7F]\\|P[\\x20-\\x7E]\\|\\*", new MessageCreator(CreateMessageStatusResponse)),
                new ProtocolMessageDefinition("Historical data (^h)", ProtocolMessage.MsgSender.Host, "\\^h\\|[SUm=0-9\\|]*\\|\\^", new MessageCreator(CreateMessageHistoricalData)),
                new ProtocolMessageDefinition("Historical data reply (*h)", ProtocolMessage.MsgSender.Printer, "\\*h\\|mm:[0-9]{8}\\|\\*", new MessageCreator(CreateMessageHistoricalDataResponse)),
                new ProtocolMessageDefinition("Beep (buzzer on) (^b|1)", ProtocolMessage.MsgSender.Host, "\\^b\\|1\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Beep (buzzer off) (^b|0)", ProtocolMessage.MsgSender.Host, "\\^b\\|0\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Paper cut (full) (^c|f)", ProtocolMessage.MsgSender.Host, "\\^c\\|f\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Paper cut (partial) (^c|p)", ProtocolMessage.MsgSender.Host, "\\^c\\|p\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Feed paper (^f)", ProtocolMessage.MsgSender.Host, "\\^f\\|[IR0-9\\|\\-]*\\|\\^", new MessageCreator(CreateMessageFeedPaper)),
                new ProtocolMessageDefinition("Enter journal mode (^j)", ProtocolMessage.MsgSender.Host, "\\^j\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Reset printer (^r)", ProtocolMessage.MsgSender.Host, "\\^r\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Low power standby mode (^s)", ProtocolMessage.MsgSender.Host, "\\^s\\|[GADEO0-9\\|]*\\|\\^", new MessageCreator(CreateMessageLowPower)),
                new ProtocolMessageDefinition("Adjust print darkness (^tavg)", ProtocolMessage.MsgSender.Host, "\\^tavg\\|[\\+\\-]\\|[0-9]{1,2}\\|%\\|\\^", new MessageCreator(CreateMessageAdjustPrintDarkness)),
                new ProtocolMessageDefinition("Flash transfer (^z|$)", ProtocolMessage.MsgSender.Host, "\\^z\\|\\$\\|\\^", new MessageCreator(BasicMessageCreator)),
                new ProtocolMessageDefinition("Ticket package version tag select (^z|V|P)", ProtocolMessage.MsgSender.Host, "\\^z\\|V\\|P\\|[\\x20-\\x7E]{7}\\|\\^", new MessageCreator(CreateMessageTicketPackageVersionTagSelect)),
                new ProtocolMessageDefinition("Ticket package version tag select (^z|V|S)", ProtocolMessage.MsgSender.Host, "\\^z\\|V\\|S\\|[[UT]\\|\\^", new MessageCreator(CreateMessageTicketPackageVersionTagSelect)),
                new ProtocolMessageDefinition("Select dynamic power limit values (^z|P)", ProtocolMessage.MsgSender.Host, "\\^z\\|P\\|[1-7]\\|\\^", new MessageCreator(CreateMessageSetDynamicPowerLimitValues)),
                new ProtocolMessageDefinition("Enable/disable automatic paper loading (^z|A)", ProtocolMessage.MsgSender.Host, "\\^z\\|A\\|[01]\\|\\^", new MessageCreator(CreateMessageAutomaticPaperLoading)),
                new ProtocolMessageDefinition("Select extended sensor modes (^z|S)", ProtocolMessage.MsgSender.Host, "\\^z\\|S\\|[01]\\|\\^", new MessageCreator(CreateMessageSelectExtendedSensorModes)),
                new ProtocolMessageDefinition("Select default printer language (^z|L)", ProtocolMessage.MsgSender.Host, "\\^z\\|L\\|[TJ]\\|\\^", new MessageCreator(CreateMessageSelectDefaultPrinterLanguage)),
                new ProtocolMessageDefinition("Cutter setup parameters (^z|c)", ProtocolMessage.MsgSender.Host, "\\^z\\|c\\|[0-9]{1,3}\\|\\^", new MessageCreator(CreateMessageCutterSetupParameters)),
                new ProtocolMessageDefinition("Set paper low level counter (^z|D)", ProtocolMessage.MsgSender.Host, "\\^z\\|D\\|[0-9]{1,2}\\|\\^", new MessageCreator(CreateMessageSetPaperLowLevelCounter))
            };

            // Register every message type
            AvailableMessageTypes.Clear();
            // The registry is cleared first so that calling this method again registers the
            // current set of names from scratch; each name is stored with its definition's Enabled
            // value.
            foreach (ProtocolMessageDefinition def in _protocolMessageDefs)
                AvailableMessageTypes.Add(def.Name, def.Enabled);
        }

        #endregion

        #region FutureLogic specific messages

        /// <summary>
        /// Decodes ^T. The template ID, the first parameter, is appended to the message title
        /// whether or not details are on; the remaining parameters are listed only when
        /// DetailsEnabled is set.
        /// </summary>
        private ProtocolMessage CreateMessageDefineTemplate(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            // The creator works on a string made from the length bytes starting at offset, so the
            // indexes below count from the start of the message, not from the start of the buffer.
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();
            string template_id = "";

            try
            {
                // Format msg_data is expected to look like (per PDF doc): "^T|T_id|targ_mem|t_dim_da|t_dim_pa|pr#1|"pr#2"....|pr#n|^"
                //  1          2      3      4        5       6..(n-1)   n    n+1
                string[] fields = msg_data.Split(new char[] { '|', '^' });
                // Splitting on both '|' and '^' gives an empty first field, the command letter,
                // the parameters and two trailing empty fields, so n parameters yield n+4 fields.
                // For "^T|a|b|c|^" that is 7 fields, with a in fields[2]. Five or more fields
                // means at least one parameter is present.
                if (fields.Length >= 5)
                {
                    template_id = fields[2];
                    // With details off, desc stays null and the message carries no description,
                    // but the title still gets the template ID.
                    if (DetailsEnabled)
                    {
                        // Template ID
                        sDesc.AppendFormat("t_id:\t\t{0}{1}", fields[2], LINE_END);

                        // Target memory location?
                        sDesc.AppendFormat("targ_mem:\t{0}{1}", fields[3], LINE_END);

                        // dimensions of template (data area)
                        sDesc.AppendFormat("t_dim_da:\t{0}{1}", fields[4], LINE_END);

                        // With exactly five fields, fields[3] and fields[4] are the trailing empty
                        // strings, so the lines above print blank values; only a sixth field adds
                        // the paper-area dimension and the print regions.
                        if (fields.Length > 5)
                        {
                            // dimensions of template (paper area)
                            sDesc.AppendFormat("t_dim_pa:\t{0}{1}", fields[5], LINE_END);

                            // Paper related data, dimensions of the each print region template
                            for (int i = 6; i < fields.Length - 2; i++)
                            {
                                // The loop stops before the two trailing empty fields and numbers
                                // regions from 1. For "^T|id|m|da|pa|r1|r2|^" there are 10 fields,
                                // so i runs 6 and 7 and prints pr#1 as r1 and pr#2 as r2.
                                sDesc.AppendFormat("pr#{0}:\t\t{1}{2}", i - 5, fields[i], LINE_END);
                            }
                        }

                        // Convert for display
                        desc = sDesc.ToString();
                    }
                }
                else
                {
                    // Too few fields means the text cannot be read as a template definition; the
                    // null result reports the failure to the caller after a debug trace.
                    System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageDefineTemplate -> failed, not enough fields: {0}", msg_data));
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading fields is also turned into a null result instead of
                // being passed on.
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageDefineTemplate -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, String.Format("{0} - {1}", msgName, template_id), sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes ^R in two shapes: a full region definition with fifteen parameters, or a
        /// two-parameter delete form. The region ID goes into the title either way.
        /// </summary>
        private ProtocolMessage CreateMessageDefinePrintRegion(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();
            string region_id = "";

            try
            {
                // Format msg_data is expected to look like (per PDF doc): "^R|r_id n=1|targ_mem q=1|da_start g=0|pa_start b=1|da_length f=0|pa_length a=4|unused1 1|rot s=4|just t=5|obj_id u=1|mul_1 v=0|mul_2 w=0|attr1 x=0|attr2 y=0|attr3 z=11|^"
                //  1          2           3             4             5                 6             7           8        9          10            11           12           13           14           15           16           17
                string[] fields = msg_data.Split(new char[] { '|', '^' });
                // Nineteen fields means fifteen parameters under the n+4 rule, mapped in order to
                // fields[2] through fields[16].
                if (fields.Length == 19)
                {
                    region_id = fields[2];
                    if (DetailsEnabled)
                    {
                        sDesc.AppendFormat("r_id:\t\t{0}{1}", fields[2], LINE_END);
                        sDesc.AppendFormat("targ_mem:\t{0}{1}", fields[3], LINE_END);
                        sDesc.AppendFormat("da_start:\t{0}{1}", fields[4], LINE_END);
                        sDesc.AppendFormat("pa_start:\t{0}{1}", fields[5], LINE_END);
                        sDesc.AppendFormat("da_len:\t{0}{1}", fields[6], LINE_END);
                        sDesc.AppendFormat("pa_len:\t{0}{1}", fields[7], LINE_END);
                        sDesc.AppendFormat("unused1:\t{0}{1}", fields[8], LINE_END);
                        sDesc.AppendFormat("rot:\t\t{0}{1}", fields[9], LINE_END);
                        sDesc.AppendFormat("just:\t\t{0}{1}", fields[10], LINE_END);
                        sDesc.AppendFormat("obj_id:\t{0}{1}", fields[11], LINE_END);
                        sDesc.AppendFormat("mul_1:\t\t{0}{1}", fields[12], LINE_END);
                        sDesc.AppendFormat("mul_2:\t\t{0}{1}", fields[13], LINE_END);
                        sDesc.AppendFormat("obj_att:\t{0}{1}", fields[14], LINE_END);
                        sDesc.AppendFormat("pr_att:\t{0}{1}", fields[15], LINE_END);
                        sDesc.AppendFormat("pr_data:\t{0}{1}", fields[16], LINE_END);

                        // Convert for display
                        desc = sDesc.ToString();
                    }
                }
                else if ((fields.Length == 6) && (fields[3] == "DR"))
                {
                    // The delete form "^R|id|DR|^" splits into six fields with DR in fields[3]. It
                    // matches the same pattern as a definition, so the title is renamed here to
                    // tell the two apart.
                    msgName = "Delete print region (^R)";
                    region_id = fields[2];
                    if (DetailsEnabled)
                    {
                        // A region ID of "$" addresses every region at once.
                        if (region_id == "$")
                            sDesc.Append("Delete all regions");
                        else
                            sDesc.AppendFormat("Delete region: {0}", fields[2]);

                        // Convert for display
                        desc = sDesc.ToString();
                    }
                }
                else
                {
                    // Any other field count is rejected, and so is a two-parameter message whose
                    // second value is not DR.
                    System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageDefinePrintRegion -> failed, not enough fields: {0}", msg_data));
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageDefinePrintRegion -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, String.Format("{0} - {1}", msgName, region_id), sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes ^P, a print job that names a template, a copy count and then one data string per
        /// print region; the template ID goes into the title.
        /// </summary>
        private ProtocolMessage CreateMessagePrintBatch(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();
            string template_id = "";

            try
            {
                // Format msg_data is expected to look like (per PDF doc): "^P|temp_ID|copies|pr1_data|pr2_data|...|prn_data|^"
                //  1          2   3     4         5           6         n+2
                string[] fields = msg_data.Split(new char[] { '|', '^' });
                // Six fields is the minimum under the n+4 rule: a template ID and a copy count,
                // with no region data required.
                if (fields.Length >= 6)
                {
                    template_id = fields[2];
                    if (DetailsEnabled)
                    {
                        sDesc.AppendFormat("temp_id:\t{0}{1}", fields[2], LINE_END);
                        sDesc.AppendFormat("copies:\t{0}{1}", fields[3], LINE_END);

                        // Paper Region data
                        for (int i = 4; i < (fields.Length-2); i++)
                        {
                            // Two extra chars are embedded in Print Region data used to reset the print data. It's truncated for display
                            if (fields[i].Length >= 2) // On rare occasions, I saw the PR data empty
                                if ((fields[i][0] == '\r') && (fields[i][1] == '\n'))
                                    fields[i] = fields[i].Substring(2);
                            // For "^P|t|1|\r\nabc|^" the split gives 7 fields, so the loop runs
                            // once with i = 4 and prints pr1_data as "abc" after the leading CR LF
                            // is dropped. Data shorter than two characters is shown unchanged.
                            sDesc.AppendFormat("pr{0}_data:\t\"{1}\"{2}", i - 3, fields[i], LINE_END);
                        }

                        // Convert for display
                        desc = sDesc.ToString();
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessagePrintBatch -> failed, not enough fields: {0}", msg_data));
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessagePrintBatch -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, String.Format("{0} - {1}", msgName, template_id), sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes the parameterised ^A form: a baud-rate index, parity, data bits and handshake.
        /// The parallel form ^A|P|^ is a separate fixed entry with its own pattern.
        /// </summary>
        private ProtocolMessage CreateMessageSetCommParams(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();

            try
            {
                string[] fields = msg_data.Split(new char[] { '|', '^' });
                // Eight fields is exactly four parameters under the n+4 rule.
                if (fields.Length == 8)
                {
                    if (DetailsEnabled)
                    {
                        // Index 0 is empty, so the parsed index maps straight to a rate: 8 gives
                        // 9600 and 11 gives 57600.
                        string[] baudRates = { "", "110", "300", "600", "1200", "1800", "2400", "4800", "9600", "19200", "38400", "57600" };
                        Dictionary<string, string> handshake = new Dictionary<string, string>();
                        handshake.Add("X", "XON/XOFF");
                        handshake.Add("R", "RTS hardware");
                        handshake.Add("+", "XON/XOFF+RTS");

                        // The pattern allows any number of digits. A value above 11 throws when it
                        // indexes the table, and the catch below turns that into a null result.
                        // This lookup runs only when details are on.
                        sDesc.AppendFormat("baud_rate:\t{0} ({1}){2}", fields[2], baudRates[int.Parse(fields[2])], LINE_END);
                        sDesc.AppendFormat("parity:\t{0}{1}", fields[3], LINE_END);
                        sDesc.AppendFormat("data_bits:\t{0}{1}", fields[4], LINE_END);
                        // The pattern limits the handshake character to X, R or +, the three keys
                        // defined above.
                        sDesc.AppendFormat("handshake:\t{0} ({1}){2}", fields[5], handshake[fields[5]], LINE_END);

                        // Convert for display
                        desc = sDesc.ToString();
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageSetCommParams -> failed, not enough fields: {0}", msg_data));
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageSetCommParams -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes ^L, which carries a paper stock type code and an index-to-top-of-form value.
        /// </summary>
        private ProtocolMessage CreateMessageSetPaperSpecs(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();

            try
            {
                // Format msg_data is expected to look like: "^L|Media_Type|tof|^"
                //  1          2    3     4 
                string[] fields = msg_data.Split(new char[] { '|', '^' });
                // Six fields holds the two parameters of "^L|type|tof|^".
                if (fields.Length == 6)
                {
                    if (DetailsEnabled)
                    {
                        // Set Printer Media Type
                        Dictionary<string, string> stockType = new Dictionary<string, string>();
                        stockType.Add("C", "Continuous paper");
                        stockType.Add("2C", "Continuous 2-ply paper");
                        stockType.Add("Cl", "Continuous label stock");
                        stockType.Add("F", "Black mark indexed labels");
                        stockType.Add("2F", "Black mark indexed 2-ply paper");
                        stockType.Add("Fp", "Black mark indexed paper");

                        // The pattern admits any alphanumeric stock code, but only the six above
                        // are in the map. With details on, any other code throws
                        // KeyNotFoundException and the catch turns that into a null result.
                        sDesc.AppendFormat("stock_type:\t{0} ({1}){2}", fields[2], stockType[fields[2]], LINE_END);
                        sDesc.AppendFormat("idx_to_tof:\t{0}{1}", fields[3], LINE_END);

                        // Convert for display
                        desc = sDesc.ToString();
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageSetPaperSpecs -> failed, not enough fields: {0}", msg_data));
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageSetPaperSpecs -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes ^l. The function code in fields[2] picks the layout: D needs at least four
        /// parameters and A at least five. Any other code, or a shorter message, returns null even
        /// with details off. The code is appended to the title.
        /// </summary>
        private ProtocolMessage CreateMessageLibraryManagement(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();

            string lib_funct = "";

            try
            {
                string[] fields = msg_data.Split(new char[] { '|', '^' });
                // At least five fields means the function code itself is present.
                if (fields.Length >= 5)
                {
                    // Stored outside the details check because the title uses it.
                    lib_funct = fields[2];
                    if (DetailsEnabled)
                        sDesc.AppendFormat("lib_funct:\t{0}{1}", lib_funct, LINE_END);

                    // Check if Deletion or Download
                    if (lib_funct == "D" && fields.Length >= 8)
                    {
                        if (DetailsEnabled)
                        {
                            sDesc.AppendFormat("mem:\t\t{0}{1}", fields[3], LINE_END);
                            sDesc.AppendFormat("obj_id:\t{0}{1}", fields[4], LINE_END);
                            sDesc.AppendFormat("mem_req:\t{0}{1}", fields[5], LINE_END);
                        }
                    }
                    else if (lib_funct == "A" && fields.Length >= 9)
                    {
                        if (DetailsEnabled)
                        {
                            sDesc.AppendFormat("mem:\t\t{0}{1}", fields[3], LINE_END);
                            sDesc.AppendFormat("obj_id:\t{0}{1}", fields[4], LINE_END);
                            sDesc.AppendFormat("ld_file_size:\t{0}{1}", fields[5], LINE_END);
                            sDesc.AppendFormat("object_data:\tnot shown{0}", LINE_END);
                        }
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageLibraryManagement -> failed, unknown lib_funct: {0} for {1}", lib_funct, msg_data));
                        return null;
                    }

                    // Convert for display
                    if (DetailsEnabled)
                        desc = sDesc.ToString();
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageLibraryManagement -> failed");
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageLibraryManagement -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, string.Format("{0} - {1}", msgName, lib_funct), sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes ^G by reading raw bytes at fixed positions rather than splitting text. "^G|"
        /// fills bytes 0-2, so bytes 3-6 hold a big-endian 32-bit start address and bytes 7-8 hold
        /// a big-endian 16-bit seed. Nothing is read when details are off.
        /// </summary>
        private ProtocolMessage CreateMessageObtainCRC(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();

            try
            {
                if (DetailsEnabled)
                {
                    // ^Gx...x|
                    uint startAddr = ((uint)data[offset + 3]) << 24;
                    // For bytes 00 01 02 03 the address becomes 0x00010203.
                    startAddr |= ((uint)data[offset + 4]) << 16;
                    startAddr |= ((uint)data[offset + 5]) << 8;
                    startAddr |= ((uint)data[offset + 6]);

                    // Seed bytes 12 34 give 0x1234, shown as 1234h.
                    ushort seed = (ushort)(((ushort)data[offset + 7]) << 8);
                    seed |= (ushort)data[offset + 8];

                    // X4 pads the value to at least four hex digits but does not cut longer
                    // values, so 0x00010203 prints as 10203h.
                    sDesc.AppendFormat("start address:\t{0}{1}", String.Format("{0:X4}h", startAddr), LINE_END);
                    sDesc.AppendFormat("seed:\t\t\t{0}{1}", String.Format("{0:X4}h", seed), LINE_END);
                    desc = sDesc.ToString();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageObtainCRC -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes the *G reply, whose two value bytes sit at positions 3 and 4, right after "*G|".
        /// </summary>
        private ProtocolMessage CreateMessageCRCResponse(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;

            try
            {
                // Unlike the address and seed of ^G, this value is little-endian: byte 3 is the
                // low byte, so bytes 34 12 show as CRC: 1234h.
                if (DetailsEnabled)
                {
                    // *Gx|Lx|0x|*
                    int val = data[offset + 4] << 8;
                    val |= data[offset + 3];
                    desc = string.Format("CRC: {0:X4}h{1}", val, LINE_END);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageCRCResponse -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes ^h; the function code in fields[2] is appended to the title.
        /// </summary>
        private ProtocolMessage CreateMessageHistoricalData(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();
            string fLabel = "";

            try
            {
                string[] fields = msg_data.Split(new char[] { '|', '^' });
                // The code is read before the count check, so text with fewer than three fields
                // throws and the catch returns null.
                fLabel = fields[2];
                // One parameter (five fields) is accepted for any code; two parameters (six
                // fields) are accepted only when the code is U, whose second parameter is shown as
                // hsub.
                if ((fields.Length == 5) || ((fields.Length == 6) && (fLabel == "U")))
                {
                    if (DetailsEnabled)
                    {
                        sDesc.AppendFormat("h_func:\t{0}{1}", fLabel, LINE_END);

                        // ^hU|x|m~ (not supported) / ^h-sub-|*-sub-|^
                        if (fLabel == "U")
                            sDesc.AppendFormat("hsub:\t\t{0}{1}", fields[3], LINE_END);

                        // Convert for display
                        desc = sDesc.ToString();
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageHistoricalData -> failed, not enough fields: {0}", msg_data));
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageHistoricalData -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, String.Format("{0} - {1}", msgName, fLabel), sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes the *h reply. Only '|' splits it here, since '*' is not a separator:
        /// "*h|mm:12345678|*" gives "*h", the counter text and "*", which is three fields, with the
        /// text in fields[1].
        /// </summary>
        private ProtocolMessage CreateMessageHistoricalDataResponse(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();

            try
            {
                string[] fields = msg_data.Split(new char[] { '|', '^' });
                if (fields.Length == 3)
                {
                    if (DetailsEnabled)
                    {
                        sDesc.AppendFormat("{0}{1}", fields[1], LINE_END);

                        // Convert for display
                        desc = sDesc.ToString();
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageHistoricalDataResponse -> failed, not enough fields: {0}", msg_data));
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageHistoricalDataResponse -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes ^f with a feed spec and an optional repeat count. A one-parameter message still
        /// prints an empty fd_repeat line.
        /// </summary>
        private ProtocolMessage CreateMessageFeedPaper(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();

            try
            {
                // Format msg_data is expected to look like: "^f|IF|^" or "^f|-1|1|^"
                //  1          2   3    4
                string[] fields = msg_data.Split(new char[] { '|', '^' });
                // Five or six fields means one or two parameters: "^f|R|^" gives five and
                // "^f|-1|1|^" gives six, with the repeat count in fields[3].
                if ((fields.Length == 5) || (fields.Length == 6))
                {
                    if (DetailsEnabled)
                    {
                        sDesc.AppendFormat("fd_spec:\t{0}{1}", fields[2], LINE_END);

                        if (fields.Length == 6)
                            sDesc.AppendFormat("fd_repeat:\t{0}{1}", fields[3], LINE_END);
                        else
                            sDesc.AppendFormat("fd_repeat:\t{0}", LINE_END);

                        // Convert for display
                        desc = sDesc.ToString();
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageFeedPaper -> failed, not enough fields: {0}", msg_data));
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageFeedPaper -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes ^s with a command letter and an optional sleep time; the command letter is
        /// appended to the title.
        /// </summary>
        private ProtocolMessage CreateMessageLowPower(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();
            string s_cmd = "";

            try
            {
                // Format msg_data is expected to look like: "^s|G|^" or "^s|D|5|^"
                //  1          2    3    4
                string[] fields = msg_data.Split(new char[] { '|', '^' });
                // Read before the count check, so fewer than three fields throws and the catch
                // returns null.
                s_cmd = fields[2];
                // Five fields for "^s|G|^"; six fields for "^s|D|5|^", with the time in fields[3].
                if ((fields.Length == 5) || (fields.Length == 6))
                {
                    if (DetailsEnabled)
                    {
                        sDesc.AppendFormat("s_cmd:\t\t{0}{1}", s_cmd, LINE_END);

                        if (fields.Length == 6)
                            sDesc.AppendFormat("sleep_time:\t{0}{1}", fields[3], LINE_END);
                        else
                            sDesc.AppendFormat("sleep_time:\t{0}", LINE_END);

                        // Convert for display
                        desc = sDesc.ToString();
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageLowPower -> failed, not enough fields: {0}", msg_data));
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageLowPower -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, string.Format("{0} - {1}", msgName, s_cmd), sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes ^tavg: a sign, a one- or two-digit percentage, then a literal % field.
        /// </summary>
        private ProtocolMessage CreateMessageAdjustPrintDarkness(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();

            try
            {
                // Format msg_data is expected to look like: "^tavg|+|10|%|^"
                //  1            2   3  4 5
                string[] fields = msg_data.Split(new char[] { '|', '^' });
                // Seven fields is three parameters: "^tavg|+|10|%|^" puts + in fields[2], 10 in
                // fields[3] and % in fields[4], which is not shown.
                if (fields.Length == 7)
                {
                    if (DetailsEnabled)
                    {
                        sDesc.AppendFormat("adj:\t\t{0}{1}", fields[2], LINE_END);
                        sDesc.AppendFormat("adj_percent:\t{0}{1}", fields[3], LINE_END);

                        // Convert for display
                        desc = sDesc.ToString();
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageAdjustPrintDarkness -> failed, not enough fields: {0}", msg_data));
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageAdjustPrintDarkness -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes the *lI inventory reply and shows its middle text as one block.
        /// </summary>
        private ProtocolMessage CreateMessageInventoryPollResponse(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();

            try
            {
                // ^*IL5 Templates:  01,02|*^
                string[] fields = msg_data.Split(new char[] { '|', '^' });
                // '*' is not a separator, so a well-formed reply splits into "*lI", the data and
                // "*". The pattern bars '|' from the data but not '^'; a '^' there raises the
                // count past three and the method returns null.
                if (fields.Length == 3)
                {
                    if (DetailsEnabled)
                    {
                        sDesc.AppendFormat("data:{0}{1}{2}", LINE_END, fields[1], LINE_END);

                        // Convert for display
                        desc = sDesc.ToString();
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageInventoryPollResponse -> failed, not enough fields: {0}", msg_data));
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageInventoryPollResponse -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes the dashed-line inventory reply. There are no fields to check, so with details
        /// on the whole matched text becomes the description, and this method never returns null.
        /// </summary>
        private ProtocolMessage CreateMessageCondensedInventoryPollResponse(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            // "--------------------\r\nLI5 Templates: 0x01, 0x02\r\n"

            // Create the message
            if (DetailsEnabled)
                return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, ByteArrayToAsciiString(data, offset, length));
            else
                return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, null);
        }

        /// <summary>
        /// Decodes the *S status reply by fixed character positions instead of splitting. The short
        /// form carries three flag characters in 25 characters; the extended form adds two more and
        /// is 29 long. Any other length returns null. The title always shows the raw flag
        /// characters, plus the bracketed names from GetAbnormalFlagsString when any flag bit is
        /// set; the per-bit table is built only when details are on.
        /// </summary>
        private ProtocolMessage CreateMessageStatusResponse(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            // data length = 25 (without ..|{5}|{6}) | data length = 29 (with ..|{5}|{6}) | all other lengths are invalid

            // Bit fields: http://en.wikipedia.org/wiki/Bit_field
            // http://www.codeproject.com/KB/cs/Bit_Manipulation_Tutorial.aspx

            StringBuilder sDesc = new StringBuilder();
            string msg_data = null;
            string msg_data_raw = ByteArrayToAsciiString(data, offset, length);
            // Slots 1-5 hold flag bytes 1-5 so indexes match flag numbers. Slot 0 stays zero, and
            // in the short form slots 4 and 5 stay zero as well, so they add no names to the
            // abnormal list.
            byte[] status = new byte[6];
            string s_flags = "";
            string flags_Desc = "";
            bool valid = true;
            bool extended = false;
            string sSoftVer;
            string sTempNum;

            // Short form layout: "*S|0|" fills 0-4, the nine-character software version fills
            // 5-13, flags sit at 15, 17 and 19, then P at 21 and the template number at 22,
            // closing at 24. The extended form puts flags 4 and 5 at 21 and 23, which shifts the
            // template number to 26.
            if (msg_data_raw.Length == 25)
                extended = false;
            else if (msg_data_raw.Length == 29)
                extended = true;
            else
                valid = false;

            if (valid)
            {
                // The pattern limits each flag character to 0x40-0x7F, so bit 6 is always set and
                // only bits 0-5 carry status; those are the bits checked below.
                status[1] = (byte)msg_data_raw[15]; // Abnormal flags bytes
                status[2] = (byte)msg_data_raw[17]; // ..
                status[3] = (byte)msg_data_raw[19]; // ..

                try
                {
                    if (extended)
                    {
                        status[4] = (byte)msg_data_raw[21];
                        status[5] = (byte)msg_data_raw[23];
                        sTempNum = msg_data_raw.Substring(26, 1);
                    }
                    else
                    {
                        sTempNum = msg_data_raw.Substring(22, 1);
                    }

                    // Flags 1-3 go into s_flags whether or not details are on, and in the
                    // extended form flags 4 and 5 follow them.
                    s_flags += (char)status[1];
                    s_flags += (char)status[2];
                    s_flags += (char)status[3];
                    if (extended)
                    {
                        s_flags += (char)status[4];
                        s_flags += (char)status[5];
                    }

                    // Characters 5-13 are the nine-character field that the pattern requires right
                    // after "*S|0|".
                    sSoftVer = msg_data_raw.Substring(5, 9);
                    // Computed even with details off because the title uses it. For flags "B@@",
                    // the first byte 0x42 has bit 1 set, so the title ends with the bracketed name
                    // HEAD. When no bit is set, the result is empty and the title shows only the
                    // flag characters.
                    flags_Desc = GetAbnormalFlagsString(status);

                    if (DetailsEnabled)
                    {
                        sDesc.AppendFormat("soft_ver:\t{0}{1}", sSoftVer, LINE_END);
                        sDesc.AppendFormat("status_flags:\t{0}{1}", s_flags, LINE_END);
                        sDesc.AppendFormat("temp_numb:\t{0}{1}", sTempNum, LINE_END);
                        sDesc.Append(LINE_END);

                        // All five flags are listed in both forms; in the short form every bit of
                        // flags 4 and 5 shows as 0.
                        for (int i = 1; i <= 5; i++)
                        {
                            sDesc.AppendFormat("{0}Status flag {1}{2}", LINE_END, i, LINE_END);
                            sDesc.AppendFormat("-------------{0}", LINE_END);
                            // Bits 5 down to 0 are listed, as GetAbnormalFlagsString checks them.
                            for (int j = 5; j >= 0; j--)
                            {
                                string s = String.Format("{0}:\t", GetNameForStatusFlag(i, j));
                                // s already ends in ":\t", so names of four characters or fewer
                                // leave s shorter than 7 and get a second tab to line up with
                                // longer names: "HEAD:\t" gains one, "PAPER:\t" does not.
                                if (s.Length < 7) s += "\t"; // align output

                                // For example, a flag byte of 0x44 shows 1 for bit 2 and 0 for
                                // bits 0, 1, 3, 4 and 5.
                                sDesc.AppendFormat("Bit {0} - {1} {2}{3}", j, s, ((status[i] >> j) & 0x01), LINE_END);
                            }
                        }
                        // msg_data stays null when details are off, so the message is then created
                        // without a description.
                        msg_data = sDesc.ToString();
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageStatusResponse -> failed, exception = " + ex.ToString());
                    return null;
                }
            }

            // Validate
            if (!valid)
            {
                // Reached only for a length other than 25 or 29, since the try block above was
                // skipped.
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageStatusResponse -> failed parsing.");
                return null;
            }

            // Create the message
            if (flags_Desc != "")
                return new ProtocolMessage(this.Name, String.Format("{0} ({1}) - {2}", msgName, s_flags, flags_Desc), sender, data, offset, length, msg_data);
            else
                return new ProtocolMessage(this.Name, String.Format("{0} ({1})", msgName, s_flags), sender, data, offset, length, msg_data);
        }

        /// <summary>
        /// Decodes the two ^z|V forms, told apart by the letter at position 5 and by total length
        /// rather than by splitting.
        /// </summary>
        private ProtocolMessage CreateMessageTicketPackageVersionTagSelect(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();

            // "^z|V|S|U|^" is 10 characters, with S at position 5 and the one-letter value at 7.
            // "^z|V|P|1234567|^" is 16 characters, with P at 5 and the seven-character value at
            // 7-13. A length or letter that fits neither form returns null.
            try
            {
                // Format msg_data is expected to look like: "^z\|V|S|U|^" or "^z|V|P|1234567|^"
                //  1          2    3 4 5    6
                if ((length == 10) && (msg_data[5] == 'S'))
                {
                    if (DetailsEnabled)
                    {
                        sDesc.AppendFormat("csub1:\tS{0}", LINE_END);
                        sDesc.AppendFormat("csub2:\t{0}{1}", msg_data[7], LINE_END);
                        desc = sDesc.ToString();
                    }
                }
                else if ((length == 16) && (msg_data[5] == 'P'))
                {
                    if (DetailsEnabled)
                    {
                        sDesc.AppendFormat("csub1:\tP{0}", LINE_END);
                        sDesc.AppendFormat("csub2:\t{0}{1}", msg_data.Substring(7, 7), LINE_END);
                        desc = sDesc.ToString();
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageTicketPackageVersionTagSelect -> failed, invalid length or fields: {0}", msg_data));
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageTicketPackageVersionTagSelect -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes ^z|P. "^z|P|5|^" is 8 bytes with the single value character at position 5, so
        /// the length alone confirms the shape and no split is needed. The next three ^z creators
        /// use the same layout.
        /// </summary>
        private ProtocolMessage CreateMessageSetDynamicPowerLimitValues(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);

            if (length == 8)
            {
                // The byte is shown as its character, so the digit 5 prints as "peak: 5".
                if (DetailsEnabled)
                    desc = string.Format("peak: {0}", (char)data[offset + 5]);
            }
            else
            {
                System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageSetDynamicPowerLimitValues -> failed, invalid length: {0}", msg_data));
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }

        /// <summary>
        /// Same 8-byte layout as ^z|P; position 5 holds the 0 or 1 that the pattern allows.
        /// </summary>
        private ProtocolMessage CreateMessageAutomaticPaperLoading(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);

            if (length == 8)
            {
                if (DetailsEnabled)
                    desc = string.Format("alcode: {0}", (char)data[offset + 5]);
            }
            else
            {
                System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageAutomaticPaperLoading -> failed, invalid length: {0}", msg_data));
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }

        /// <summary>
        /// Same 8-byte layout; position 5 holds the 0 or 1 that the pattern allows, shown under the
        /// paper_jam label.
        /// </summary>
        private ProtocolMessage CreateMessageSelectExtendedSensorModes(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);

            if (length == 8)
            {
                if (DetailsEnabled)
                    desc = string.Format("paper_jam: {0}", (char)data[offset + 5]);
            }
            else
            {
                System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageSelectExtendedSensorModes -> failed, invalid length: {0}", msg_data));
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }

        /// <summary>
        /// Same 8-byte layout; position 5 holds T or J, shown as the language.
        /// </summary>
        private ProtocolMessage CreateMessageSelectDefaultPrinterLanguage(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);

            if (length == 8)
            {
                if (DetailsEnabled)
                    desc = string.Format("language: {0}", (char)data[offset + 5]);
            }
            else
            {
                System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageSelectDefaultPrinterLanguage -> failed, invalid length: {0}", msg_data));
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes ^z|c. Its value has one to three digits, so the total length varies and the text
        /// is split instead of measured.
        /// </summary>
        private ProtocolMessage CreateMessageCutterSetupParameters(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();

            try
            {
                string[] fields = msg_data.Split(new char[] { '|', '^' });
                // Six fields is two parameters: "^z|c|120|^" puts c in fields[2] and 120 in
                // fields[3].
                if (fields.Length == 6)
                {
                    if (DetailsEnabled)
                        desc = string.Format("eject_dist: {0}{1}", fields[3], LINE_END);
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageCutterSetupParameters -> failed, not enough fields: {0}", msg_data));
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageCutterSetupParameters -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }

        /// <summary>
        /// Decodes ^z|D the same way as ^z|c: split the text, expect six fields, and show the one-
        /// or two-digit value from fields[3].
        /// </summary>
        private ProtocolMessage CreateMessageSetPaperLowLevelCounter(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            string desc = null;
            string msg_data = ByteArrayToAsciiString(data, offset, length);
            System.Text.StringBuilder sDesc = new System.Text.StringBuilder();

            try
            {
                string[] fields = msg_data.Split(new char[] { '|', '^' });
                if (fields.Length == 6)
                {
                    if (DetailsEnabled)
                        desc = string.Format("XX: {0}{1}", fields[3], LINE_END); // Undocumented? This determines the time to wait between final paper stock warning and no paper stock
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("ERROR: CreateMessageSetPaperLowLevelCounter -> failed, not enough fields: {0}", msg_data));
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERROR: CreateMessageSetPaperLowLevelCounter -> failed, exception = " + ex.ToString());
                return null;
            }

            // Create the message
            return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, desc);
        }
        #endregion

        #region Helper methods
        /// <summary>
        /// Mapping of status flags (1-5) and the relevant bit position (0-5).
        /// Details from p68+ -- http://www.futurelogic.com/download/control-programming-E.pdf
        /// </summary>
        /// <param name="flag">Status flag (1-5)</param>
        /// <param name="bit">bit (0-5)</param>
        /// <returns>Status Flag name</returns>
        private string GetNameForStatusFlag(int flag, int bit)
        {
            // 1-indexed array
            string[,] StatusFlag = new string[6, 6];
            // The callers in this file pass only flags 1-5, so row 0 is never read; a flag or bit
            // outside 0-5 throws IndexOutOfRangeException. The whole table is rebuilt on every
            // call.
            StatusFlag[0, 0] = "";
            StatusFlag[0, 1] = "";
            StatusFlag[0, 2] = "";
            StatusFlag[0, 3] = "";
            StatusFlag[0, 4] = "";
            StatusFlag[0, 5] = "";
            StatusFlag[1, 0] = "VOLT";
            StatusFlag[1, 1] = "HEAD";
            StatusFlag[1, 2] = "PAPER";
            StatusFlag[1, 3] = "PLATTEN";
            StatusFlag[1, 4] = "ERR";
            StatusFlag[1, 5] = "BUSY";
            StatusFlag[2, 0] = "JOBMEM";
            StatusFlag[2, 1] = "BUFF";
            StatusFlag[2, 2] = "LIBLOAD";
            StatusFlag[2, 3] = "PR";
            StatusFlag[2, 4] = "LIBREF";
            StatusFlag[2, 5] = "TEMP";
            StatusFlag[3, 0] = "PS";
            StatusFlag[3, 1] = "OL_STAT";
            StatusFlag[3, 2] = "FLASH";
            StatusFlag[3, 3] = "P_PRESENT";
            StatusFlag[3, 4] = "LIBSAVE";
            StatusFlag[3, 5] = "CMD";
            StatusFlag[4, 0] = "P_LOW";
            StatusFlag[4, 1] = "P_JAM";
            StatusFlag[4, 2] = "CUTTER";
            StatusFlag[4, 3] = "JNL_MODE";
            StatusFlag[4, 4] = "RES";
            StatusFlag[4, 5] = "RES";
            StatusFlag[5, 0] = "PWR_RST";
            StatusFlag[5, 1] = "RES";
            StatusFlag[5, 2] = "DOOR";
            StatusFlag[5, 3] = "XOFF";
            StatusFlag[5, 4] = "TOF";
            StatusFlag[5, 5] = "BCODE";
            // For example, flag 3 bit 3 returns P_PRESENT, and flag 5 bit 1 returns RES.
            return StatusFlag[flag, bit];
        }

        /// <summary>
        /// Extract abnormal status flags into a string
        /// </summary>
        /// <param name="flags">Abnormal status flag bytes</param>
        /// <returns>A text description of chuck-o-fails...</returns>
        private string GetAbnormalFlagsString(byte[] flags)
        {
            // Walks bits 0-5 of flag bytes 1-5 and collects, separated by spaces, the name of each
            // bit that differs from normalBits. Index 0 of flags is skipped, so the array needs at
            // least six entries.
            string sFlags = "";
            // Every entry of normalBits is zero, so any set bit counts as abnormal: a third flag
            // byte of 0x48 adds P_PRESENT. Its columns for bits 6 and 7 are never compared.
            byte[,] normalBits = new byte[6, 8];

            for (int i = 1; i <= 5; i++)
            {
                for (int j = 0; j <= 5; j++)
                {
                    if (((flags[i] >> j) & 0x01) != normalBits[i, j])
                    {
                        sFlags += GetNameForStatusFlag(i, j) + " ";
                    }
                }
            }
            // An empty string, meaning no bit was set, is returned as is; the status creator then
            // leaves the bracketed part out of the title.
            if (sFlags != "")
                sFlags = String.Format("[ {0} ]", sFlags);

            return sFlags;
        }
        #endregion
    }
}
