using System;
using System.Diagnostics;
using System.Drawing;

namespace RalriVel.ProtocolParsers
{
		/// <summary>
		/// Represents a single protocol (i.e application level) message that
		/// has been parsed by a ProtocolParser
		/// </summary>
		public class ProtocolMessage : IComparable, ICloneable
		{
				#region Private Members
				private string _parserName;
				private string _msgTitle;
				private MsgSender _sender;
				private byte[] _parsedData;
				private int _offsetInOriginal;
				private string _detailedDesc;
				private Bitmap _visualData;
				#endregion

				#region Public Properties
				/// <summary>
				/// The name of the parser that created this message
				/// </summary>
				public string ParserName
				{
						get { return _parserName; }
						private set { _parserName = value; }
				}

				/// <summary>
				/// The name of the message
				/// </summary>
				public string Title
				{
						get { return _msgTitle; }
						private set { _msgTitle = value; }
				}

				/// <summary>
				/// Where this data came from
				/// </summary>
				public MsgSender Sender
				{
						get { return _sender; }
						private set { _sender = value; }
				}

				/// <summary>
				/// A copy of the data bytes used to create this message
				/// </summary>
				public byte[] Data
				{
						get { return _parsedData; }
						private set { _parsedData = value; }
				}

				/// <summary>
				/// Length of the data bytes in the Data buffer
				/// </summary>
				public int Length
				{
						// Data is null only for a message made with the empty constructor.
						get { return (Data != null) ? Data.Length : 0; }
				}

				/// <summary>
				/// Offset from the start of the buffer used to create this message
				/// </summary>
				public int OffsetInOriginal
				{
						get { return _offsetInOriginal; }
						private set { _offsetInOriginal = value; }
				}

				/// <summary>
				/// English description of the binary data that comprises this message
				/// </summary>
				public string Details
				{
						get { return _detailedDesc; }
						private set { _detailedDesc = value; }
				}

				/// <summary>
				/// A bitmap that represents the contents of this message.  Used for
				/// formatting the display of binary graphics for Escape and RTL messages.
				/// </summary>
				public Bitmap Visual
				{
						get { return _visualData; }
						private set { _visualData = value; }
				}
				#endregion

				#region Constructors
				/// <summary>
				/// Creates an empty ProtocolMessage
				/// </summary>
				public ProtocolMessage()
				{
						// The empty message keeps strings non-null, but Data, Details and Visual
						// stay null.
						ParserName = "";
						Title = "";
						Sender = MsgSender.Unknown;
						Data = null;
						OffsetInOriginal = 0;
						Details = null;
						Visual = null;
				}

				/// <summary>
				/// Creates a message from the supplied parameters
				/// </summary>
				/// <param name="parserName">The unique name of the parser that created this message</param>
				/// <param name="msgName">Display name of this message</param>
				/// <param name="sender">What component on the network generated this message</param>
				/// <param name="data">The bytes in the original buffer used to derive this message</param>
				/// <param name="offset">The index in the raw buffer where the message data begins</param>
				/// <param name="length">The number of bytes comprising this message</param>
				/// <param name="details">English description of the binary data that comprises this message</param>
				/// <param name="visual">Bitmap representation of the message</param>
				public ProtocolMessage(string parserName, string msgName, 
						MsgSender sender, byte[] data,
						int offset, int length, string details, Bitmap visual)
				{
						// These checks exist only in Debug builds. In Release a null data or a
						// length of 0 or less reaches Array.Copy or the array allocation and fails
						// there.
						Debug.Assert(data != null, "data is null");
						Debug.Assert(offset >= 0, "offset is negative");
						Debug.Assert(length > 0, "length <= 0");

						if (parserName != null)
								ParserName = parserName;
						else
								ParserName = "";

						if (msgName != null)
								Title = msgName;
						else
								Title = "";

						Sender = sender;
						// The length bytes at offset are copied. A range past the end of data
						// makes Array.Copy throw.
						Data = new byte[length];
						Array.Copy(data, offset, Data, 0, length);
						OffsetInOriginal = offset;
						Details = details;

						// The caller's bitmap is copied into a new Bitmap, so disposing the
						// original later does not affect this message.
						if (visual != null)
								Visual = new Bitmap(visual);
						else
								Visual = null;
				}

				/// <summary>
				/// Constructor that excludes visualization information
				/// </summary>
				public ProtocolMessage(string parserName, string msgName,
						MsgSender sender, byte[] data,
						int offset, int length, string details)
						: this(parserName, msgName, sender, data,
						offset, length, details, null)
				{
				}

				/// <summary>
				/// Constructor that omits visualization information and details
				/// </summary>
				public ProtocolMessage(string parserName, string msgName,
						MsgSender sender, byte[] data,
						int offset, int length)
						: this(parserName, msgName, sender, data,
						offset, length, null, null)
				{
				}
				#endregion

				#region Public Methods

				/// <summary>
				/// Returns the title of this message
				/// </summary>
				public override string ToString()
				{
						return Title;
				}

				/// <summary>
				/// Creates a clone of this instance
				/// </summary>
				public object Clone()
				{
						// Clone goes through the full constructor, so Data and Visual are copied
						// again; Data already starts at the message, so it is copied from 0. A
						// message built with the empty constructor has null Data and Length 0, which
						// the full constructor rejects, so it is copied field by field instead.
						if (Data == null)
								return MemberwiseClone();
						ProtocolMessage clone = new ProtocolMessage(ParserName, Title, Sender, Data, 0,
								Length, Details, Visual);
						clone.OffsetInOriginal = OffsetInOriginal;
						return clone;
				}
				/// <summary>
				/// Compares 2 ProtocolMessage instances by their OffsetInOriginal
				/// (for IComparable)
				/// </summary>
				public int CompareTo(object o)
				{
						// Anything that is not a ProtocolMessage, null included, compares as equal
						// (0) instead of throwing.
						if (o is ProtocolMessage)
						{
								ProtocolMessage other = (ProtocolMessage)o;
								// Sorting a list of messages therefore puts them in the order they
								// appeared in the raw buffer.
								return OffsetInOriginal.CompareTo(other.OffsetInOriginal);
						}

						return 0;
				}
				#endregion

				#region Enums
				/// <summary>
				/// Represents who is the creator of the message
				/// </summary>
				public enum MsgSender
				{
						/// <summary>
						/// Host system (driver)
						/// </summary>
						Host,
						/// <summary>
						/// Printer device
						/// </summary>
						Printer,
						/// <summary>
						/// Unknown/Either the host OR the printer (not sure)
						/// </summary>
						Unknown
				}
				#endregion
		}
}
