/*
 * Stores the first byte of a TX power section, read unsigned as 0 to 255, under "txPowerLevel".
 */
using Newtonsoft.Json.Linq;

namespace flooding_simulator.Gatt.Gap
{
    class TxPowerLevel : IDataSectionProcessor
    {
        public static readonly byte KEY = 0x0A;

        public void Process(byte[] dataSectionRawData, JObject jObject)
        {
            int txPowerLevel = dataSectionRawData[0];
            jObject["txPowerLevel"] = txPowerLevel;
        }
    }
}
