/*
 * Holds the run parameters that Program fills and SimulationManager reads: lifetime in whole
 * seconds, entry rate in readers per second, presence bounds in seconds, and the filtering method.
 * The constructor parameter names carry the units that the property names leave out.
 */
using flooding_simulator.Filters;


namespace flooding_simulator.Simulation
{
    class SimulationConfiguration
    {

        public int SimulationLifetime { get; set; }
        public double ReadersEntryRate { get; set; }
        public double MinReaderPresenceTime { get; set; }
        public double MaxReaderPresenceTime { get; set; }
        public FilteringMethod FilteringMethod { get; set; }



        public SimulationConfiguration(int simulationLifetimeSeconds, double readersEntryRatePerSecond,
            double minReaderPresenceTimeSeconds, double maxReaderPresenceTimeSeconds, FilteringMethod filteringMethod)
        {
            this.SimulationLifetime = simulationLifetimeSeconds;
            this.ReadersEntryRate = readersEntryRatePerSecond;
            this.MinReaderPresenceTime = minReaderPresenceTimeSeconds;
            this.MaxReaderPresenceTime = maxReaderPresenceTimeSeconds;
            this.FilteringMethod = filteringMethod;
        }

    }
}
