/*
 * Builds a reading's identity from the JSON text of a clone without raw, readerTimestamp and rssi,
 * so differing signal strengths share one key.
 */
using Newtonsoft.Json.Linq;

namespace flooding_simulator.Utilities
{
    class ReadingToStringIdConverter
    {
        public static string ToStringId(JObject reading)
        {
            var readingClone = (JObject)reading.DeepClone();

            readingClone.Remove("raw");
            readingClone.Remove("readerTimestamp");
            readingClone.Remove("rssi");

            return readingClone.ToString();
        }
    }
}
