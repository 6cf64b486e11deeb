/*
 * Simulates one reader that, while subscribed to the shared BeaconScanService OnReading event,
 * sorts every reading into unknown (no "protocol" key), filtered (rejected by its filters) or
 * uploaded. It keeps a thread-safe counter for each outcome. Filtered and uploaded readings are
 * reported to ReadingLossStatisticsCollector, and uploaded ones also go to LiveObjectsService as a
 * timestamped copy. SimulationManager assigns Id, EntryTime and ExitTime and calls StartReading
 * and StopReading at those seconds, and later reads the counters for its reports.
 */
using System;
using System.Threading;
using flooding_simulator.Gatt;
using flooding_simulator.Liveobjects;
using flooding_simulator.Statistics.Collectors;
using Newtonsoft.Json.Linq;
using flooding_simulator.Filters;

namespace flooding_simulator.Simulation
{
    class Reader
    {
        /// <summary>
        /// Changed only through Interlocked, so concurrent event callbacks do not lose increments.
        /// Each completed RecieveReading call adds one to this counter and exactly one to the
        /// unknown, filtered or uploaded counter.
        /// </summary>
        private long recievedReadingsCount;
        private long unknownReadingsCount;
        private long filteredReadingsCount;
        private long uploadedReadingsCount;

        private readonly BeaconScanService beaconScanService;
        private readonly ReadingLossStatisticsCollector readingLossStatisticsCollector;
        private readonly Filter[] filters;

        public Reader(
            FilterFactory filterFactory,
            BeaconScanService beaconScanService,
            ReadingLossStatisticsCollector readingLossStatisticsCollector,
            FilteringMethod filteringMethod)
        {
            recievedReadingsCount = 0;
            unknownReadingsCount = 0;
            filteredReadingsCount = 0;
            uploadedReadingsCount = 0;

            // The filter set is fixed when the reader is created from the configured method and is
            // not changed afterwards.
            filters = filterFactory.GetFilters(filteringMethod);

            this.beaconScanService = beaconScanService;
            this.readingLossStatisticsCollector = readingLossStatisticsCollector;
        }

        public long RecievedReadingsCount { get => recievedReadingsCount; }
        public long UnknownReadingsCount { get => unknownReadingsCount; }
        public long FilteredReadingsCount { get => filteredReadingsCount; }
        public long UploadedReadingsCount { get => uploadedReadingsCount; }        

        public string Id { get; set; }
        public int EntryTime { get; set; }
        public int ExitTime { get; set; }

        public void StartReading()
        {
            Console.Error.WriteLine("Reader.StartReading(): reader " + Id + " entering area.");
            // Subscribing a second time would make the event call this handler twice per reading,
            // so the timeline calls StartReading once per reader.
            beaconScanService.OnReading += RecieveReading;
        }

        public void StopReading()
        {
            Console.Error.WriteLine("Reader.StartReading(): reader " + Id + " leaving area.");
            // Removing a handler that is not subscribed has no effect on a C# event.
            beaconScanService.OnReading -= RecieveReading;
        }

        public void RecieveReading(BeaconScanService sender, JObject reading)
        {
            Interlocked.Increment(ref recievedReadingsCount);

            if (!reading.ContainsKey("protocol"))
            {
                Console.Error.WriteLine("Reader.RecieveReading(): reader " + Id + " reading discarded: unknown protocol");

                Interlocked.Increment(ref unknownReadingsCount);
                return;
            }

            if (!ApplyFloodingFilter(reading))
            {
                Console.Error.WriteLine("Reader.RecieveReading(): reader " + Id + " reading filtered: " + reading["protocol"]);

                Interlocked.Increment(ref filteredReadingsCount);
                readingLossStatisticsCollector.CountFilteredReading(reading);
                return;
            }

            Console.Error.WriteLine("Reader.RecieveReading(): reader " + Id + " reading uploaded: " + reading["protocol"]);

            // The same JObject instance goes to every subscribed handler, so adding
            // readerTimestamp to a deep clone keeps other readers and the collector from seeing
            // this reader's stamp.
            var readingToUpload = (JObject)reading.DeepClone();
            readingToUpload["readerTimestamp"] = DateTime.Now.ToString("s");

            Interlocked.Increment(ref uploadedReadingsCount);
            // The collector strips readerTimestamp when it builds its key, so this stamped copy
            // still counts toward the same unique reading as the unstamped original.
            readingLossStatisticsCollector.CountUploadedReading(readingToUpload);
            LiveObjectsService.Instance.AddReading(Id, readingToUpload);
        }

        private bool ApplyFloodingFilter(JObject reading)
        {
            bool passFilter = true;

            foreach (var filter in filters)
            {
                // The non-short-circuit &= runs every filter even after one has rejected, so each
                // filter sees every reading. An empty filter array lets everything through.
                passFilter &= filter.ApplyFilter(reading);
            }

            return passFilter;
        }
    }
}
