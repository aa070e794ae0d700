using System.Diagnostics;

namespace RalriVel.Tests
{
    /// <summary>
    /// Stand-in for the device on the other end of a serial port: socat joins a pseudo-terminal
    /// linked as ./COMn, which SerialCommManager opens, to one linked as ./PEERn, which the test
    /// reads and writes as the device.
    /// </summary>
    public sealed class SerialPeer : IDisposable
    {
        private readonly Process _socat;
        private readonly FileStream _stream;
        private readonly string _com, _peer;

        public SerialPeer(int port)
        {
            string com = _com = "COM" + port, peer = _peer = "PEER" + port;
            File.Delete(com);
            File.Delete(peer);
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={com} pty,raw,echo=0,link={peer}");
            for (int i = 0; i < 100 && !(File.Exists(com) && File.Exists(peer)); i++)
                Thread.Sleep(50);
            _stream = new FileStream(peer, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        /// <summary>Reads count bytes that reached the device, failing after five seconds.</summary>
        public byte[] Read(int count)
        {
            byte[] buffer = new byte[count];
            int got = 0;
            Task reading = Task.Run(() => { while (got < count) got += _stream.Read(buffer, got, count - got); });
            Assert.True(reading.Wait(5000), $"the device got {got} of {count} bytes");
            return buffer;
        }

        public void Write(params byte[] data)
        {
            _stream.Write(data, 0, data.Length);
            _stream.Flush();
        }

        public void Dispose()
        {
            _socat.Kill();
            _socat.WaitForExit();
            _stream.Dispose();
            File.Delete(_com);
            File.Delete(_peer);
        }
    }
}
