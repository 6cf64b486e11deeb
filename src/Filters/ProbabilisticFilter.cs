/*
 * Randomly passes readings: NextDouble lies in [0, 1), so with PROBABILITY 0.5 about half return
 * true.
 */
using Newtonsoft.Json.Linq;
using System;

namespace flooding_simulator.Filters
{
    internal class ProbabilisticFilter : Filter
    {
        /// <summary>
        /// Static and mutable, so one change affects every instance.
        /// </summary>
        public static double PROBABILITY = 0.5;

        private Random random;

        public ProbabilisticFilter()
        {
            random = new Random();
        }

        public bool ApplyFilter(JObject reading)
        {

            return random.NextDouble() > PROBABILITY;
        }
    }
}
