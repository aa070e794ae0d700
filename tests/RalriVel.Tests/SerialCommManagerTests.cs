/*
 * Opens each manager against a socat pseudo-terminal pair, acting as the device on the other end.
 * The tests check default settings, the events raised by setting changes and by opening or
 * closing, the Send overloads and the sent and receive listeners. They also check the messages for
 * invalid and unusable port numbers. GetSerialPortManager returns one cached manager per port
 * number, so listeners and settings stay on that manager across calls.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using RalriVel.Comm;

namespace RalriVel.Tests
{
    /// <summary>
    /// Each test drives its own port number against a SerialPeer; the managers are shared
    /// singletons, so the tests stay in this one class and run one after the other.
    /// </summary>
    public class SerialCommManagerTests
    {
        [Fact]
        public void GetSerialPortManagerChecksThePortAndAppliesTheDefaults()
        {
            using SerialPeer peer = new SerialPeer(1);
            // The manager is fetched while the ./COM1 link exists; deleting that link makes
            // creation fail (see the last test).
            SerialCommManager mgr = SerialCommManager.GetSerialPortManager(1);

            Assert.Equal("COM1", mgr.ToString());
            Assert.False(mgr.Open);
            Assert.Equal(57600, mgr.BaudRate);
            Assert.Equal(8, mgr.DataBits);
            Assert.Equal(Parity.None, mgr.Parity);
            Assert.Equal(StopBits.One, mgr.StopBits);
            Assert.Equal(Handshake.None, mgr.Handshake);
            // The same instance comes back for the same number, so settings and listeners carry
            // over between calls.
            Assert.Same(mgr, SerialCommManager.GetSerialPortManager(1));
        }

        [Fact]
        public void OpeningClosingAndSettingsRaisePortEvents()
        {
            using SerialPeer peer = new SerialPeer(2);
            SerialCommManager mgr = SerialCommManager.GetSerialPortManager(2);
            List<string> events = new List<string>();
            // Every event carries the manager that raised it; the test collects only the
            // descriptions.
            SerialCommManager.PortEventListener listener = e => { Assert.Same(mgr, e.Manager); events.Add(e.Description); };
            mgr.RegisterPortEventListener(listener);

            // A pseudo-terminal takes no 7 data bits and no parity, so those stay 8N.
            mgr.BaudRate = 9600;
            // Data bits are already 8, yet the expected list still holds "data bits changed to 8",
            // so setters raise an event even when the value does not change.
            mgr.DataBits = 8;
            mgr.Parity = Parity.None;
            mgr.StopBits = StopBits.Two;
            mgr.Handshake = Handshake.XOnXOff;
            mgr.ReceivedBytesThreshold = 2;
            // Both the Open property and OpenPort/ClosePort raise the opened/closed events, giving
            // two pairs.
            mgr.Open = true;
            mgr.ClosePort();
            mgr.OpenPort();
            mgr.Open = false;
            mgr.UnRegisterPortEventListener(listener);
            // This change raises no recorded event because the listener was removed just before
            // it.
            mgr.BaudRate = 57600;

            Assert.Equal(new[]
            {
                "COM2: baud rate changed to 9600", "COM2: data bits changed to 8", "COM2: parity changed to None",
                "COM2: stop bits changed to Two", "COM2: handshake changed to XOnXOff",
                "COM2: received bytes threshold changed to 2", "COM2: opened", "COM2: closed", "COM2: opened", "COM2: closed"
            }, events);
        }

        [Fact]
        public void SentBytesReachTheDeviceAndTheSentListener()
        {
            using SerialPeer peer = new SerialPeer(3);
            SerialCommManager mgr = SerialCommManager.GetSerialPortManager(3);
            List<byte> sent = new List<byte>();
            // Listeners get a buffer and a length, and only the first length bytes count.
            mgr.RegisterSentListener((m, data, length) => sent.AddRange(data.Take(length)));
            mgr.OpenPort();

            // The array, List and single-byte overloads all reach the device in call order.
            mgr.Send(new byte[] { 1, 2 });
            mgr.Send(new List<byte> { 3, 0xFF });
            mgr.Send((byte)5);

            Assert.Equal(new byte[] { 1, 2, 3, 0xFF, 5 }, peer.Read(5));
            Assert.Equal(new byte[] { 1, 2, 3, 0xFF, 5 }, sent);
            mgr.ClosePort();
        }

        [Fact]
        public void BytesFromTheDeviceReachTheReceiveListener()
        {
            SerialCommManager mgr;
            using (new SerialPeer(4))
                mgr = SerialCommManager.GetSerialPortManager(4);
            // The device is gone, so this open fails and the next one must not read twice.
            Assert.ThrowsAny<Exception>(() => mgr.OpenPort());
            using SerialPeer peer = new SerialPeer(4);
            // A BlockingCollection lets the test wait up to 5000 ms for each byte the listener
            // hands over.
            BlockingCollection<byte> received = new BlockingCollection<byte>();
            int emptyCalls = 0;
            SerialCommManager.PortListener listener = (m, data, length) =>
            {
                // Counts calls that carry zero bytes; the test expects none.
                if (length == 0) emptyCalls++;
                foreach (byte b in data.Take(length)) received.Add(b);
            };
            mgr.RegisterReceiveListener(listener);
            mgr.OpenPort();

            // The trailing 0x00 checks that a zero byte is delivered like any other.
            peer.Write(0x2A, 0xE9, 0x00);
            byte[] got = new byte[3];
            for (int i = 0; i < got.Length; i++)
                Assert.True(received.TryTake(out got[i], 5000));
            Assert.Equal(new byte[] { 0x2A, 0xE9, 0x00 }, got);

            mgr.UnRegisterReceiveListener(listener);
            peer.Write(0x01);
            // After unregistering, a new byte must not reach the collection within 500 ms.
            Assert.False(received.TryTake(out byte _, 500));
            Assert.Equal(0, emptyCalls);
            mgr.ClosePort();
        }

        [Fact]
        public void CharsAndStringsGoOutAsTheirLowByte()
        {
            using SerialPeer peer = new SerialPeer(5);
            SerialCommManager mgr = SerialCommManager.GetSerialPortManager(5);
            List<byte> sent = new List<byte>();
            mgr.RegisterSentListener((m, data, length) => sent.AddRange(data.Take(length)));
            mgr.OpenPort();

            // 'é' is U+00E9, so its low byte 0xE9 goes out as one byte, followed by 0x5E for '^'.
            mgr.Send("é^");
            mgr.Send(new[] { 'a', 'b' });
            mgr.Send(new List<char> { 'c' });
            mgr.Send('\u00FF');

            Assert.Equal(new byte[] { 0xE9, 0x5E, 0x61, 0x62, 0x63, 0xFF }, peer.Read(6));
            Assert.Equal(6, sent.Count);
            mgr.ClosePort();
        }

        [Fact]
        public void BadPortNumbersAreRejected()
        {
            // Ports 0 and 16 fail the number check with this exact message, while 15 passes it and
            // fails later.
            Assert.Equal("Port 0 is invalid.", Assert.Throws<ApplicationException>(() => SerialCommManager.GetSerialPortManager(0)).Message);
            Assert.Equal("Port 16 is invalid.", Assert.Throws<ApplicationException>(() => SerialCommManager.GetSerialPortManager(16)).Message);

            File.Delete("COM15");
            // With the ./COM15 link removed, port 15 fails while the port is being set up, and the
            // message starts with "Failed to initialize port".
            Assert.StartsWith("Failed to initialize port", Assert.Throws<ApplicationException>(() => SerialCommManager.GetSerialPortManager(15)).Message);
        }
    }
}
