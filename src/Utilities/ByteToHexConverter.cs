using System;
using System.Linq;

namespace flooding_simulator.Utilities
{
    /// <summary>
    /// Converts between byte arrays and uppercase hex text, two characters per byte, high nibble
    /// first.
    /// </summary>
    class ByteToHexConverter
    {
        static readonly char[] HEX_DIGITS = "0123456789ABCDEF".ToArray();

        public static string ToHexString(byte[] buffer)
        {
            var chars = new char[buffer.Length * 2];

            for (var i = 0; i < buffer.Length; i++)
            {
                //for nibbles that are 0-9 this produces '0' - '9', for nibbles 10-15 this produces 'A' - 'F'

                var b = buffer[i] & 0xFF; //Mask out Sign Extended bits with a bitwise AND

                chars[i * 2] = HEX_DIGITS[b >> 4]; //Take upper nibble by right shifting 4 bits
                                                   //Take lower nibble by bitwise AND with 0x0F
                chars[i * 2 + 1] = HEX_DIGITS[b & 0x0F];
            }

            return new string(chars);
        }

        /// <summary>
        /// Accepts either letter case because the text is upper-cased first; an odd length or any
        /// non-hex character throws.
        /// </summary>
        public static byte[] ToBuffer(string s)
        {
            if (s.Length % 2 != 0)
            {
                throw new ArgumentException("invalid string size");
            }   
            
            s = s.ToUpper();

            var buffer = new byte[s.Length >> 1];


            for (int i = 0; i < s.Length; i++)
            {
                byte c;

                if ('A' <= s[i] && s[i] <= 'F')
                {
                    c = (byte)(10 + (s[i] - 'A')); // A..F
                }
                else if ('0' <= s[i] && s[i] <= '9')
                {
                    c = (byte)(s[i] - '0');
                }
                else
                {
                    throw new ArgumentException("invalid string");
                }

                // Even positions fill the high nibble and odd positions the low one; "1F" gives
                // 0x10 | 0x0F = 0x1F.
                buffer[i >> 1] |= (i % 2 == 0) ? (byte)(c << 4) : c;
            }

            return buffer;

        }
    }
}
