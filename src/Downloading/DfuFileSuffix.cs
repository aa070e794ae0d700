using System;
using System.Collections.Generic;
using System.Text;

using RalriVel.GeneralUtility;
using RalriVel.Checksum;
using System.Diagnostics;

namespace RalriVel.Downloading
{
    /// <summary>
    /// DFU file suffix.
    /// Check the "DFU File Format Specification, Section 3.2.2" for reference.
    /// </summary>
    public partial class DfuFileSuffix
    {
        #region States
        /// <summary>
        /// Result of calling Validate on a DFU file suffix.
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// Suffix has all valid parts.
            /// </summary>
            Ok,

            /// <summary>
            /// No suffix detected at all.
            /// </summary>
            NoSuffix,

            /// <summary>
            /// The CRC of the suffix does not match the data.
            /// </summary>
            InvalidCrc,

            /// <summary>
            /// A DFU suffix already exists on the specified file.
            /// </summary>
            SuffixAlreadyExists,

            /// <summary>
            /// Version of DFU file suffix to test this file is unknown.
            /// </summary>
            InvalidVersion,

            /// <summary>
            /// The data passed as a parameter was null, entirely wrong or otherwise
            /// unusable.
            /// </summary>
            InvalidData,

            /// <summary>
            /// An unexpected error occurred.
            /// </summary>
            Error,
        };
        #endregion

        #region Properties
        /// <summary>
        /// CRC value of the firmware including the DFU suffix (except the CRC value).
        /// </summary>
        public uint dwCRC { get; private set; }
        /// <summary>
        /// Length of the DFU suffix.
        /// </summary>
        public byte bLength { get; private set; }
        /// <summary>
        /// Field that allows to recognise DFU file. (Contains "UFD".)
        /// </summary>
        public uint ucDfuSignature { get; private set; }
        /// <summary>
        /// BCD of DFU revision number.
        /// </summary>
        public ushort bcdDFU { get; private set; }
        /// <summary>
        /// USB vendor identificator.
        /// </summary>
        public ushort idVendor { get; private set; }
        /// <summary>
        /// USB product identificator.
        /// </summary>
        public ushort idProduct { get; private set; }
        /// <summary>
        /// BCD USB device release number.
        /// </summary>
        public ushort bcdDevice { get; private set; }
        #endregion


        /// <summary>
        /// Sets the defaults for a version 1.1 suffix: 16 bytes long, signature bytes written as
        /// 0x55 0x46 0x44, and all device IDs zero until Init is called.
        /// </summary>
        public DfuFileSuffix()
        {
            dwCRC = 0;
            bLength = 16;
            ucDfuSignature = 0x444655;
            bcdDFU = 0x0110;
            idVendor = 0;
            idProduct = 0;
            bcdDevice = 0;
        }

        /// <summary>
        /// Shorthand for Init with version "1.1", the only version the longer overload accepts.
        /// </summary>
        public Status Init(byte[] data, ushort idVendor, ushort idProduct, ushort bcdDevice)
        {
            return Init(data, idVendor, idProduct, bcdDevice, "1.1");
        }

        /// <summary>
        /// Stores the device IDs and computes dwCRC over the data plus the suffix, leaving out its
        /// last four bytes. On InvalidData or InvalidVersion the properties stay unchanged.
        /// </summary>
        public Status Init(byte[] data, ushort idVendor, ushort idProduct, ushort bcdDevice, string version)
        {
            if (data == null)
            {
                Debug.WriteLine("Null data passed to Init().");
                return Status.InvalidData;
            }

            // The string must match "1.1" exactly; "1.10" or "v1.1" are rejected.
            if (version != "1.1")
            {
                Debug.WriteLine(String.Format("Only DFU suffix version 1.1 is supported. Version \"{0}\" is not yet supported.", version));
                return Status.InvalidVersion;
            }

            // The IDs must be set before ToBinary, because they are serialized into the suffix and
            // so become part of the CRC.
            this.idVendor = idVendor;
            this.idProduct = idProduct;
            this.bcdDevice = bcdDevice;

            // dwCRC is still at its old value here. Those bytes sit in the last four places of the
            // suffix and are excluded from the CRC, so the old value has no effect.
            byte[] suffix = ToBinary();

            byte[] dataWithSuffix = new byte[data.Length + suffix.Length];
            data.CopyTo(dataWithSuffix, 0);
            Array.Copy(suffix, 0, dataWithSuffix, data.Length, suffix.Length);
            // The CRC covers everything except its own four bytes. For 100 data bytes the buffer
            // is 116 long and the CRC spans the first 112.
            dwCRC = CRC32.CalcX366(0xffffffff, dataWithSuffix, dataWithSuffix.Length - 4);

            return Status.Ok;
        }

        /// <summary>
        /// Serializes the suffix little-endian, in the reverse order of the fields, with the CRC in
        /// the last four bytes. It always writes indices 0 to 15, so bLength must be at least 16.
        /// </summary>
        public byte[] ToBinary()
        {
            // bLength is a byte, so this only catches zero.
            if (bLength <= 0)
                return null;

            byte[] bin = new byte[bLength];
            bin[0] = (byte)(bcdDevice & 0xff);
            bin[1] = (byte)((bcdDevice & 0xff00) >> 8);
            bin[2] = (byte)(idProduct & 0xff);
            bin[3] = (byte)((idProduct & 0xff00) >> 8);
            bin[4] = (byte)(idVendor & 0xff);
            bin[5] = (byte)((idVendor & 0xff00) >> 8);
            bin[6] = (byte)(bcdDFU & 0xff);
            bin[7] = (byte)((bcdDFU & 0xff00) >> 8);
            // Only the low three bytes of the signature are written. Bits above 0xFFFFFF would be
            // lost.
            bin[8] = (byte)(ucDfuSignature & 0xff);
            bin[9] = (byte)((ucDfuSignature & 0xff00) >> 8);
            bin[10] = (byte)((ucDfuSignature & 0xff0000) >> 16);
            bin[11] = bLength;
            bin[12] = (byte)(dwCRC & 0xff);
            bin[13] = (byte)((dwCRC & 0xff00) >> 8);
            bin[14] = (byte)((dwCRC & 0xff0000) >> 16);
            bin[15] = (byte)((dwCRC & 0xff000000) >> 24);
            return bin;
        }

        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            str.Append("[ ");
            str.AppendFormat("dwCRC = {0:X8}, ", this.dwCRC);
            str.AppendFormat("bLength = {0}, ", this.bLength);
            str.AppendFormat("ucDfuSignature = {0:X6}, ", this.ucDfuSignature);
            str.AppendFormat("bcdDFU = {0:X4}, ", this.bcdDFU);
            str.AppendFormat("idVendor = {0:X4}, ", this.idVendor);
            str.AppendFormat("idProduct = {0:X4}, ", this.idProduct);
            str.AppendFormat("bcdDevice = {0:X4} ", this.bcdDevice);
            str.Append("]");
            return str.ToString();
        }

        /// <summary>
        /// Validates the DFU file suffix of an array of data.
        /// </summary>
        /// <param name="data">Data to validate</param>
        /// <returns>Returns the validity of the DFU file</returns>
        public static Status Validate(byte[] data)
        {
            // The out value is thrown away; only the status is returned.
            DfuFileSuffix suffix;
            return Validate(data, out suffix);
        }
    }
}
