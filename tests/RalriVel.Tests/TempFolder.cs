namespace RalriVel.Tests
{
    /// <summary>
    /// A temporary folder for the bank, font and BIX files a test writes; removed on Dispose.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public string Dir { get; } = Directory.CreateTempSubdirectory("ralrivel").FullName + "/";

        public string Write(string name, byte[] data)
        {
            File.WriteAllBytes(Dir + name, data);
            return Dir + name;
        }

        /// <summary>A 64 KiB bank file whose every byte is fill.</summary>
        public string Bank(string name, byte fill)
        {
            return Write(name, Enumerable.Repeat(fill, FirmwareFileUtils.BankSize).ToArray());
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
