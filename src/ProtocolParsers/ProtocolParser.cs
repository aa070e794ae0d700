using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;

using RalriVel.GeneralUtility;

namespace RalriVel.ProtocolParsers
{
    /// <summary>
    /// Base for parsers that find messages in raw serial data by running regexes over an ASCII view
    /// of the bytes. Derived classes fill _protocolMessageDefs in InitProtocolMessageInfo.
    /// </summary>
    public class ProtocolParser : System.ICloneable
    {
        #region control characters

        /// <summary>Null character</summary>
        protected const string PP_NUL = "\x0000";
        /// <summary>Start Of Heading character</summary>
        protected const string PP_SOH = "\x0001";
        /// <summary>Start of Text character</summary>
        protected const string PP_STX = "\x0002";
        /// <summary>End of Text character</summary>
        protected const string PP_ETX = "\x0003";
        /// <summary>End of Transmission character</summary>
        protected const string PP_EOT = "\x0004";
        /// <summary>Enquiry character</summary>
        protected const string PP_ENQ = "\x0005";
        /// <summary>Acknowledgement character</summary>
        protected const string PP_ACK = "\x0006";
        /// <summary>Bell character</summary>
        protected const string PP_BEL = "\x0007";
        /// <summary>Backspace character</summary>
        protected const string PP_BS = "\x0008";
        /// <summary>Horizontal Tabulation character</summary>
        protected const string PP_TAB = "\x0009";
        /// <summary>Line Feed character</summary>
        protected const string PP_LF = "\x000A";
        /// <summary>Vertical Tabulation character</summary>
        protected const string PP_VT = "\x000B";
        /// <summary>Form Feed character</summary>
        protected const string PP_FF = "\x000C";
        /// <summary>Carriage Return character</summary>
        protected const string PP_CR = "\x000D";
        /// <summary>Shift Out character</summary>
        protected const string PP_SO = "\x000E";
        /// <summary>Shift In character</summary>
        protected const string PP_SI = "\x000F";
        /// <summary>Data Link Escape character</summary>
        protected const string PP_DLE = "\x0010";
        /// <summary>Device Control 1 character</summary>
        protected const string PP_DC1 = "\x0011";
        /// <summary>Device Control 2 character</summary>
        protected const string PP_DC2 = "\x0012";
        /// <summary>Device Control 3 character</summary>
        protected const string PP_DC3 = "\x0013";
        /// <summary>Device Control 4 character</summary>
        protected const string PP_DC4 = "\x0014";
        /// <summary>Negative Acknowledgement character</summary>
        protected const string PP_NAK = "\x0015";
        /// <summary>Synchronous idle character</summary>
        protected const string PP_SYN = "\x0016";
        /// <summary>End of Transmission Block character</summary>
        protected const string PP_ETB = "\x0017";
        /// <summary>Cancel character</summary>
        protected const string PP_CAN = "\x0018";
        /// <summary>End of Medium character</summary>
        protected const string PP_EM = "\x0019";
        /// <summary>Substitute character</summary>
        protected const string PP_SUB = "\x001A";
        /// <summary>Escape character</summary>
        protected const string PP_ESC = "\x001B";
        /// <summary>File Separator character</summary>
        protected const string PP_FS = "\x001C";
        /// <summary>Group Separator character</summary>
        protected const string PP_GS = "\x001D";
        /// <summary>Record Separator character</summary>
        protected const string PP_RS = "\x001E";
        /// <summary>Unit Separator character</summary>
        protected const string PP_US = "\x001F";
        /// <summary>Delete character</summary>
        protected const string PP_DEL = "\x007F";

        /// <summary>Line End character(s)</summary>
        protected const string LINE_END = "\r\n";


        #endregion control characters

        #region definitions

        /// <summary>
        /// this is a class to handle multiple protocol message types and their creation (from raw data) in a more uniform manner.
        /// </summary>
        protected class ProtocolMessageDefinition
        {

            /// <summary>
            /// type of message
            /// </summary>
            public string Name;
            /// <summary>
            /// String builder regular expression that is used to find all possible occurrences of current message type. This implies
            /// that the class calling the constructor knows how to build regex's
            /// </summary>
            public string MessageFormatRegex;
            /// <summary>
            /// who sent the message (intended for anyone listening, or intended for the other device).
            /// this is important especially when the serial port echoes commands, so we don't get double
            /// amounts of messages in the log.
            /// </summary>
            public ProtocolMessage.MsgSender Sender;
            /// <summary>
            /// delegate that creates the message instances of this type.
            /// </summary>
            public MessageCreator Creator;

