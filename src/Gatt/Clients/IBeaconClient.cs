/*
 * Recognises and decodes one beacon advertisement layout from data bytes that start at the 16-bit
 * manufacturer id. DoSupport checks the length, the manufacturer id and the subtype. Process
 * assumes those checks passed and reads fixed offsets without bounds checks. It then writes model,
 * protocol, calibrated RSSI, UUID, manufacturer id, major and minor into the given JSON object and
 * logs them to standard error.
 */
using flooding_simulator.Utilities;
using Newtonsoft.Json.Linq;
using System;

/**
 * https://developer.apple.com/ibeacon/
 * 
 * 
 * 02 : Sort of header?
 * 01 : 
 * 1A : Data length == 26 bytes
 * FF : Manufacturer ID in little endian
 * 4C 00 : Apple Inc
 * 02 : sub type
 * 15 : Sub type length
 * 01 12 23 34 45 56 67 78 89 9A AB BC CD DE EF F0 : iBeacon UUID
 * 27 05 : Major minor number
 * A3 : calibrated RSSI. It's signed 8 bit integer : -93
 * 
 */
namespace flooding_simulator.Gatt.Clients
{
    internal class IBeaconClient : BeaconProtocolClient
    {
        public static readonly string KEY = "ibeacon";

        /* FF 4C 00 02 15*/
        private static readonly int MANUFACTURER_16_BIT_ID_OFFSET = 0;
        private static readonly int APPLE_16_BIT_ID = 0x4C00;
        private static readonly int SUBTYPE_OFFSET = 2;
        private static readonly int IBEACON_SUBTYPE = 0x02;
        private static readonly int SUBTYPE_LENGTH_OFFSET = 3;
        private static readonly int SUBTYPE_LENGTH = 0x15; // == 21byte-long

        private static readonly int CALIBRATED_RSSI_OFFSET = 24;
        private static readonly int UUID_OFFSET = 4;
        private static readonly int UUID_SIZE = 16;

        private static readonly int MAJOR_NUMBER_OFFSET = 20;
        private static readonly int MINOR_NUMBER_OFFSET = 22;

        // manufacturer id (2B) + subtype (1B) + subtype length (1B) + UUID (16B) + major number (2B) + minor number (2B) + calibrated rssi (1B)
        private static readonly int MIN_FIELD_LENGTH = 25;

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
            //FF 4C 00 02
            int manufacturerId = (0xFF & dataSectionRawData[MANUFACTURER_16_BIT_ID_OFFSET]) << 8
                        | (0xFF & dataSectionRawData[MANUFACTURER_16_BIT_ID_OFFSET + 1]);
            int subtype = dataSectionRawData[SUBTYPE_OFFSET];
            return manufacturerId == APPLE_16_BIT_ID && subtype == IBEACON_SUBTYPE;
        }

        /// <summary>
        /// Precondition: DoSupport returned true for the same bytes; shorter input throws
        /// IndexOutOfRangeException at the first read past the end.
        /// </summary>
        public void Process(byte[] dataSectionRawData, JObject jObject)
        {
            jObject["model"] = "ibeacon";
            jObject["protocol"] = "ibeacon";
            int manufacturerId = (0xFF & dataSectionRawData[MANUFACTURER_16_BIT_ID_OFFSET]) << 8
                    | (0xFF & dataSectionRawData[MANUFACTURER_16_BIT_ID_OFFSET + 1]);

            int subtype = dataSectionRawData[SUBTYPE_OFFSET];


            // A signed byte, so A3 is stored as -93.
            int calibratedRssi = (sbyte)dataSectionRawData[CALIBRATED_RSSI_OFFSET];
            byte[] uuidRaw = new byte[UUID_SIZE];

            Array.Copy(
                    dataSectionRawData, UUID_OFFSET,
                    uuidRaw, 0,
                    UUID_SIZE);

            // The UUID's first 4 bytes, then 2 and 2, are packed big-endian so Guid prints them in
            // wire order; the last 8 bytes go in as an array, which Guid keeps in order.
            int uuidFirstPart = (0xFF & uuidRaw[0]) << 24
                    | (0xFF & uuidRaw[1]) << 16
                    | (0xFF & uuidRaw[2]) << 8
                    | (0xFF & uuidRaw[3]);
            int uuidSecondPart = (0xFF & uuidRaw[4]) << 8
                    | (0xFF & uuidRaw[5]);
            int uuidThirdPart = (0xFF & uuidRaw[6]) << 8
                    | (0xFF & uuidRaw[7]);
            byte[] uuidLastPart = new byte[UUID_SIZE / 2];
            Array.Copy(
                    uuidRaw, 8,
                    uuidLastPart, 0,
                    UUID_SIZE / 2);
            // Example: UUID bytes 01 12 23 34 45 56 67 78 89 9A AB BC CD DE EF F0 give
            // "01122334-4556-6778-899A-ABBCCDDEEFF0"; the short casts keep the 16-bit patterns, so
            // halves above 0x7FFF still print correctly.
            String uuid = new Guid(
                uuidFirstPart,
                (short)uuidSecondPart,
                (short)uuidThirdPart,
                uuidLastPart).ToString().ToUpper();

            // Major and minor are unsigned 16-bit big-endian values in 0..65535; bytes 01 02 at
            // offset 20 give major 258.
            int majorNumber = (0xFF & dataSectionRawData[MAJOR_NUMBER_OFFSET]) << 8
                    | (0xFF & dataSectionRawData[MAJOR_NUMBER_OFFSET + 1]);
            int minorNumber = (0xFF & dataSectionRawData[MINOR_NUMBER_OFFSET]) << 8
                    | (0xFF & dataSectionRawData[MINOR_NUMBER_OFFSET + 1]);
            Console.Error.WriteLine("IBeaconClient.process(): manufacturerId: " + manufacturerId);
            Console.Error.WriteLine("IBeaconClient.process(): subtype: " + subtype);
            Console.Error.WriteLine("IBeaconClient.process(): uuid string: " + uuid);
            Console.Error.WriteLine("IBeaconClient.process(): major: " + majorNumber);
            Console.Error.WriteLine("IBeaconClient.process(): minor: " + minorNumber);
            jObject["calibratedRssi"] = calibratedRssi;
            jObject["typeValue"] = uuid;
            // Stored as the decoded int, so 0x4C00 appears as 19456.
            jObject["manufacturerId"] = manufacturerId;
            jObject["major"] = majorNumber;
            jObject["minor"] = minorNumber;
        }
    }
}
