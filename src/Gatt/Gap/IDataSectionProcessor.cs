/*
 * Writes fields decoded from raw data-section bytes into a JSON object.
 */
using Newtonsoft.Json.Linq;

namespace flooding_simulator.Gatt.Gap
{
    interface IDataSectionProcessor
    {
        void Process(byte[] dataSectionRawData, JObject jObject);
    }
}
