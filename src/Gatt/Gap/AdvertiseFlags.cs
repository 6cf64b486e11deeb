/*
 * Stores the first byte of a flags section as an integer, ignoring any further bytes; an empty
 * section throws here.
 */
using Newtonsoft.Json.Linq;

namespace flooding_simulator.Gatt.Gap
{
    class AdvertiseFlags : IDataSectionProcessor
    {
        public static readonly byte KEY = 0x01;

        public void Process(byte[] dataSectionRawData, JObject jObject)
        {
            int advertiseFlags = dataSectionRawData[0];
            jObject["advertiseFlags"] = advertiseFlags;
        }
    }
}
