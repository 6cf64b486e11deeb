/*
 * Builds a per-second timeline of reader entry and exit actions up front, then replays it with a
 * one-second System.Timers.Timer. RunSimulation initializes BeaconScanService and fetches the
 * shared singletons before creating any readers, because each Reader is built with them, and
 * returns right after starting the timer. Each tick runs the actions keyed to the current second
 * and prints totals every sixty seconds. When the lifetime is reached, the tick stops the timer,
 * shuts down the scan service and prints a final report with per-reader details and every
 * collector's dump.
 */
using System;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Diagnostics;
using System.Collections.Generic;
using flooding_simulator.Gatt;
using flooding_simulator.Statistics;
using flooding_simulator.Statistics.Collectors;
using flooding_simulator.Utilities;
using flooding_simulator.Filters;

namespace flooding_simulator.Simulation
{
    class SimulationManager
    {
        private static readonly int ONE_MINUTE_SECONDS = 60;

        private SimulationConfiguration simulationConfiguration;

        private BeaconScanService beaconScanService;
        private ReadingLossStatisticsCollector readingLossStatisticsCollector;
        private FilterFactory filterFactory;

        /// <summary>
        /// Holds every reader created, including those whose events fall late in the run, and
        /// PrintStatus averages over all of them.
        /// </summary>
        private List<Reader> readersList = new List<Reader>();
        /// <summary>
        /// Maps a second offset from the start to the actions due in that second, several per key
        /// when times collide. Exit times at or beyond SimulationLifetime are stored but never
        /// reached by the ticks.
        /// </summary>
        private Dictionary<int, List<Action>> timelineEvents;
        private int timelineEpoch;
        /// <summary>
        /// The interval is in milliseconds, and AutoReset defaults to true, so ticks repeat until
        /// Stop is called.
        /// </summary>
        private Timer simulationTimer = new Timer(1000);  // 1 second interval

        public SimulationManager(SimulationConfiguration simulationConfiguration)
        {
            this.simulationConfiguration = simulationConfiguration;
            // The handler is attached here, but no tick fires until RunSimulation starts the
            // timer.
            this.simulationTimer.Elapsed += ExcuteTimelineSecond;
            
        }

        public void RunSimulation()
        {
            // Must come before the collector is first fetched, because the
            // ReadingLossStatisticsCollector constructor subscribes to BeaconScanService.Instance.
            BeaconScanService.Initialize();
            beaconScanService = BeaconScanService.Instance;
            readingLossStatisticsCollector = ReadingLossStatisticsCollector.Instance;
            filterFactory = FilterFactory.Instance;

            PrepareSimulationData();
            simulationTimer.Start();

        }

        /// <summary>
        /// Turns the per-second entry rate into a reduced fraction meaning top readers per bottom
        /// seconds, then walks the lifetime in windows of bottom seconds and places top readers at
        /// random seconds inside each window. For example, 0.05 per second becomes 1/20, so a
        /// 150-second run gets one reader in each window starting at 0, 20, through 120. The window
        /// at 140 has only 10 seconds left, giving 1*10/20 = 0 readers, so the run has 7 readers. A
        /// rate of zero becomes 0/1, advancing one second per pass and creating no readers.
        /// </summary>
        private void PrepareSimulationData()
        {
            string processId = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();

            System.Console.Error.WriteLine("SimulationManager.PrepareSimulationData(): creating readers...");
            timelineEvents = new Dictionary<int, List<Action>>();
            timelineEpoch = 0;

            // The presence bounds are truncated to whole seconds here.
            int min = (int)simulationConfiguration.MinReaderPresenceTime;
            int max = (int)simulationConfiguration.MaxReaderPresenceTime;

            var entryRate = Fraction.From(simulationConfiguration.ReadersEntryRate);
            System.Random r = new System.Random();

            for (int i = 0; i < simulationConfiguration.SimulationLifetime;)
            {
                int topRate = (int)entryRate.Numerator;
                int bottomRate = (int)entryRate.Denominator;
                int topCount = topRate;
                int bottomCount = bottomRate;

                int remainingSeconds = simulationConfiguration.SimulationLifetime - i;
                // A final window shorter than the denominator scales the reader count by the
                // remaining share, using integer division that rounds down.
                if (remainingSeconds < bottomRate)
                {
                    topCount = topRate * remainingSeconds / bottomRate;
                    bottomCount = remainingSeconds;
                }

                for (int j = 0; j < topCount; j++)
                {
                    Reader reader = new Reader(filterFactory, beaconScanService, readingLossStatisticsCollector, simulationConfiguration.FilteringMethod);

                    // Combining the process id, the window start and the index within the window
                    // keeps ids unique within one run.
                    reader.Id = processId + "/" + i + "/" + j;
                    // The upper bound of Random.Next is exclusive, so the entry time lands in [i,
                    // i + bottomCount).
                    reader.EntryTime = r.Next(i, i + bottomCount);

                    // Adding 1 makes max inclusive. Random.Next throws if min exceeds max + 1.
                    reader.ExitTime = reader.EntryTime + r.Next(min, max + 1);
                    this.readersList.Add(reader);

                    if (!timelineEvents.ContainsKey(reader.EntryTime))
                    {
                        timelineEvents.Add(reader.EntryTime, new List<Action>());
                    }

                    if (!timelineEvents.ContainsKey(reader.ExitTime))
                    {
                        timelineEvents.Add(reader.ExitTime, new List<Action>());
                    }

                    // reader is declared inside the loop body, so each lambda captures its own
                    // reader and not the last one created.
                    timelineEvents[reader.EntryTime].Add(() => { reader.StartReading(); });
                    timelineEvents[reader.ExitTime].Add(() => { reader.StopReading(); });
                }
                i += bottomCount;
            }
            System.Console.Error.WriteLine("SimulationManager.PrepareSimulationData(): readers created.");
        }

