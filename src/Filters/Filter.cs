/*
 * Contract for reading filters: ApplyFilter judges one parsed JSON reading and returns a bool.
 */
using Newtonsoft.Json.Linq;

namespace flooding_simulator.Filters
{
    internal interface Filter
    {
        bool ApplyFilter(JObject reading);
    }
}