            /// <summary>
            /// whether messages of this type are parsed; defaults to true.
            /// </summary>
            public bool Enabled;


            /// <summary>
            /// Null arguments are only caught by Debug.Assert, which does nothing in release
            /// builds.
            /// </summary>
            public ProtocolMessageDefinition(string name, ProtocolMessage.MsgSender msgSender, string msgFormatRegex, MessageCreator func, bool enabled)
            {
                System.Diagnostics.Debug.Assert(name != null, "name is null");
                System.Diagnostics.Debug.Assert(msgFormatRegex != null, "msgFormat is null");
                System.Diagnostics.Debug.Assert(func != null, "MessageCreator delegate is null");

                MessageFormatRegex = msgFormatRegex;
                Name = name;
                Sender = msgSender;
                Creator = func;
                Enabled = enabled;
            }

            public ProtocolMessageDefinition(string name, ProtocolMessage.MsgSender msgSender, string msgFormatRegex, MessageCreator func)
                : this(name, msgSender, msgFormatRegex, func, true)
            {

            }
        }

        /// <summary>
        /// delegate that handles the creation of the individual ProtocolMessage's.
        /// the name parameter is just a way of identifying the 'types'.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        protected delegate ProtocolMessage MessageCreator(string name, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length);

        #endregion definitions

        #region Properties
        /// <summary>
        /// Name of protocol that this parser parses
        /// </summary>
        public string Name { get; protected set; }

        /// <summary>
        /// Can individual parser be enabled/disabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Whether created messages get a detailed text of their raw data.
        /// </summary>
        public bool DetailsEnabled { get; set; }

        /// <summary>
        /// Whether the parser creates messages for visual display.
        /// </summary>
        public bool VisualEnabled { get; set; }
        #endregion

        /// <summary>
        /// Stays null until a derived parser calls InitProtocolMessageInfo. Parse returns no
        /// messages while it is null or empty.
        /// </summary>
        protected ProtocolMessageDefinition[] _protocolMessageDefs = null;


        /// <summary>
        /// all messages that were parsed from the (last) call to Parse.
        /// </summary>
        public List<ProtocolMessage> Messages = new List<ProtocolMessage>();

        /// <summary>
        /// collection of all available message types - with enabled or disabled values.
        /// </summary>
        public Dictionary<string, bool> AvailableMessageTypes = new Dictionary<string, bool>();

        #region Constructors

        /// <summary>
        /// default constructor; details enabled, visual disabled.
        /// </summary>
        public ProtocolParser()
            : this(true, false)
        {
        }

