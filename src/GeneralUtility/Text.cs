/*
 * Converts between arrays and hex text. The formatting methods print each element as upper-case
 * hex and return "null" for a null array. HexStringToArray does the reverse, turning
 * whitespace-separated hex tokens back into bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RalriVel.GeneralUtility
{
    public class Text
    {
        #region ArrayToHexString
        public static string ArrayToHexString(byte[] data, int offset, int length)
        {
            if (data != null)
            {
                StringBuilder sb = new StringBuilder();
                // Indexes outside the array are skipped rather than thrown on. For example, offset
                // -1 and length 3 over {0xAB, 0xCD} skips x=-1 and gives "AB CD ", with a space
                // after every byte.
                for (int x = offset; x < offset + length; x++)
                {
                    if (x >= 0 && x < data.Length)
                        sb.Append(String.Format("{0:X2} ", data[x]));
                }
                return sb.ToString();
            }

            return "null";
        }

        public static string ArrayToHexStringPrefix(byte[] data)
        {
            if (data != null)
            {
                StringBuilder sb = new StringBuilder();
                for (int x = 0; x < data.Length; x++)
                {
                    if (x >= 0 && x < data.Length)
                    {
                        sb.Append(string.Format("0x{0:X2}", data[x]));
                        // A space goes only between bytes, so {1, 2} gives "0x01 0x02" with no
                        // trailing space, and an empty array gives "".
                        if (data.Length - 1 - x > 0)
                            sb.Append(string.Format(" "));
                    }
                }
                return sb.ToString();
            }

            return "null";
        }

        public static string ArrayToHexString(byte[] data)
        {
            // A null array is passed on unchanged, so the result is the "null" text of the
            // three-argument overload.
            if (data != null)
                return ArrayToHexString(data, 0, data.Length);
            else
                return ArrayToHexString(data, 0, 0);
        }

        /// <summary>
        /// Each int takes eight hex digits, and negative values show their two's-complement bits,
        /// so -1 prints as "FFFFFFFF ".
        /// </summary>
        public static string ArrayToHexString(int[] data, int offset, int length)
        {
            if (data != null)
            {
                StringBuilder sb = new StringBuilder();
                for (int x = offset; x < offset + length; x++)
                {
                    if (x >= 0 && x < data.Length)
                        sb.Append(String.Format("{0:X8} ", data[x]));
                }
                return sb.ToString();
            }

            return "null";
        }

        public static string ArrayToHexString(int[] data)
        {
            if (data != null)
                return ArrayToHexString(data, 0, data.Length);
            else
                return ArrayToHexString(data, 0, 0);
        }
        #endregion

        /// <summary>
        /// Tokens that TryParse rejects are dropped silently, so "0a zz 1F" gives {0x0A, 0x1F}. A
        /// result with no valid bytes is null rather than an empty array.
        /// </summary>
        public static byte[] HexStringToArray(string str)
        {
            str = str.ToUpper();
            List<byte> data = new List<byte>();
            byte b = 0;
            char[] toBeRemoved = { ' ', '\r', '\n', '\t' };

            // RemoveEmptyEntries stops runs of spaces or line breaks from producing empty tokens.
            string[] byteStrings = str.Split(toBeRemoved, StringSplitOptions.RemoveEmptyEntries);
            foreach (string byteStr in byteStrings)
            {
                if (Byte.TryParse(byteStr, System.Globalization.NumberStyles.HexNumber, null, out b))
                    data.Add(b);
            }
            if (data.Count > 0)
                return data.ToArray();
            return null;
        }
    }
}
