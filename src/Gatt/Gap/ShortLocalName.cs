/*
 * Decodes a shortened local name section as ASCII into "shortenedLocalName". Bytes above 127
 * become '?', and an empty section gives an empty string.
 */
using Newtonsoft.Json.Linq;
using System.Text;

namespace flooding_simulator.Gatt.Gap
{
    class ShortLocalName : IDataSectionProcessor
    {
        public static readonly byte KEY = 0x08;

        public void Process(byte[] dataSectionRawData, JObject jObject)
        {
            string shortenedLocalName = Encoding.ASCII.GetString(dataSectionRawData);
            jObject["shortenedLocalName"] = shortenedLocalName;
        }
    }
}
