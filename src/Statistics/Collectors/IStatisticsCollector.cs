/*
 * Contract for collectors that report their gathered statistics as one string.
 */
namespace flooding_simulator.Statistics.Collectors
{
    interface IStatisticsCollector
    {
        string Dump();
    }
}
