/*
 * Recognises and decodes an Eddystone UID frame from a data section. DoSupport checks the length,
 * the two-byte service identifier and the frame type. Process then reads fixed offsets without
 * checking them again, so it relies on DoSupport having accepted the same bytes, as
 * BeaconProtocolClientFactory does before returning a client.
 */
using flooding_simulator.Utilities;
using Newtonsoft.Json.Linq;
using System;

namespace flooding_simulator.Gatt.Clients
{
    class EddystoneUidClient : BeaconProtocolClient
    {
        public static readonly string KEY = "eddystone-uid";

        private static readonly int EDDYSTONE_16_BIT_UUID_OFFSET = 0;

        private static readonly int EDDYSTONE_16_BIT_UUID = 0xAAFE;

        private static readonly int EDDYSTONE_FRAME_TYPE_OFFSET = 2;

        private static readonly int EDDYSTONE_UID_FRAME_TYPE = 0x00;

        private static readonly int CALIBRATED_RSSI_OFFSET = 3;

        private static readonly int NAMESPACE_UID_OFFSET = 4;

        private static readonly int NAMESPACE_UID_SIZE = 10;

        private static readonly int INSTANCE_UID_OFFSET = 14;

        private static readonly int INSTANCE_UID_SIZE = 6;

        /// <summary>
        /// Offsets 0 to 19 must exist, since the instance id ends at 14 + 6 = 20.
        /// </summary>
        private static readonly int MIN_FIELD_LENGTH = 20;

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

            // Reads the first two bytes big-endian. Bytes AA FE give (0xAA << 8) | 0xFE = 0xAAFE,
            // which matches.
            int twoBytesUid = (0xFF & dataSectionRawData[EDDYSTONE_16_BIT_UUID_OFFSET]) << 8
                    | (0xFF & dataSectionRawData[EDDYSTONE_16_BIT_UUID_OFFSET + 1]);

            int frameType = dataSectionRawData[EDDYSTONE_FRAME_TYPE_OFFSET];

            return twoBytesUid == EDDYSTONE_16_BIT_UUID && frameType == EDDYSTONE_UID_FRAME_TYPE;
        }

        public void Process(byte[] dataSectionRawData, JObject jObject)
        {
            jObject["model"] = "eddystone:uid";
            jObject["protocol"] = "eddystone";
            jObject["type"] = "uid";

            // The byte is read unsigned, so the stored value lies between 0 and 255.
            int calibratedRssi = dataSectionRawData[CALIBRATED_RSSI_OFFSET];

            // The namespace is bytes 4 to 13 and the instance is bytes 14 to 19; any bytes after
            // 19 are ignored.
            byte[] namespaceUidRawData = new byte[NAMESPACE_UID_SIZE];
            Array.Copy(dataSectionRawData, NAMESPACE_UID_OFFSET, namespaceUidRawData, 0, NAMESPACE_UID_SIZE);

            byte[] instanceUidRawData = new byte[INSTANCE_UID_SIZE];
            Array.Copy(dataSectionRawData, INSTANCE_UID_OFFSET, instanceUidRawData, 0, INSTANCE_UID_SIZE);

            string namespaceUidHexString = ByteToHexConverter.ToHexString(namespaceUidRawData).ToUpper();
            string instanceUidHexString = ByteToHexConverter.ToHexString(instanceUidRawData).ToUpper();

            System.Console.Error.WriteLine("EddystoneUidClient.process(): calibratedRssi: " + calibratedRssi);
            System.Console.Error.WriteLine("EddystoneUidClient.process(): namespaceUid: " + namespaceUidHexString);
            System.Console.Error.WriteLine("EddystoneUidClient.process(): instanceUid: " + instanceUidHexString);

            jObject["calibratedRssi"] = calibratedRssi;
            // typeValue is the namespace hex followed directly by the instance hex, with no
            // separator.
            jObject["typeValue"] = namespaceUidHexString + instanceUidHexString;
            jObject["namespaceId"] = namespaceUidHexString;
            jObject["instanceId"] = instanceUidHexString;
        }
    }
}
