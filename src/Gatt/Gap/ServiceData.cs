/*
 * Hands a service data section, whole, to the first beacon protocol client that accepts its bytes.
 * With no match, the reading gains no fields.
 */
using flooding_simulator.Gatt.Clients;
using Newtonsoft.Json.Linq;

namespace flooding_simulator.Gatt.Gap
{
    class ServiceData : IDataSectionProcessor
    {
        public static readonly byte KEY = 0x16;

        private readonly BeaconProtocolClientFactory protocolClientFactory = BeaconProtocolClientFactory.Instance;

        public void Process(byte[] dataSectionRawData, JObject jObject)
        {
            BeaconProtocolClient client = protocolClientFactory.GetClient(dataSectionRawData);
            if (client != null)
            {
                client.Process(dataSectionRawData, jObject);
            }
        }
    }
}
