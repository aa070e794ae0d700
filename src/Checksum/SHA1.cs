namespace RalriVel.Checksum
{
    using System;
    using System.Text;

    /// <summary>
    /// SHA-1 hash calculation.
    /// </summary>
    public class SHA1
    {
        /// <summary>
        /// Holds the five digest words. ToByteArray writes each word big-endian, which gives the
        /// standard 20-byte SHA-1 digest order.
        /// </summary>
        public struct SHA1Hash
        {
            public uint HASH0;
            public uint HASH1;
            public uint HASH2;
            public uint HASH3;
            public uint HASH4;

            public byte[] ToByteArray()
            {
                byte[] data = new byte[20];

                byte[] h0data = { (byte)(HASH0 >> 24), (byte)(HASH0 >> 16), (byte)(HASH0 >> 8), (byte)HASH0 };
                byte[] h1data = { (byte)(HASH1 >> 24), (byte)(HASH1 >> 16), (byte)(HASH1 >> 8), (byte)HASH1 };
                byte[] h2data = { (byte)(HASH2 >> 24), (byte)(HASH2 >> 16), (byte)(HASH2 >> 8), (byte)HASH2 };
                byte[] h3data = { (byte)(HASH3 >> 24), (byte)(HASH3 >> 16), (byte)(HASH3 >> 8), (byte)HASH3 };
                byte[] h4data = { (byte)(HASH4 >> 24), (byte)(HASH4 >> 16), (byte)(HASH4 >> 8), (byte)HASH4 };

                Buffer.BlockCopy(h0data, 0, data, 0, h0data.Length);
                Buffer.BlockCopy(h1data, 0, data, h0data.Length, h1data.Length);
                Buffer.BlockCopy(h2data, 0, data, h0data.Length + h1data.Length, h2data.Length);
                Buffer.BlockCopy(h3data, 0, data, h0data.Length + h1data.Length + h2data.Length, h3data.Length);
                Buffer.BlockCopy(h4data, 0, data, h0data.Length + h1data.Length + h2data.Length + h3data.Length, h4data.Length);

                return data;
            }

            /// <summary>
            /// Uppercase hex pairs separated by spaces, for example "DA 39 A3 ...".
            /// </summary>
            public override string ToString()
            {
                byte[] bytes = this.ToByteArray();
                StringBuilder str = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    str.AppendFormat("{0:X2}", bytes[i]);
                    if (i != bytes.Length - 1)
                        str.Append(" ");
                }
                return str.ToString();
            }
        }

        /// <summary>
        /// Message_Block holds one byte per uint entry, so every value stored in it must stay below
        /// 256.
        /// </summary>
        private uint[] Message_Digest;  //[5]         /* Message Digest (output)          */
        private uint Length_Low;                      /* Message length in bits           */
        private uint Length_High;                     /* Message length in bits           */
        private uint[] Message_Block;   //[64]        /* 512-bit message blocks           */
        private uint Message_Block_Index;             /* Index into message block array   */
        private bool Computed;                        /* Is the digest computed?          */
        private bool Corrupted;                       /* Is the message digest corrupted? */

        /// <summary>
        /// The starting digest words are the initial hash values from the SHA-1 standard.
        /// </summary>
        public SHA1()
        {
            Message_Block = new uint[64];
            Length_Low = 0;
            Length_High = 0;
            Message_Block_Index = 0;

            Message_Digest = new uint[5];
            Message_Digest[0] = 0x67452301;
            Message_Digest[1] = 0xEFCDAB89;
            Message_Digest[2] = 0x98BADCFE;
            Message_Digest[3] = 0x10325476;
            Message_Digest[4] = 0xC3D2E1F0;

            Computed = false;
            Corrupted = false;
        }

        #region Public

        public static SHA1Hash Calc(byte[] data)
        {
            return Calc(data, data.Length, 0);
        }

        public static SHA1Hash Calc(byte[] data, int length)
        {            
            return Calc(data, length, 0);
        }

        /// <summary>
        /// A new instance is used for each call, so there is no state shared between calls. If
        /// Corrupted is set, the digest words are returned unpadded.
        /// </summary>
        public static SHA1Hash Calc(byte[] data, int length, int offset)
        {
            SHA1 sha1 = new SHA1();
            SHA1Hash hash = new SHA1Hash();
            hash.HASH0 = 0;
            hash.HASH1 = 0;
            hash.HASH2 = 0;
            hash.HASH3 = 0;
            hash.HASH4 = 0;
            sha1.SHA1Input(data, length, offset);
            sha1.SHA1Result();
            hash.HASH0 = sha1.Message_Digest[0];
            hash.HASH1 = sha1.Message_Digest[1];
            hash.HASH2 = sha1.Message_Digest[2];
            hash.HASH3 = sha1.Message_Digest[3];
            hash.HASH4 = sha1.Message_Digest[4];
            return hash;
        }

        public static byte[] ConvertToByteArray(SHA1Hash sha1)
        {
            return sha1.ToByteArray();
        }
        #endregion

        #region Private

        /*  SHA1CircularShift
            
        PURPOSE:
            Performs a circular left shift operation
        
        PARAMETERS:
            bits: [in]
                How many bits to shift (1-31)
        
            word: [in]
                The value to shift (assumes a 32-bit integer)
        
        RETURN VALUE:
            The shifted value.
        */

        private uint SHA1CircularShift(int bits, uint word)
        {
            // Valid for bits from 1 to 31. With 0, the right shift by 32 would be masked to 0 and
            // the result would not be a rotation.
            return (word << bits & 0xffffffff) | (word >> (32 - bits));
        }

        /*  SHA1Result
        
        PURPOSE:
            Completes the message digest.
        
        RETURN VALUE:
            true - success
            false - failure
        */
        private bool SHA1Result()
        {
            if (Corrupted)
            {
                return false;
            }
            // Padding runs only once, so calling this again does not change the digest.
            if (!Computed)
            {
                SHA1PadMessage();
                Computed = true;
            }

            return true;
        }

        /*  SHA1Input
        
        PURPOSE:
            Accepts an array of octets as the next portion of the message.
        
        PARAMETERS:
            message_array: [in]
                An array of characters representing the next portion of the
                message.
        
            length: [in]
                The length of the message in message_array
        
            offset: [in]
                The start of the message in message_array
        
        RETURN VALUE:
            None
        */
        private void SHA1Input(byte[] message_array, int length, int offset)
        {
            int I = 0;

            // An empty input returns before any work, and padding alone then gives the digest of
            // the empty message.
            if (length == 0) return;

            // Input after the digest is finished marks the hash as corrupted instead of extending
            // it.
            if (Computed || Corrupted)
            {
                Corrupted = true;
                return;
            }

            // The loop body runs once. It only repeats if Corrupted is set, and then it would read
            // the same range again.
            do
            {
                for (int i = 0; i < length; i++)
                {
                    Message_Block[Message_Block_Index++] = message_array[offset + I++];

                    // Length is counted in bits, with a carry into Length_High when Length_Low
                    // overflows every 2^29 bytes.
                    Length_Low += 8;
                    Length_Low &= 0xffffffff;               /* Force it to 32 bits */
                    if (Length_Low == 0)
                    {
                        Length_High++;
                        Length_High &= 0xffffffff;          /* Force it to 32 bits */
                        if (Length_High == 0)
                        {
                            /* Message is too long, implementation error. */
                            Corrupted = true;
                        }
                    }

                    // A full 64-byte block is processed right away, and that resets
                    // Message_Block_Index to 0.
                    if (Message_Block_Index == 64)
                    {
                        SHA1ProcessMessageBlock();
                    }
                }
            } while (Corrupted);
        }

        /*  SHA1ProcessMessageBlock
        
        PURPOSE:
            Processes the next 512 bits of the message stored in the
            message_block array. Many of the variable names in this
            code, especially the single character names, were used
            because those were the names used in the publication.
        
        PARAMETERS:
            None.
        
        RETURN VALUE:
            None.
        */
        private void SHA1ProcessMessageBlock()
        {
            uint[] K =                    /* Constants defined in SHA-1   */
            {
                0x5A827999,
                0x6ED9EBA1,
                0x8F1BBCDC,
                0xCA62C1D6
            };

            uint[] W = new uint[80];      /* Word sequence */

            /* Initialize the first 16 words in the array W */
            int t = 0;
            for (; t < 16; t++)
            {
                // Packs four bytes big-endian into each word. This relies on every entry holding a
                // value below 256.
                W[t] = Message_Block[t * 4] << 24;
                W[t] |= Message_Block[t * 4 + 1] << 16;
                W[t] |= Message_Block[t * 4 + 2] << 8;
                W[t] |= Message_Block[t * 4 + 3];
            }

            t = 16;
            for (; t < 80; t++)
            {
                W[t] = SHA1CircularShift(1, W[t - 3] ^ W[t - 8] ^ W[t - 14] ^ W[t - 16]);
            }

            uint A = Message_Digest[0];
            uint B = Message_Digest[1];
            uint C = Message_Digest[2];
            uint D = Message_Digest[3];
            uint E = Message_Digest[4];

            t = 0;


            uint tmp;                     /* Temporary word value */

            for (; t < 20; t++)
            {
                // The results wrap modulo 2^32, which the masks make explicit.
                tmp = SHA1CircularShift(5, A) + ((B & C) | ((~B) & D)) + E + W[t] + K[0];
                tmp &= 0xffffffff;
                E = D;
                D = C;
                C = SHA1CircularShift(30, B);
                B = A;
                A = tmp;
            }

            for (; t < 40; t++)
            {
                tmp = SHA1CircularShift(5, A) + (B ^ C ^ D) + E + W[t] + K[1];
                tmp &= 0xffffffff;
                E = D;
                D = C;
                C = SHA1CircularShift(30, B);
                B = A;
                A = tmp;
            }

            for (; t < 60; t++)
            {
                tmp = SHA1CircularShift(5, A) +
                        (B & C | B & D | C & D) + E + W[t] + K[2];
                tmp &= 0xffffffff;
                E = D;
                D = C;
                C = SHA1CircularShift(30, B);
                B = A;
                A = tmp;
            }

            for (; t < 80; t++)
            {
                tmp = SHA1CircularShift(5, A) + (B ^ C ^ D) + E + W[t] + K[3];
                tmp &= 0xffffffff;
                E = D;
                D = C;
                C = SHA1CircularShift(30, B);
                B = A;
                A = tmp;
            }

            Message_Digest[0] = (Message_Digest[0] + A) & 0xffffffff;
            Message_Digest[1] = (Message_Digest[1] + B) & 0xffffffff;
            Message_Digest[2] = (Message_Digest[2] + C) & 0xffffffff;
            Message_Digest[3] = (Message_Digest[3] + D) & 0xffffffff;
            Message_Digest[4] = (Message_Digest[4] + E) & 0xffffffff;

            // The next input or padding starts a new block.
            Message_Block_Index = 0;
        }

        /*  SHA1PadMessage
        
        PURPOSE:
            According to the standard, the message must be padded to an even
            512 bits.  The first padding bit must be a '1'.  The last 64 bits
            represent the length of the original message.  All bits in between
            should be 0.  This function will pad the message according to those
            rules by filling the message_block array accordingly.  It will also
            call the ProcessMessageBlock function provided appropriately.  When it
            returns, it can be assumed that the message digest has been computed.
        
        PARAMETERS:
            None.
        
        RETURN VALUE:
            None.
        */
        private void SHA1PadMessage()
        {
            /*
            *  Check to see if the current message block is too small to hold
            *  the initial padding bits and length.  If so, we will pad the
            *  block, process it, and then continue padding into a second
            *  block.
            */
            unchecked
            {
                // The 0x80 byte plus the 8 length bytes need 9 bytes. After 56 or more data bytes
                // they no longer fit, so an extra block of padding is processed first.
                if (Message_Block_Index > 55)
                {
                    Message_Block[Message_Block_Index++] = 0x80;
                    while (Message_Block_Index < 64)
                    {
                        Message_Block[Message_Block_Index++] = 0;
                    }

                    SHA1ProcessMessageBlock();

                    while (Message_Block_Index < 56)
                    {
                        Message_Block[Message_Block_Index++] = 0;
                    }
                }
                else
                {
                    Message_Block[Message_Block_Index++] = 0x80;
                    while (Message_Block_Index < 56)
                    {
                        Message_Block[Message_Block_Index++] = 0;
                    }
                }

                /* Store the message length as the last 8 octets */
                Message_Block[56] = Length_High >> 24;
                // Entries store full shifted words. Only the low byte of each is meant to matter,
                // which holds as long as W is built from bytes.
                Message_Block[57] = Length_High >> 16;
                Message_Block[58] = Length_High >> 8;
                Message_Block[59] = Length_High;

                Message_Block[60] = Length_Low >> 24;
                Message_Block[61] = Length_Low >> 16;
                Message_Block[62] = Length_Low >> 8;
                Message_Block[63] = Length_Low;

                // The last block holds the length, and after processing it Message_Digest holds
                // the final hash.
                SHA1ProcessMessageBlock();
            }
        }
        #endregion
    }
}
