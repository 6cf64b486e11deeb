/*
 * Decodes a complete local name section as ASCII into "completeLocalName". Bytes above 127 become
 * '?', and an empty section gives an empty string.
 */
using Newtonsoft.Json.Linq;
using System.Text;

namespace flooding_simulator.Gatt.Gap
{
    class CompleteLocalName : IDataSectionProcessor
    {
        public static readonly byte KEY = 0x09;

        public void Process(byte[] dataSectionRawData, JObject jObject)
        {
            string completeLocalName = Encoding.ASCII.GetString(dataSectionRawData);
            jObject["completeLocalName"] = completeLocalName;
        }
    }
}
