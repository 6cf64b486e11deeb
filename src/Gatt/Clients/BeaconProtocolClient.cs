/*
 * Decoder contract: DoSupport checks raw bytes, and Process writes decoded fields into JSON.
 */
using Newtonsoft.Json.Linq;

namespace flooding_simulator.Gatt.Clients
{
    internal interface BeaconProtocolClient
    {
        bool DoSupport(byte[] dataSectionRawData);
        void Process(byte[] dataSectionRawData, JObject jObject);
    }
}
