/*
 * Turns one received BLE advertisement into a JSON reading. The sender address and signal strength
 * are always set. Each data section is then appended to a flat raw byte list and handed to the
 * processor registered for its type, which adds decoded fields to the same object. Process keeps
 * its state only in locals and the returned object.
 */
using flooding_simulator.Gatt.Gap;
using flooding_simulator.Utilities;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Security.Cryptography;

namespace flooding_simulator.Gatt
{
    class BeaconProcessor
    {
        private static readonly BeaconProcessor instance = new BeaconProcessor();

        private readonly DataSectionProcessorFactory dataSectionProcessorFactory = DataSectionProcessorFactory.Instance;

        public static BeaconProcessor Instance
        {
            get
            {
                return instance;
            }
        }

        public JObject Process(BluetoothLEAdvertisementReceivedEventArgs advertisementReceivedEventArgs)
        {
            JObject jObject = new JObject();
            jObject["beaconMac"] = MacAddressStringToUlongConverter.ToString(advertisementReceivedEventArgs.BluetoothAddress);
            jObject["rssi"] = advertisementReceivedEventArgs.RawSignalStrengthInDBm;

            // Without an advertisement or its sections, the reading carries only the address and
            // RSSI, with no "raw" key.
            if (advertisementReceivedEventArgs.Advertisement == null || advertisementReceivedEventArgs.Advertisement.DataSections == null)
            {
                return jObject;
            }

            List<int> rawData = new List<int>();
            foreach (BluetoothLEAdvertisementDataSection dataSection in advertisementReceivedEventArgs.Advertisement.DataSections)
            {
                byte[] dataSectionRawData;
                CryptographicBuffer.CopyToByteArray(dataSection.Data, out dataSectionRawData);

                // Rebuilds the on-air length-type-data layout, where the length counts the type
                // byte too. A one-byte section of type 0x01 holding 0x06 adds 2, 1, 6.
                rawData.Add(dataSectionRawData.Length + 1);
                rawData.Add(dataSection.DataType);

                foreach (byte rawDataByte in dataSectionRawData)
                {
                    rawData.Add(rawDataByte);
                }

                // Types with no registered processor still appear in "raw" but add no fields. A
                // later section writing the same key overwrites an earlier one.
                IDataSectionProcessor processor = dataSectionProcessorFactory.GetProcessor(dataSection.DataType);
                if (processor != null)
                {
                    processor.Process(dataSectionRawData, jObject);
                }
            }

            jObject["raw"] = new JArray(rawData.ToArray());
            return jObject;
        }
    }
}
