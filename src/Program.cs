/*
 * Builds a SimulationConfiguration from five or six values, read either from command-line
 * arguments or from console prompts, and hands it to SimulationManager. Both paths convert minutes
 * to seconds and a per-minute rate to a per-second rate before building the configuration.
 * Filtering method codes 2 and 4 also set the static ProbabilisticFilter.PROBABILITY, which is
 * global state that must be in place before RunSimulation creates readers. RunSimulation only
 * schedules work on a timer, so Main has to stay alive while the timeline runs.
 */
using System;
using flooding_simulator.Filters;
using flooding_simulator.Simulation;

namespace flooding_simulator
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("::Flooding Simulation::");

            // Any non-empty argument list goes to ParseCmdParams, which then demands at least five
            // values, so a single stray argument ends in an exception rather than falling back to
            // prompts.
            var simulationConfiguration =
                args.Length == 0 ? TakeConsoleInput() : ParseCmdParams(args);

            var simulationManager = new SimulationManager(simulationConfiguration);
            // RunSimulation returns as soon as the timer starts, and timer ticks run on background
            // threads, so without the blocking ReadKey below the process would exit before the
            // timeline runs.
            simulationManager.RunSimulation();

            // Keep the console window open
            Console.ReadKey();
        }

        /// <summary>
        /// The expected argument order is lifetime in minutes, reader entry rate per minute,
        /// minimum presence in minutes, maximum presence in minutes, and the filtering method code.
        /// A sixth value, the filter probability, is required only for codes 2 and 4. Non-numeric
        /// text makes Convert throw.
        /// </summary>
        private static SimulationConfiguration ParseCmdParams(string[] args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("cmd params array can not be null");
            }

            if (args.Length < 5)
            {
                throw new ArgumentException("invalid number of cmd params, expected at least 5 params");
            }

            var lifeTimeMinutes = Convert.ToDouble(args[0]);
            var readersEntryRatePerMinute = Convert.ToDouble(args[1]);
            var minPresenceMinutes = Convert.ToDouble(args[2]);
            var maxPresenceMinutes = Convert.ToDouble(args[3]);
            var filteringMethodInt = Convert.ToInt32(args[4]);



            Console.WriteLine("-> lifeTimeMinutes: " + lifeTimeMinutes);
            Console.WriteLine("-> readersEntryRatePerMinute: " + readersEntryRatePerMinute);
            Console.WriteLine("-> minPresenceMinutes: " + minPresenceMinutes);
            Console.WriteLine("-> maxPresenceMinutes: " + maxPresenceMinutes);
            Console.WriteLine("-> filteringMethodInt: " + filteringMethodInt);


            FilteringMethod floodingControlMethod;

            // Codes map as 1 to NONE, 2 to PROB, 3 to LIST and 4 to ALL; any other integer
            // silently falls back to NONE instead of failing.
            switch (filteringMethodInt)
            {
                case 1:
                    floodingControlMethod = FilteringMethod.NONE;
                    break;
                case 2:
                    // This length check is repeated inside each case because only the
                    // probability-using methods read args[5].
                    if (args.Length < 6)
                    {
                        throw new ArgumentException("invalid number of cmd params, expected at least 6 params");
                    }
                    floodingControlMethod = FilteringMethod.PROB;
                    ProbabilisticFilter.PROBABILITY = Convert.ToDouble(args[5]);
                    Console.WriteLine("-> ProbabilisticFilter.PROBABILITY: " + ProbabilisticFilter.PROBABILITY);
                    break;
                case 3:
                    floodingControlMethod = FilteringMethod.LIST;
                    break;
                case 4:
                    if (args.Length < 6)
                    {
                        throw new ArgumentException("invalid number of cmd params, expected at least 6 params");
                    }
                    floodingControlMethod = FilteringMethod.ALL;
                    ProbabilisticFilter.PROBABILITY = Convert.ToDouble(args[5]);
                    Console.WriteLine("-> ProbabilisticFilter.PROBABILITY: " + ProbabilisticFilter.PROBABILITY);
                    break;
                default:
                    floodingControlMethod = FilteringMethod.NONE;
                    break;
            }

            // The lifetime is truncated to whole seconds, so 2.51 minutes gives (int)150.6 = 150
            // seconds, while a rate of 3 per minute becomes 0.05 per second. Presence times stay
            // fractional here and are truncated later by SimulationManager.
            return new SimulationConfiguration(
                (int)(lifeTimeMinutes * 60),
                readersEntryRatePerMinute / 60,
                minPresenceMinutes * 60,
                maxPresenceMinutes * 60,
                floodingControlMethod);



        }

        /// <summary>
        /// Prompts in the same order and uses the same code mapping as ParseCmdParams, asking for
        /// the probability only for codes 2 and 4, but it does not echo the entered values back.
        /// </summary>
        private static SimulationConfiguration TakeConsoleInput()
        {
            Console.WriteLine("-> Enter the lifetime of the simulation in minutes:");
            var lifeTimeMinutes = Convert.ToDouble(Console.ReadLine());
            Console.WriteLine("-> Enter the average entry rate of android readers per minute:");
            var readersEntryRatePerMinute = Convert.ToDouble(Console.ReadLine());
            Console.WriteLine("-> Enter the min presence time of the android readers in minutes:");
            var minPresenceMinutes = Convert.ToDouble(Console.ReadLine());
            Console.WriteLine("-> Enter the max presence time of the android readers in minutes:");
            var maxPresenceMinutes = Convert.ToDouble(Console.ReadLine());
            Console.WriteLine("-> Select the flooding control method to be used in the simulation (Enter 1 for none - 2 for prob - 3 for list - 4 for all):");
            var floodingControlMethodInt = Convert.ToInt32(Console.ReadLine());

            FilteringMethod floodingControlMethod;

            switch (floodingControlMethodInt)
            {
                case 1:
                    floodingControlMethod = FilteringMethod.NONE;
                    break;
                case 2:
                    floodingControlMethod = FilteringMethod.PROB;
                    Console.WriteLine("-> Enter the probabilistic filter probability:");
                    ProbabilisticFilter.PROBABILITY = Convert.ToDouble(Console.ReadLine());
                    break;
                case 3:
                    floodingControlMethod = FilteringMethod.LIST;
                    break;
                case 4:
                    floodingControlMethod = FilteringMethod.ALL;
                    Console.WriteLine("-> Enter the probabilistic filter probability:");
                    ProbabilisticFilter.PROBABILITY = Convert.ToDouble(Console.ReadLine());
                    break;
                default:
                    floodingControlMethod = FilteringMethod.NONE;
                    break;
            }

            return new SimulationConfiguration(
                (int)(lifeTimeMinutes * 60),
                readersEntryRatePerMinute / 60,
                minPresenceMinutes * 60,
                maxPresenceMinutes * 60,
                floodingControlMethod);

        }

    }
}
