/*
 * Concatenates seven ASCII frames into one byte stream and checks that the TCL parser finds each
 * frame at its byte offset, with the expected title, sender and details. Parts and Titles are
 * parallel arrays, and AssertInStreamOrder compares them index by index. Further tests cover
 * switching message types off, disabling the parser, cloning parsers and messages, and rejecting
 * bad input. The last test checks the hex, byte-swap and big-endian write helpers.
 */
using System.Text;
using RalriVel.GeneralUtility;
using RalriVel.IO;
using RalriVel.ProtocolParsers;
using static RalriVel.ProtocolParsers.ProtocolMessage;

namespace RalriVel.Tests
{
    public class ProtocolParserTests
    {
        /// <summary>
        /// Frames starting with '*' count as sent by the printer and all others as sent by the
        /// host. Reordering Parts means reordering Titles, and the message indices used in the
        /// tests below, too.
        /// </summary>
        private static readonly string[] Parts =
        {
            "^S|^",
            "*S|0|GURCS1234|A|@|@|P1|*",
            "*S|0|GURCS1234|@|@|@|B|@|P2|*",
            "^A|8|N|8|X|^",
            "^R|1|1|10|20|100|200|1|0|0|2|1|1|0|0|P1|^",
            "^z|V|P|1234567|^",
            "^P|1|1|hello|world|^"
        };

        /// <summary>
        /// Entry i is the title expected for Parts[i]. Only entry 1 disappears when the "Status
        /// response" type is switched off; the extended response at entry 2 stays.
        /// </summary>
        private static readonly string[] Titles =
        {
            "Request printer status (regular) (^S)",
            "Status response (A@@) - [ VOLT  ]",
            "Status response (extended) (@@@B@) - [ P_JAM  ]",
            "Set communication params (^A)",
            "Define print region (^R) - 1",
            "Ticket package version tag select (^z|V|P)",
            "Print batch - 1"
        };

        /// <summary>
        /// The frames are joined with no separators, and ASCII gives one byte per character, so
        /// byte offsets equal character offsets.
        /// </summary>
        private static readonly byte[] Stream = Encoding.ASCII.GetBytes(string.Concat(Parts));

        private static void AssertInStreamOrder(List<ProtocolMessage> messages)
        {
            Assert.Equal(Titles, messages.Select(m => m.Title));
            // Offsets accumulate the lengths of the earlier frames: "^S|^" has 4 characters, so
            // the second message must start at offset 4.
            int offset = 0;
            for (int i = 0; i < Parts.Length; i++)
            {
                Assert.Equal("FutureLogic TCL", messages[i].ParserName);
                Assert.Equal(offset, messages[i].OffsetInOriginal);
                Assert.Equal(Parts[i], Encoding.ASCII.GetString(messages[i].Data));
                // The sender is inferred from the first character of the frame text alone.
                Assert.Equal(Parts[i][0] == '*' ? MsgSender.Printer : MsgSender.Host, messages[i].Sender);
                offset += Parts[i].Length;
            }
        }

        [Fact]
        public void ParseFindsEachMessageWithDetails()
        {
            List<ProtocolMessage> messages = new FutureLogicTclParser().Parse(Stream);

            AssertInStreamOrder(messages);
            Assert.Contains("status_flags:\tA@@", messages[1].Details);
            Assert.Contains("Bit 0 - VOLT:\t\t 1", messages[1].Details);
            Assert.Contains("Bit 1 - P_JAM:\t 1", messages[2].Details);
            Assert.Contains("baud_rate:\t8 (9600)", messages[3].Details);
            Assert.Contains("pr_data:\tP1", messages[4].Details);
            Assert.Contains("csub2:\t1234567", messages[5].Details);
            // The whole Details text is compared, so the tab layout, the CRLF after every line and
            // the quoted print fields all matter.
            Assert.Equal("temp_id:\t1\r\ncopies:\t1\r\npr1_data:\t\"hello\"\r\npr2_data:\t\"world\"\r\n", messages[6].Details);

            // A single-frame stream is enough to check that the template id is appended to the
            // title.
            ProtocolMessage template = new FutureLogicTclParser().Parse(Encoding.ASCII.GetBytes("^T|7|^")).Single();
            Assert.Equal("Define template (^T) - 7", template.Title);
        }

