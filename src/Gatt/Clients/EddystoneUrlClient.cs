/*
 * Recognises and decodes an Eddystone URL frame. DoSupport checks the identifier and frame type.
 * Process expands the scheme byte and the compressed suffix codes back into text, assuming
 * DoSupport accepted the same bytes.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace flooding_simulator.Gatt.Clients
{
    class EddystoneUrlClient : BeaconProtocolClient
    {
        public static readonly string KEY = "eddystone-url";

        private static readonly int EDDYSTONE_16_BIT_UUID_OFFSET = 0;

        private static readonly int EDDYSTONE_16_BIT_UUID = 0xAAFE;

        private static readonly int EDDYSTONE_FRAME_TYPE_OFFSET = 2;

        private static readonly int EDDYSTONE_URL_FRAME_TYPE = 0x10;

        private static readonly int CALIBRATED_RSSI_OFFSET = 3;

        private static readonly int URL_PREFIX_OFFSET = 4;

        private static readonly int URL_OFFSET = 5;

        /// <summary>
        /// At least one encoded URL byte must follow the scheme byte, so the section needs six
        /// bytes or more.
        /// </summary>
        private static readonly int MIN_URL_LENGTH = 1;

        /// <summary>
        /// Indexed by the scheme byte at offset 4, so the order of entries matters.
        /// </summary>
        private static readonly string[] URL_PREFIX_EXPANSION_TEXT =
        {
            "http://www.",
            "https://www.",
            "http://",
            "https://"
        };

        /// <summary>
        /// Indexed by the code of an encoded URL byte, so a byte of value 7 becomes ".com" and the
        /// order of entries matters.
        /// </summary>
        private static readonly string[] URL_EXPANSION_TEXT =
        {
            ".com/",
             ".org/",
             ".edu/",
             ".net/",
             ".info/",
             ".biz/",
             ".gov/",
             ".com",
             ".org",
             ".edu",
             ".net",
             ".info",
             ".biz",
             ".gov"
        };

        public bool DoSupport(byte[] dataSectionRawData)
        {
            if (dataSectionRawData == null)
            {
                return false;
            }

            if (dataSectionRawData.Length < URL_OFFSET + MIN_URL_LENGTH)
            {
                return false;
            }

            int twoBytesUid = (0xFF & dataSectionRawData[EDDYSTONE_16_BIT_UUID_OFFSET]) << 8
                    | (0xFF & dataSectionRawData[EDDYSTONE_16_BIT_UUID_OFFSET + 1]);

            int frameType = dataSectionRawData[EDDYSTONE_FRAME_TYPE_OFFSET];

            return twoBytesUid == EDDYSTONE_16_BIT_UUID && frameType == EDDYSTONE_URL_FRAME_TYPE;
        }

        public void Process(byte[] dataSectionRawData, JObject jObject)
        {
            jObject["model"] = "eddystone:url";
            jObject["protocol"] = "eddystone";
            jObject["type"] = "url";

            int calibratedRssi = dataSectionRawData[CALIBRATED_RSSI_OFFSET];

            int urlPrefixKey = dataSectionRawData[URL_PREFIX_OFFSET];
            string urlPrefixExpansionText = "";
            // A scheme byte outside 0 to 3 yields no prefix rather than an error.
            if (0 <= urlPrefixKey && urlPrefixKey < URL_PREFIX_EXPANSION_TEXT.Length)
            {
                urlPrefixExpansionText = URL_PREFIX_EXPANSION_TEXT[urlPrefixKey];
            }

            // Everything from offset 5 to the end is the encoded URL. ASCII decoding turns bytes
            // above 127 into '?'.
            int urlRawDataLength = dataSectionRawData.Length - URL_OFFSET;
            byte[] urlRawData = new byte[urlRawDataLength];
            Array.Copy(dataSectionRawData, URL_OFFSET, urlRawData, 0, urlRawDataLength);
            StringBuilder urlBuilder = new StringBuilder(urlPrefixExpansionText + Encoding.ASCII.GetString(urlRawData));

            for (int index = 0; index < urlBuilder.Length; index++)
            {
                int urlChar = urlBuilder[index];
                if (0 <= urlChar && urlChar < URL_EXPANSION_TEXT.Length)
                {
                    urlBuilder.Remove(index, 1);
                    urlBuilder.Insert(index, URL_EXPANSION_TEXT[urlChar]);
                }
            }

            System.Console.Error.WriteLine("EddystoneUrlClient.process(): calibratedRssi: " + calibratedRssi);
            System.Console.Error.WriteLine("EddystoneUrlClient.process(): url: " + urlBuilder.ToString());

            jObject["calibratedRssi"] = calibratedRssi;
            jObject["typeValue"] = urlBuilder.ToString();
        }
    }
}
