/*
 * Converts between a ulong and colon-separated MAC text. ToString writes uppercase hex, rejects
 * values needing more than 12 digits, left-pads with zeros to 12 and joins six two-digit groups
 * with colons. ToUlong removes the colons and parses base 16, which accepts either letter case.
 */
using System;
using System.Linq;

namespace flooding_simulator.Utilities
{
    class MacAddressStringToUlongConverter
    {
        private static readonly int MAC_ADDRESS_SIZE = 12;

        public static string ToString(ulong macAddressUlong)
        {
            string macAddressHexString = macAddressUlong.ToString("X").ToUpper();

            if (macAddressHexString.Length > MAC_ADDRESS_SIZE)
            {
                throw new ArgumentException("Invalid mac address ulong value");
            }

            //pad with zeros to 6 bytes to get mac address string in the form: aa:bb:cc:dd:ee:ff  
            macAddressHexString = macAddressHexString.PadLeft(MAC_ADDRESS_SIZE, '0');

            return String.Join(":", Enumerable.Range(0, 6).Select(i => macAddressHexString.Substring(i * 2, 2)));
        }

        public static ulong ToUlong(string macAddressString)
        {
            return Convert.ToUInt64(macAddressString.Replace(":", ""), 16);
        }

    }
}