        [Fact]
        public void ParseWithoutDetailsGivesTheTitlesOnly()
        {
            // With both constructor flags false, the titles, offsets and senders are unchanged,
            // but Details stays null.
            List<ProtocolMessage> messages = new FutureLogicTclParser(false, false).Parse(Stream);

            AssertInStreamOrder(messages);
            Assert.All(messages, m => Assert.Null(m.Details));
        }

        [Fact]
        public void SwitchedOffTypesAndDisabledParsersAreLeftOut()
        {
            FutureLogicTclParser parser = new FutureLogicTclParser();
            // The type switches are a dictionary keyed by type name; setting a key to false drops
            // matching frames.
            parser.AvailableMessageTypes["Status response"] = false;
            Assert.Equal(Titles.Where((t, i) => i != 1), parser.Parse(Stream).Select(m => m.Title));

            // Disabling the parser yields nothing, even for types that are still switched on.
            parser.Enabled = false;
            Assert.Empty(parser.Parse(Stream));
        }

        [Fact]
        public void ClonesParseOnTheirOwnAndKeepSwitchedOffTypes()
        {
            FutureLogicTclParser parser = new FutureLogicTclParser();
            parser.AvailableMessageTypes["Print batch"] = false;
            // The clone copies the switched-off types, as the next two asserts show.
            FutureLogicTclParser clone = (FutureLogicTclParser)parser.Clone();

            Assert.False(parser.AvailableMessageTypes["Print batch"]);
            Assert.False(clone.AvailableMessageTypes["Print batch"]);
            // Switching off ^A on the clone leaves 5 of the 7 frames for it, while the original
            // still parses 6.
            clone.AvailableMessageTypes["Set communication params (^A)"] = false;
            Assert.Equal(5, clone.Parse(Stream).Count);
            // Messages is per instance, so parsing with the clone leaves the original's list
            // empty.
            Assert.Empty(parser.Messages);
            Assert.Equal(6, parser.Parse(Stream).Count);

            // After "Print batch" is dropped, index 3 is still the ^A frame.
            ProtocolMessage message = parser.Messages[3];
            ProtocolMessage copy = (ProtocolMessage)message.Clone();
            Assert.Equal(message.Data, copy.Data);
            Assert.Equal(message.OffsetInOriginal, copy.OffsetInOriginal);
            Assert.Equal(message.Title, copy.Title);
            // Cloning a default-constructed message works and keeps Length at 0.
            Assert.Equal(0, ((ProtocolMessage)new ProtocolMessage().Clone()).Length);
        }

        [Fact]
        public void LorvatroParserDefinesNoMessages()
        {
            LorvatroParser parser = new LorvatroParser();
            Assert.Equal("Obnodor", parser.Name);
            Assert.Empty(parser.Parse(Stream));
        }

        [Fact]
        public void BadInputIsRejectedOrDropped()
        {
            FutureLogicTclParser parser = new FutureLogicTclParser();
            Assert.Throws<ArgumentNullException>(() => parser.Parse(null));
            // An out-of-range baud field or an unknown command drops the frame instead of
            // throwing.
            Assert.Empty(parser.Parse(Encoding.ASCII.GetBytes("^A|12|N|8|X|^")));
            Assert.Empty(parser.Parse(Encoding.ASCII.GetBytes("^l|Q|1|2|^")));
        }

        [Fact]
        public void HelpersConvertHexSwapBytesAndWriteBigEndian()
        {
            byte[] bytes = { 0x0A, 0xFF };
            // Each byte is followed by a space, including the last, and HexStringToArray accepts
            // that trailing space.
            Assert.Equal("0A FF ", Text.ArrayToHexString(bytes));
            Assert.Equal(bytes, Text.HexStringToArray(Text.ArrayToHexString(bytes)));
            Assert.Equal("0x0A 0xFF", Text.ArrayToHexStringPrefix(bytes));

            Assert.Equal(0x3412, ByteManip.SwapBytesInWord(0x1234));
            Assert.Equal(0x12, ByteManip.GetHighByte(0x1234));
            Assert.Equal(0x34, ByteManip.GetLowByte(0x1234));

            MemoryStream mem = new MemoryStream();
            using (BEBinaryWriter writer = new BEBinaryWriter(mem))
            {
                writer.Write((ushort)0x1234);
                writer.Write(0x01020304);
                writer.Write(1.0f);
            }
            // Every value is written most significant byte first; 1.0f is the IEEE 754 pattern
            // 0x3F800000.
            Assert.Equal(new byte[] { 0x12, 0x34, 1, 2, 3, 4, 0x3F, 0x80, 0, 0 }, mem.ToArray());
        }
    }
}