        /// <summary>
        /// Constructor that specifies if the parser is intended to create full tree of datastructure
        /// </summary>
        /// <param name="enableDetails">whether created messages get a detailed text of their raw data</param>
        /// <param name="enableVisual">whether messages are created for visual display</param>
        public ProtocolParser(bool enableDetails, bool enableVisual)
        {
            // Subclasses set Name after this constructor runs; "unknown" is only a placeholder.
            this.DetailsEnabled = enableDetails;
            this.VisualEnabled = enableVisual;
            this.Name = "unknown";
            this.Enabled = true;
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// parses the data with all enabled message definitions and returns the found messages, sorted.
        /// </summary>
        /// <param name="data">data to parse</param>
        /// <returns>
        /// list of parsed messages.
        /// </returns>
        public virtual List<ProtocolMessage> Parse(byte[] data)
        {
            // Messages is reused and cleared on every call, so a list returned earlier changes
            // after the next Parse.
            Messages.Clear();

            // A disabled parser returns an empty list even for null data, because the null check
            // comes later.
            if (!this.Enabled)
                return this.Messages;

            if (data == null)
                throw new ArgumentNullException("data");

            if (this._protocolMessageDefs == null || this._protocolMessageDefs.Length == 0)
                return this.Messages;


            // Match positions in the string are used as byte offsets. This works because ASCII
            // decoding gives exactly one char per byte, with bytes above 0x7F turned into '?'.
            string ascii = ByteArrayToAsciiString(data);
            foreach (ProtocolMessageDefinition def in this._protocolMessageDefs)
            {
                // Every definition name must be a key in AvailableMessageTypes, otherwise the
                // indexer throws KeyNotFoundException.
                if (this.AvailableMessageTypes[def.Name])
                {
                    // Both this flag and the AvailableMessageTypes entry must be true. An empty
                    // regex means the type is never searched for.
                    if (def.Enabled && def.MessageFormatRegex != "")
                    {
                        // Singleline lets '.' match CR and LF, so a pattern can span line endings
                        // inside a message. A new Regex is built for each definition on every
                        // call.
                        Regex regex =
                            new Regex(def.MessageFormatRegex, RegexOptions.Singleline);
                        // Each definition is searched on its own, so matches from different
                        // definitions can overlap and the same bytes can become several messages.
                        MatchCollection matches = regex.Matches(ascii);
                        foreach (Match m in matches)
                        {
                            // A creator may return null to drop a match, as
                            // UnhandledMessageCreator always does.
                            ProtocolMessage msg = def.Creator(def.Name, def.Sender, data, m.Index, m.Length);
                            if (msg != null)
                                this.Messages.Add(msg);
                        }
                    }
                }
            }
            // Sorting relies on ProtocolMessage's own comparison, since no comparer is passed.
            Messages.Sort();
            return this.Messages;
        }

        /// <summary>
        /// initializes the message definitions of the parser; must be overridden by derived parsers.
        /// </summary>
        public virtual void InitProtocolMessageInfo()
        {
            throw new ApplicationException(
                "InitProtocolMessageInfo function is not implemented!");
        }

        /// <summary>
        /// message creator for message types that have no creator of their own; logs the data and returns null.
        /// </summary>
        /// <param name="msgName"></param>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        protected ProtocolMessage UnhandledMessageCreator(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            // Logs at most the first 5 bytes of the match.
            byte[] tempData = new byte[(length < 5) ? length : 5];
            Array.Copy(data, offset, tempData, 0, tempData.Length);

            Debug.Write(String.Format("\"{0}\" found but no MessageCreator delegate available for the following data starting at offset in original : {1}", msgName, offset));
            Debug.Write("   [ ");
            Debug.Write(Text.ArrayToHexString(tempData));
            Debug.Write("   ] ...\r\n");
            return null;
        }

        protected ProtocolMessage BasicMessageCreator(string msgName, ProtocolMessage.MsgSender sender, byte[] data, int offset, int length)
        {
            if (this.DetailsEnabled)
            {
                string msgText = String.Format("Raw data: {0}\t{1}",
                    Text.ArrayToHexString(data, offset, length),
                    ByteArrayToAsciiString(data, offset, length));
                // The detailed text shows the bytes as hex and also as ASCII.
                return new ProtocolMessage(this.Name, msgName, sender, data, offset, length, msgText);
            }
            else
            {
                return new ProtocolMessage(this.Name, msgName, sender, data, offset, length);
            }
        }

        /// <summary>
        /// converts a byte array into an ONLY ASCII encoded string. (makes regular expression easier).
        /// </summary>
        /// <param name="data">array to convert</param>
        /// <param name="offset">at offset</param>
        /// <param name="length">and amount of bytes</param>
        /// <returns>string representation of the ascii values</returns>
        protected string ByteArrayToAsciiString(byte[] data, int offset, int length)
        {
            // just convert ascii from byte array
            string str = "";
            // A decode error is logged and gives an empty string. Parse then finds no matches
            // instead of throwing.
            try
            {
                str = ASCIIEncoding.ASCII.GetString(data, offset, length);
            }
            catch (Exception e)
            {
                Debug.WriteLine("ERROR: ByteArrayToString -> ASCIIEncoding.ASCII.GetString threw exception: " + e.ToString());
            }
            return str;
        }

        protected string ByteArrayToAsciiString(byte[] data)
        {
            // Throws NullReferenceException if data is null.
            return ByteArrayToAsciiString(data, 0, data.Length);
        }

        #endregion

        #region Cloning methods
        /// <summary>
        /// MemberwiseClone would share the message list, the definitions and the type table with
        /// the original. Each is rebuilt here so the two parsers can be changed on their own.
        /// </summary>
        public object Clone()
        {
            ProtocolParser parser = (ProtocolParser)this.MemberwiseClone();
            parser.Messages = new List<ProtocolMessage>();
            parser.AvailableMessageTypes = new Dictionary<string, bool>();
            // This calls the virtual method, so the base class itself throws here. Only subclasses
            // that override it can be cloned.
            parser.InitProtocolMessageInfo();
            // Copies the enabled flags of the original over the defaults, so types switched on or
            // off survive the clone.
            foreach (var msgType in this.AvailableMessageTypes)
                parser.AvailableMessageTypes[msgType.Key] = msgType.Value;
            return parser;
        }
        #endregion
    }
}
