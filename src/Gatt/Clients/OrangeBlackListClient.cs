/*
 * Recognises a data section whose first four bytes form a fixed 32-bit marker, and turns every
 * byte after the marker into a two-character uppercase hex entry of a blacklist. Process tags the
 * object with protocol "oble" and writes the entries under "blacklist", the fields BlacklistFilter
 * reads to replace its list.
 */
using flooding_simulator.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace flooding_simulator.Gatt.Clients
{
    internal class OrangeBlackListClient : BeaconProtocolClient
    {
        public static readonly string KEY = "oble";

        private static readonly int OBLE_32_BIT_UUID_OFFSET = 0;
        private static readonly int OBLE_32_BIT_UUID = 0x4F424C45; // OBLE hex code ASCII
        private static readonly int BLACKLIST_OFFSET = 4;
        /// <summary>
        /// Only the marker is required, so a 4-byte section is accepted and yields an empty
        /// blacklist.
        /// </summary>
        private static readonly int MIN_FIELD_LENGTH = 4;

        public bool DoSupport(byte[] dataSectionRawData)
        {
            if (dataSectionRawData == null)
            {
                return false;
            }

            if (dataSectionRawData.Length < MIN_FIELD_LENGTH)
            {
                return false;
            }

            int uuidRaw = (0xFF & dataSectionRawData[OBLE_32_BIT_UUID_OFFSET]) << 24
                | (0xFF & dataSectionRawData[OBLE_32_BIT_UUID_OFFSET + 1]) << 16
                | (0xFF & dataSectionRawData[OBLE_32_BIT_UUID_OFFSET + 2]) << 8
                | (0xFF & dataSectionRawData[OBLE_32_BIT_UUID_OFFSET + 3]);

            return (uuidRaw == OBLE_32_BIT_UUID);
        }

        /// <summary>
        /// Precondition: DoSupport accepted the bytes; with fewer than 4 bytes the array size below
        /// is negative and the allocation throws.
        /// </summary>
        public void Process(byte[] dataSectionRawData, JObject jObject)
        {
            jObject["model"] = "oble";
            jObject["protocol"] = "oble";
            HashSet<string> blacklist = new HashSet<string>();

            byte[] blacklistBytes = new byte[dataSectionRawData.Length - BLACKLIST_OFFSET];
            Array.Copy(
                    dataSectionRawData, BLACKLIST_OFFSET,
                    blacklistBytes, 0,
                    dataSectionRawData.Length - BLACKLIST_OFFSET);

            String blacklistString = ByteToHexConverter.ToHexString(blacklistBytes).ToUpper();
            Console.Error.WriteLine("OrangeBlackListClient.Process(): blacklistString: " + blacklistString);
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            // The loop takes characters in pairs, one entry per byte. For example, "A10BA1" gives
            // "A1" and "0B", because the HashSet drops the repeat; the JArray then follows the
            // set's enumeration order.
            for (int i = 0; i < blacklistString.Length; i += 2)
            {
                stringBuilder.Append(blacklistString[i]);
                stringBuilder.Append(blacklistString[i + 1]);
                blacklist.Add(stringBuilder.ToString().ToUpper());
                stringBuilder.Clear();
            }
            jObject["blacklist"] = new JArray(blacklist.ToArray());

        }
    }
}
