using System;
using System.Collections.Generic;
using System.IO.Ports;

using RalriVel.Checksum;
using RalriVel.ProtocolParsers;
using System.Diagnostics;

namespace RalriVel.Comm
{
		/// <summary>
		/// Wraps a System.IO.Ports.SerialPort for NST testing use
		/// </summary>
		public class SerialCommManager
		{
				/// <summary>
				/// Maximum port number that we can use
				/// </summary>
				public static readonly int MaxSerialPortNumber = 15;

				#region Public Properties

				/// <summary>
				/// Port name (e.g COM4)
				/// </summary>
				public string Name
				{
						get { return _serialPort.PortName; }
				}

				/// <summary>
				/// The numeric representation of the COM port (i.e. this is the numeric portion of the name)
				/// </summary>
				public int Number
				{
						get { return _portNumber; }
						private set { _portNumber = value; }
				}

				/// <summary>
				/// current state of the port
				/// </summary>
				public bool Open
				{
						get { return _serialPort.IsOpen; }
						set
						{
								if (value)
										OpenPort();
								else
										ClosePort();
						}
				}

				/// <summary>
				/// Baud (BPS) rate of the port.
				/// </summary>
				public int BaudRate
				{
						get { return _serialPort.BaudRate; }
						set
						{
								_serialPort.BaudRate = value;
								FirePortEvent(new PortEvent(this, String.Format("{0}: baud rate changed to {1}", Name, BaudRate)));
						}
				}

				/// <summary>
				/// Number of data bits (generally 7 or 8)
				/// </summary>
				public int DataBits
				{
						get { return _serialPort.DataBits; }
						set
						{
								_serialPort.DataBits = value;
								FirePortEvent(new PortEvent(this, String.Format("{0}: data bits changed to {1}", Name, DataBits)));
						}
				}

				/// <summary>
				/// Parity scheme for this port
				/// </summary>
				public Parity Parity
				{
						get { return _serialPort.Parity; }
						set
						{
								_serialPort.Parity = value;
								FirePortEvent(new PortEvent(this, String.Format("{0}: parity changed to {1}", Name, Parity)));
						}
				}

				/// <summary>
				/// Number of stop bits for this port (1, 2, 1.5)
				/// </summary>
				public StopBits StopBits
				{
						get { return _serialPort.StopBits; }
						set
						{
								_serialPort.StopBits = value;
								FirePortEvent(new PortEvent(this, String.Format("{0}: stop bits changed to {1}", Name, StopBits)));
						}
				}

				/// <summary>
				/// Handshaking (H/W flow control) for this port
				/// </summary>
				public Handshake Handshake
				{
						get { return _serialPort.Handshake; }
						set
						{
								_serialPort.Handshake = value;
								FirePortEvent(new PortEvent(this, String.Format("{0}: handshake changed to {1}", Name, Handshake)));
						}
				}

				/// <summary>
				/// Char event notification bytes threshold
				/// </summary>
				[System.ComponentModel.Browsable(false)]
				public int ReceivedBytesThreshold
				{
						get { return _serialPort.ReceivedBytesThreshold; }
						set
						{
								_serialPort.ReceivedBytesThreshold = value;
								FirePortEvent(new PortEvent(this, String.Format("{0}: received bytes threshold changed to {1}", Name, ReceivedBytesThreshold)));
						}
				}
				#endregion

				#region Public Methods

				/// <summary>
				/// Returs a SerialCommManager that wraps the supplied port number
				/// </summary>
				/// <param name="portNum">Numeric component of the COM port</param>
				/// <returns>Singleton SerialCommManager instance</returns>
				public static SerialCommManager GetSerialPortManager(int portNum)
				{
						// Only COM1 to COM15 are accepted, because of MaxSerialPortNumber.
						if (portNum <= 0 || portNum > MaxSerialPortNumber)
								throw new ApplicationException(String.Format("Port {0} is invalid.", portNum));

						SerialCommManager mgr = null;

						// The lock keeps two threads from both creating and registering a manager
						// for the same port. Dictionary.Add would throw on the second one.
						lock (ManagerListLock)
						{
								if (!Managers.TryGetValue(portNum, out mgr))
								{
										mgr = new SerialCommManager();
										mgr.Number = portNum;
										mgr._serialPort.PortName = String.Format("COM{0}", portNum);
										try
										{
												// Opening and then closing the port right away
												// checks that it exists and is free. A failure is
												// rethrown, and nothing is added to Managers, so a
												// later call tries again.
												mgr._serialPort.Open();
												mgr._serialPort.Close();
										}
										catch (Exception e)
										{
												throw new ApplicationException(String.Format("Failed to initialize port: {0}", e.Message));
										}
										// The default settings are applied before any listener can
										// be registered, so their change events go nowhere.
										mgr.BaudRate = 57600;
										mgr.DataBits = 8;
										mgr.Parity = Parity.None;
										mgr.StopBits = StopBits.One;
										mgr.Handshake = Handshake.None;

										Managers.Add(portNum, mgr);
								}
						}

						return mgr;
				}

