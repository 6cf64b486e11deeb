/*
 * Builds a new list on each call holding the ReadingLossStatisticsCollector singleton, whose Dump
 * PrintStatus prints.
 */
using System.Collections.Generic;
using flooding_simulator.Statistics.Collectors;

namespace flooding_simulator.Statistics
{
    class StatisticsManager
    {
        public static List<IStatisticsCollector> GetStatisticsCollectors()
        {
            return new List<IStatisticsCollector> { ReadingLossStatisticsCollector.Instance };
        }
    }
}
