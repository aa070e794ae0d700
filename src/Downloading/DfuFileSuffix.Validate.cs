using System;

using RalriVel.Checksum;

namespace RalriVel.Downloading
{
    /// <summary>
    /// Reading a DFU file suffix back from data, and appending a new one.
    /// </summary>
    public partial class DfuFileSuffix
    {
        /// <summary>
        /// Validates the DFU file suffix of an array of data and hands out the fields read from it.
        /// </summary>
        /// <param name="data">Data to validate</param>
        /// <param name="suffix">The suffix read from the data; set only when the result is Ok</param>
        /// <returns>Returns the validity of the DFU file</returns>
        public static Status Validate(byte[] data, out DfuFileSuffix suffix)
        {
            suffix = null;
            DfuFileSuffix read = new DfuFileSuffix();
            if (data == null || data.Length < read.bLength)
                return Status.InvalidData;

            // The suffix is the last 16 bytes, in the layout ToBinary writes.
            int start = data.Length - read.bLength;
            if (data[start + 8] != 0x55 || data[start + 9] != 0x46 || data[start + 10] != 0x44)
                return Status.NoSuffix;

            read.bcdDevice = BitConverter.ToUInt16(data, start);
            read.idProduct = BitConverter.ToUInt16(data, start + 2);
            read.idVendor = BitConverter.ToUInt16(data, start + 4);
            read.bcdDFU = BitConverter.ToUInt16(data, start + 6);
            read.bLength = data[start + 11];
            read.dwCRC = BitConverter.ToUInt32(data, start + 12);

            if (read.bcdDFU != 0x0110)
                return Status.InvalidVersion;

            if (read.dwCRC != CRC32.CalcX366(0xffffffff, data, data.Length - 4))
                return Status.InvalidCrc;

            suffix = read;
            return Status.Ok;
        }

        /// <summary>
        /// Appends a version 1.1 DFU file suffix with the given device IDs to the data.
        /// </summary>
        /// <param name="data">Data without a suffix</param>
        /// <param name="dataWithSuffix">The data followed by the new suffix</param>
        /// <param name="crc32">The CRC stored in the new suffix</param>
        /// <returns>Ok, or the reason no suffix was appended</returns>
        public static Status AppendSuffix(byte[] data, out byte[] dataWithSuffix, out uint crc32,
            ushort idVendor, ushort idProduct, ushort bcdDevice)
        {
            dataWithSuffix = null;
            crc32 = 0;
            if (data == null)
                return Status.InvalidData;

            if (Validate(data) == Status.Ok)
                return Status.SuffixAlreadyExists;

            DfuFileSuffix suffix = new DfuFileSuffix();
            Status status = suffix.Init(data, idVendor, idProduct, bcdDevice);
            if (status != Status.Ok)
                return status;

            byte[] bin = suffix.ToBinary();
            dataWithSuffix = new byte[data.Length + bin.Length];
            data.CopyTo(dataWithSuffix, 0);
            bin.CopyTo(dataWithSuffix, data.Length);
            crc32 = suffix.dwCRC;
            return Status.Ok;
        }
    }
}