				// Note: all overloads are in this method to ensure threading safety.

				/// <summary>
				/// Writes data to the port
				/// </summary>
				public void Send(byte[] data)
				{
						// Both the write and the sent notification happen under the lock, so
						// listeners see sends in the same order as the port does.
						lock (_sendLock)
						{
								// When the port is closed nothing is written, and sent listeners
								// are not notified. A null data array throws at data.Length.
								if (_serialPort.IsOpen)
								{
										_serialPort.Write(data, 0, data.Length);

										if (_portListenersSentData != null)
												_portListenersSentData(this, data, data.Length);
								}
						}
				}

				/// <summary>
				/// Writes data to the port
				/// </summary>
				public void Send(string str)
				{
						Send(str.ToCharArray());
				}

				/// <summary>
				/// Writes data to the port
				/// </summary>
				public void Send(char[] data)
				{
						// Each char goes out as its low eight bits, the inverse of
						// DefaultPortListener's byte-to-char widening.
						byte[] bytes = new byte[data.Length];
						for (int i = 0; i < data.Length; i++)
								bytes[i] = (byte)data[i];

						Send(bytes);
				}

				/// <summary>
				/// Writes data to the port
				/// </summary>
				public void Send(List<byte> data)
				{
						Send(data.ToArray());
				}

				/// <summary>
				/// Writes data to the port
				/// </summary>
				public void Send(List<char> data)
				{
						Send(data.ToArray());
				}

				/// <summary>
				/// Sends a single byte over the port
				/// </summary>
				public void Send(byte data)
				{
						Send(new byte[] { data });
				}

				/// <summary>
				/// Sends a single character over the port
				/// </summary>
				public void Send(char data)
				{
						Send(new char[] { data });
				}


				/// <summary>
				/// Opens the port for read/write
				/// </summary>
				public void OpenPort()
				{
						if (!_serialPort.IsOpen)
						{
								// The handler is attached only once the port has opened and removed
								// on close, so opening and closing repeatedly, or an open that
								// fails, never stacks duplicate handlers.
								_serialPort.Open();
								_serialPort.DataReceived += new SerialDataReceivedEventHandler(PortDataReceiver);
								FirePortEvent(new PortEvent(this, String.Format("{0}: opened", Name)));
						}
				}

				/// <summary>
				/// Closes the port
				/// </summary>
				public void ClosePort()
				{
						if (_serialPort.IsOpen)
						{
								_serialPort.Close();
								// Removing a new delegate instance works because delegate equality
								// compares the target and the method.
								_serialPort.DataReceived -= new SerialDataReceivedEventHandler(PortDataReceiver);
								FirePortEvent(new PortEvent(this, String.Format("{0}: closed", Name)));
						}
				}

				/// <summary>
				/// Registers a delegate to receive events when data is received
				/// </summary>
				public void RegisterReceiveListener(PortListener listener)
				{
						// The listener fields are changed without a lock. Registering while
						// another thread is firing events is not synchronized.
						_portListenersReceivedData += listener;
				}

				/// <summary>
				/// Removes the registered delegate
				/// </summary>
				public void UnRegisterReceiveListener(PortListener listener)
				{
						_portListenersReceivedData -= listener;
				}

				/// <summary>
				/// Registers a delegate to receive event when data is sent
				/// </summary>
				public void RegisterSentListener(PortListener listener)
				{
						_portListenersSentData += listener;
				}

				/// <summary>
				/// Removes the registered delegate
				/// </summary>
				public void UnRegisterSentListener(PortListener listener)
				{
						_portListenersSentData -= listener;
				}

				/// <summary>
				/// Registers a delegate to recieve events for port changes (settings modified, opened, closed, etc)
				/// </summary>
				public void RegisterPortEventListener(PortEventListener listener)
				{
						_portEventListeners += listener;
				}

				/// <summary>
				/// Removes the registered delgate
				/// </summary>
				public void UnRegisterPortEventListener(PortEventListener listener)
				{
						_portEventListeners -= listener;
				}
				#endregion

				#region Public Overrides
				/// <summary>
				/// Returns the name of the port (i.e. 'COM4')
				/// </summary>
				public override string ToString()
				{
						return Name;
				}
				#endregion

				#region Public event definitions
				/// <summary>
				/// Notification delegate for port reads
				/// </summary>
				/// <param name="mgr">SerialCommManager that triggered the event</param>
				/// <param name="data">bytes that were passed to the port</param>
				/// <param name="length">number of bytes passed to the port</param>
				public delegate void PortListener(SerialCommManager mgr, byte[] data, int length);