        /// <summary>
        /// Synchronized locks on this instance, so if a timer tick fires while the previous handler
        /// is still running, the two run one at a time rather than touching timelineEpoch and the
        /// readers concurrently.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ExcuteTimelineSecond(System.Object sender, ElapsedEventArgs e)
        {
            System.Console.Error.WriteLine("SimulationManager.ExcuteTimelineSecond(): excuting second: " + timelineEpoch);

            // CRITICAL SECTION //
            if (timelineEvents.ContainsKey(timelineEpoch))
            {
                timelineEvents[timelineEpoch].ForEach(readerEvent =>
                {
                    readerEvent();
                });
            }

            // Second 0 also matches, so the first status printout appears at the start with all
            // counters at zero.
            if (timelineEpoch % ONE_MINUTE_SECONDS == 0)
            {
                PrintStatus(false);
            }

            // Incrementing before the check means the last second executed is SimulationLifetime -
            // 1. A 150-second run executes seconds 0 through 149.
            timelineEpoch++;

            if (timelineEpoch >= simulationConfiguration.SimulationLifetime)
            {
                simulationTimer.Stop();
                FinishSimulation();
            }
        }

        private void FinishSimulation()
        {
            // The scan service is shut down before the final report, so the readers' counters stop
            // changing while they are summed.
            beaconScanService.Shutdown();
            PrintStatus(true);
        }

        /// <summary>
        /// Sums each reader's four counters and divides by the reader count, using 1 when there are
        /// no readers so that the averages print 0 instead of NaN. The per-reader block is printed
        /// only for the final report.
        /// </summary>
        private void PrintStatus(bool printReadersStatus)
        {
            Console.WriteLine("SimulationManager.PrintStatus(): simulation status.");

            Console.WriteLine("");
            Console.WriteLine("================================================================================");
            Console.WriteLine("");

            Console.WriteLine("Simulation results:");

            double totalReaders = readersList.Count;
            double recievedReadings = 0;
            double unknownReadings = 0;
            double filteredReadings = 0;
            double uploadedReadings = 0;

            double averageRecievedReadings;
            double averageUnknownReadings;
            double averageFilteredReadings;
            double averageUploadedReadings;

            foreach (Reader reader in readersList)
            {
                if (printReadersStatus)
                {
                    Console.WriteLine("--> Reader Id: " + reader.Id);
                    Console.WriteLine("  |-> recieved: " + reader.RecievedReadingsCount);
                    Console.WriteLine("  |-> unknown: " + reader.UnknownReadingsCount);
                    Console.WriteLine("  |-> filtered: " + reader.FilteredReadingsCount);
                    Console.WriteLine("  |-> uploaded: " + reader.UploadedReadingsCount);
                    Console.WriteLine("  |-> Entry time: " + reader.EntryTime);
                    Console.WriteLine("  \\-> Exit time: " + reader.ExitTime);
                    Console.WriteLine("");
                }


                recievedReadings += reader.RecievedReadingsCount;
                unknownReadings += reader.UnknownReadingsCount;
                filteredReadings += reader.FilteredReadingsCount;
                uploadedReadings += reader.UploadedReadingsCount;
            }

            averageRecievedReadings = recievedReadings / (totalReaders == 0 ? 1 : totalReaders);
            averageUnknownReadings = unknownReadings / (totalReaders == 0 ? 1 : totalReaders);
            averageFilteredReadings = filteredReadings / (totalReaders == 0 ? 1 : totalReaders);
            averageUploadedReadings = uploadedReadings / (totalReaders == 0 ? 1 : totalReaders);

            Console.WriteLine("");
            Console.WriteLine("Simulation summary:");
            Console.WriteLine("Total readers: " + totalReaders);
            Console.WriteLine("");
            Console.WriteLine("Total recieved readings: " + recievedReadings);
            Console.WriteLine("Total unknown readings: " + unknownReadings);
            Console.WriteLine("Total filtered readings: " + filteredReadings);
            Console.WriteLine("Total uploaded readings: " + uploadedReadings);
            Console.WriteLine("");
            Console.WriteLine("Average recieved readings per reader: " + averageRecievedReadings);
            Console.WriteLine("Average unknown readings per reader: " + averageUnknownReadings);
            Console.WriteLine("Average filtered readings per reader: " + averageFilteredReadings);
            Console.WriteLine("Average uploaded readings per reader: " + averageUploadedReadings);

            Console.WriteLine("");
            Console.WriteLine("================================================================================");
            Console.WriteLine("");
            Console.WriteLine("Simulation statistics:");
            Console.WriteLine("");

            // Appends each registered collector's Dump text after the reader totals.
            StatisticsManager.GetStatisticsCollectors().ForEach(iStatisticsCollector =>
            {
                Console.WriteLine(iStatisticsCollector.Dump());
            });

            Console.WriteLine("");
            Console.WriteLine("================================================================================");
            Console.WriteLine("");
        }
    }
}
