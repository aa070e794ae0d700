/*
 * Writes multi-byte numbers most significant byte first. Each override takes the host-order bytes
 * from BitConverter, reverses them, and passes them to the inherited byte-array Write. On a
 * little-endian machine this gives big-endian output. Types that are not overridden, such as
 * strings and decimals, keep the base BinaryWriter layout.
 */
using System;
using System.Text;
using System.IO;

using System.Diagnostics;

namespace RalriVel.IO
{
    public class BEBinaryWriter : BinaryWriter
    {
        #region Constructors
        public BEBinaryWriter()
            : base()
        {
        }

        public BEBinaryWriter(Stream output)
            : base(output)
        {
        }

        public BEBinaryWriter(Stream output, Encoding encoding)
            : base(output, encoding)
        {
        }
        #endregion

        #region Overridden Methods
        public override void Write(short value)
        {
            // On a little-endian host, 0x1234 gives 34 12 here, and the reversal writes 12 34.
            byte[] bytes = BitConverter.GetBytes(value);
            Debug.Assert(bytes.Length == 2);
            Array.Reverse(bytes, 0, 2);
            // This resolves to the byte-array overload, which is not overridden, so the call does
            // not recurse back into these methods.
            Write(bytes);
        }

        public override void Write(ushort value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Debug.Assert(bytes.Length == 2);
            Array.Reverse(bytes, 0, 2);
            Write(bytes);
        }

        public override void Write(int value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Debug.Assert(bytes.Length == 4);
            Array.Reverse(bytes, 0, 4);
            Write(bytes);
        }

        public override void Write(uint value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Debug.Assert(bytes.Length == 4);
            Array.Reverse(bytes, 0, 4);
            Write(bytes);
        }

        public override void Write(long value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Debug.Assert(bytes.Length == 8);
            Array.Reverse(bytes, 0, 8);
            Write(bytes);
        }

        public override void Write(ulong value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Debug.Assert(bytes.Length == 8);
            Array.Reverse(bytes, 0, 8);
            Write(bytes);
        }

        public override void Write(float value)
        {
            // The float's IEEE-754 bits are reversed like an integer's, so 1.0f is written as 3F
            // 80 00 00.
            byte[] bytes = BitConverter.GetBytes(value);
            Debug.Assert(bytes.Length == 4);
            Array.Reverse(bytes, 0, 4);
            Write(bytes);
        }

        public override void Write(double value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Debug.Assert(bytes.Length == 8);
            Array.Reverse(bytes, 0, 8);
            Write(bytes);
        }
        #endregion
    }
}