				/// <summary>
				/// Notification delegate for port status state changes (i.e. open/close/bps/databits, etc)
				/// </summary>
				public delegate void PortEventListener(PortEvent portEvent);
				#endregion

				#region Private Members

				// the port itself
				private SerialPort _serialPort = new SerialPort();
				// lock to ensure thread-safety on the port writing
				private object _sendLock = new object();
				// delegate(s) that recieves data when the port is read
				private PortListener _portListenersReceivedData = null;
				// delegate(s) that receives data when we send data
				private PortListener _portListenersSentData = null;
				// delegate(s) that receive port status events when they occur
				private PortEventListener _portEventListeners = null;
				// stash away the port number as an instance variable for quick access
				int _portNumber;
				// buffer of data that's recevied.  created so we don't recreate byte buffers every Rx
				// invocation.  Buffer is variable length due to differences in read buffer sizes
				// between platforms and we need to read exactly the number of bytes in the buffer
				// to make sure we get it all
				byte[] _recData = null;


				#endregion

				#region Private Constructors

				/// <summary>
				/// Disabled.  Use GetSerialPortManager() for access instead
				/// </summary>
				private SerialCommManager()
				{
						// This replaces the SerialPort made by the field initializer. The receive
						// buffer is sized from this instance's ReadBufferSize.
						_serialPort = new SerialPort();
						_recData = new byte[_serialPort.ReadBufferSize];
				}

				#endregion

				#region Private stuff
				/// <summary>
				/// Holds instances of the singletons for the port managers
				/// </summary>
				private static Dictionary<int, SerialCommManager> Managers = new Dictionary<int, SerialCommManager>();
				/// <summary>
				/// Threading lock object for accessing the manager's list
				/// </summary>
				private static object ManagerListLock = new object();

				/// <summary>
				/// Raised when the port receives data
				/// </summary>
				/// <param name="sender">The SerialPort that received the data</param>
				/// <param name="e">Describes the kind of data received</param>
				private void PortDataReceiver(object sender, SerialDataReceivedEventArgs e)
				{
						SerialPort port = sender as SerialPort;

						if (port != null)
						{
								// Chars and Eof events both read what is waiting, so data that
								// holds the end-of-file character is delivered too.
								if (e.EventType == SerialData.Chars || e.EventType == SerialData.Eof)
								{
										// The buffer grows only when more bytes are waiting than
										// it can hold, and it never shrinks. Listeners must use
										// the length argument, not data.Length.
										int numBytes = port.BytesToRead;

										// ensure we have enough room to read the entire buffer
										if (numBytes > _recData.Length)
												_recData = new byte[numBytes];

										// Read may return fewer bytes than requested, so
										// listeners are told the number it read.
										numBytes = port.Read(_recData, 0, numBytes);

										// A local copy, so a listener removed on another thread
										// meanwhile cannot leave it null between check and call.
										PortListener listeners = _portListenersReceivedData;
										if (listeners != null)
												listeners(this, _recData, numBytes);
								}
						}
				}

				/// <summary>
				/// Triggers the PortEventListeners delegate, if it exists
				/// </summary>
				private void FirePortEvent(PortEvent portEvent)
				{
						if (_portEventListeners != null)
								_portEventListeners(portEvent);
				}

				/// <summary>
				/// Simple test method to act as a sink for the delegate receiver
				/// </summary>
				private void DefaultPortListener(byte[] data, int len)
				{
						// Each byte is widened straight to a char, so bytes above 0x7F show as
						// Latin-1 characters.
						char[] buf = new char[len];
						for (int i = 0; i < buf.Length; i++)
								buf[i] = (char)data[i];

						Debug.WriteLine(String.Format("Data received: {0}", new string(buf)));
				}

				#endregion
		}


		/// <summary>
		/// Class encapsulating port events (settings changed, opened, closed, etc)
		/// </summary>
		public class PortEvent
		{
				#region Members
				private string _desc;
				private SerialCommManager _mgr;
				#endregion

				#region Object Life Control
				/// <summary>
				/// Creates an instance using the supplied parameters
				/// </summary>
				public PortEvent(SerialCommManager mgr, string desc)
				{
						Manager = mgr;
						Description = desc;

				}

				#endregion

				#region Public Properties
				/// <summary>
				/// Plaintext description of the event (i.e. 'port opened', etc)
				/// </summary>
				public string Description
				{
						get { return _desc; }
						set { _desc = value; }
				}

				/// <summary>
				/// The manager that triggered this event
				/// </summary>
				public SerialCommManager Manager
				{
						get { return _mgr; }
						set { _mgr = value; }
				}
				#endregion
		}
}
