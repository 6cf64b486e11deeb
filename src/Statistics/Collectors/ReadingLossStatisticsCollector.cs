/*
 * Tracks each unique reading, keyed by its JSON text minus raw, readerTimestamp and rssi. For each
 * reading it counts how many readers received, filtered and uploaded it, and records when it was
 * first seen, last seen and first uploaded. The singleton subscribes itself to
 * BeaconScanService.OnReading when first created, so it sees readings emitted while no reader is
 * present. Reader calls CountUploadedReading or CountFilteredReading once per reader and reading.
 * Dump classifies each unique reading as lost, filtered or uploaded, and reports averages and the
 * mean upload delay.
 */
using System;
using System.Collections.Concurrent;
using flooding_simulator.Gatt;
using flooding_simulator.Utilities;
using Newtonsoft.Json.Linq;

namespace flooding_simulator.Statistics.Collectors
{
    class ReadingLossStatisticsCollector : IStatisticsCollector
    {
        /// <summary>
        /// volatile makes the unlocked null check in Instance see a fully constructed object once
        /// another thread has published it.
        /// </summary>
        private static volatile ReadingLossStatisticsCollector instance;

        private static readonly object INSTANCE_LOCK = new object();

        /// <summary>
        /// Values are mutable counter objects that the Count methods increment in place with
        /// Interlocked.
        /// </summary>
        private readonly ConcurrentDictionary<string, ReadingLossStatistics> readingLossStatisticsDictionary;
        /// <summary>
        /// These maps hold Unix timestamps in milliseconds. The first-seen and first-uploaded
        /// values are written only when the key is absent, and last-seen is overwritten on each
        /// sighting.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> firstSeenDictionary;
        private readonly ConcurrentDictionary<string, long> firstUploadedDictionary;
        private readonly ConcurrentDictionary<string, long> lastSeenDictionary;

        private ReadingLossStatisticsCollector()
        {
            readingLossStatisticsDictionary = new ConcurrentDictionary<string, ReadingLossStatistics>();
            firstSeenDictionary = new ConcurrentDictionary<string, long>();
            firstUploadedDictionary = new ConcurrentDictionary<string, long>();
            lastSeenDictionary = new ConcurrentDictionary<string, long>();

            // Requires BeaconScanService to be initialized before the first Instance access.
            BeaconScanService.Instance.OnReading += RecieveReading;
        }

        public static ReadingLossStatisticsCollector Instance
        {
            get
            {
                // Lazy creation under a lock, so two threads arriving together build and subscribe
                // one instance.
                if (instance == null)
                {
                    lock (INSTANCE_LOCK)
                    {
                        if (instance == null)
                        {
                            instance = new ReadingLossStatisticsCollector();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Readings without "protocol" are skipped here, just as Reader counts them as unknown, so
        /// they never become tracked readings.
        /// </summary>
        public void RecieveReading(BeaconScanService sender, JObject reading)
        {
            if(!reading.ContainsKey("protocol"))
            {
                return;
            }

            string readingUniqueId = ReadingToStringIdConverter.ToStringId(reading);
            Console.Error.WriteLine("ReadingLossStatisticsCollector.RecieveReading(): readingUniqueId: " + readingUniqueId);
            Console.Error.WriteLine("ReadingLossStatisticsCollector.RecieveReading(): isOldReading: " + readingLossStatisticsDictionary.ContainsKey(readingUniqueId).ToString());

            // If another thread adds the key between ContainsKey and TryAdd, TryAdd returns false
            // and the existing entry is kept, so each id maps to one statistics object.
            if (!readingLossStatisticsDictionary.ContainsKey(readingUniqueId))
            {
                readingLossStatisticsDictionary.TryAdd(readingUniqueId, new ReadingLossStatistics());
            }
            if (!firstSeenDictionary.ContainsKey(readingUniqueId))
            {
                firstSeenDictionary.TryAdd(readingUniqueId, DateTimeOffset.Now.ToUnixTimeMilliseconds());
            }
            lastSeenDictionary[readingUniqueId] = DateTimeOffset.Now.ToUnixTimeMilliseconds();

        }


        /// <summary>
        /// Each call means one more reader both received and uploaded this reading, so per reading
        /// the receiving count equals the uploading count plus the filtering count.
        /// </summary>
        public void CountUploadedReading(JObject reading)
        {
            if (!reading.ContainsKey("protocol"))
            {
                return;
            }

            string readingUniqueId = ReadingToStringIdConverter.ToStringId(reading);
            Console.Error.WriteLine("ReadingLossStatisticsCollector.CountUploadedReading(): readingUniqueId: " + readingUniqueId);
            Console.Error.WriteLine("ReadingLossStatisticsCollector.CountUploadedReading(): isOldReading: " + readingLossStatisticsDictionary.ContainsKey(readingUniqueId).ToString());

            if (!readingLossStatisticsDictionary.ContainsKey(readingUniqueId))
            {
                readingLossStatisticsDictionary.TryAdd(readingUniqueId, new ReadingLossStatistics());
            }
            if (!firstUploadedDictionary.ContainsKey(readingUniqueId))
            {
                firstUploadedDictionary.TryAdd(readingUniqueId, DateTimeOffset.Now.ToUnixTimeMilliseconds());
            }

            // The ref reaches a field of the shared ReadingLossStatistics object returned by the
            // indexer; this works only because that type is a class.
            System.Threading.Interlocked.Increment(ref readingLossStatisticsDictionary[readingUniqueId].receivingReadersCount);
            System.Threading.Interlocked.Increment(ref readingLossStatisticsDictionary[readingUniqueId].uploadingReadersCount);
        }

        public void CountFilteredReading(JObject reading)
        {
            if (!reading.ContainsKey("protocol"))
            {
                return;
            }

            string readingUniqueId = ReadingToStringIdConverter.ToStringId(reading);
            Console.Error.WriteLine("ReadingLossStatisticsCollector.CountFilteredReading(): readingUniqueId: " + readingUniqueId);
            Console.Error.WriteLine("ReadingLossStatisticsCollector.CountFilteredReading(): isOldReading: " + readingLossStatisticsDictionary.ContainsKey(readingUniqueId).ToString());

            if (!readingLossStatisticsDictionary.ContainsKey(readingUniqueId))
            {
                readingLossStatisticsDictionary.TryAdd(readingUniqueId, new ReadingLossStatistics());
            }

            System.Threading.Interlocked.Increment(ref readingLossStatisticsDictionary[readingUniqueId].receivingReadersCount);
            System.Threading.Interlocked.Increment(ref readingLossStatisticsDictionary[readingUniqueId].filteringReadersCount);
        }

        /// <summary>
        /// Example: three unique readings with receiving counts 0, 2 and 3, of which only the last
        /// has an upload, give 1 lost, 2 received, 1 filtered and 1 uploaded. The average receiving
        /// readers are 5/3 over all readings and 5/2 over received ones.
        /// </summary>
        public string Dump()
        {
            string dump = "";

            double totalReadings = readingLossStatisticsDictionary.Count;
            double totalLostReadings = 0;
            double totalReceivedReadings = 0;
            double totalUploadedReadings = 0;
            double totalFilteredReadings = 0;
            double totalReceivingReaders = 0;
            double totalUploadingReaders = 0;
            double totalFilteringReaders = 0;
            double totalTimeDiff = 0;


            foreach (var entry in readingLossStatisticsDictionary)
            {
                totalReceivingReaders += entry.Value.receivingReadersCount;
                totalUploadingReaders += entry.Value.uploadingReadersCount;
                totalFilteringReaders += entry.Value.filteringReadersCount;

                // A lost reading was seen through the scan service subscription, but no reader
                // reported it as filtered or uploaded.
                if (entry.Value.receivingReadersCount == 0)
                {
                    totalLostReadings++;
                }
                else
                {
                    totalReceivedReadings++;
                    if (entry.Value.uploadingReadersCount == 0)
                    {
                        totalFilteredReadings++;
                    }
                    else
                    {
                        totalUploadedReadings++;
                        // The delay is in milliseconds from the collector's first sighting to the
                        // first upload. The firstSeenDictionary indexer throws
                        // KeyNotFoundException if RecieveReading never recorded this id.
                        totalTimeDiff += firstUploadedDictionary[entry.Key] - firstSeenDictionary[entry.Key];
                    }
                }
            }

            dump += "Reading loss statistics:" + "\n";

            dump += "Total number of unique readings: " + totalReadings + "\n";
            dump += "Total number of lost readings: " + totalLostReadings + "\n";
            dump += "Total number of received readings: " + totalReceivedReadings + "\n";
            dump += "Total number of uploaded readings: " + totalUploadedReadings + "\n";
            dump += "Total number of filtered readings: " + totalFilteredReadings + "\n";
            dump += "\n";
            // Dividing by 1 when a total is zero makes an empty run print 0 instead of NaN.
            dump += "Average number of receiving readers per reading over all readings: " + (totalReceivingReaders / (totalReadings == 0 ? 1 : totalReadings)) + "\n";
            dump += "Average number of uploading readers per reading over all readings: " + (totalUploadingReaders / (totalReadings == 0 ? 1 : totalReadings)) + "\n";
            dump += "Average number of filtering readers per reading over all readings: " + (totalFilteringReaders / (totalReadings == 0 ? 1 : totalReadings)) + "\n";
            dump += "\n";
            dump += "Average number of receiving readers per reading over received readings: " + (totalReceivingReaders / (totalReceivedReadings == 0 ? 1 : totalReceivedReadings)) + "\n";
            dump += "Average number of uploading readers per reading over received readings: " + (totalUploadingReaders / (totalReceivedReadings == 0 ? 1 : totalReceivedReadings)) + "\n";
            dump += "Average number of filtering readers per reading over received readings: " + (totalFilteringReaders / (totalReceivedReadings == 0 ? 1 : totalReceivedReadings)) + "\n";
            dump += "\n";
            dump += "Average number of uploading readers per reading over uploaded readings: " + (totalUploadingReaders / (totalUploadedReadings == 0 ? 1 : totalUploadedReadings)) + "\n";
            dump += "\n";
            dump += "Average upload delay per reading over uploaded readings: " + (totalTimeDiff / (totalUploadedReadings == 0 ? 1 : totalUploadedReadings)) + "\n";
            dump += "\n";

            return dump;
        }

        /// <summary>
        /// These are public fields in a class, so Interlocked.Increment can take a ref to them
        /// through the dictionary.
        /// </summary>
        private class ReadingLossStatistics
        {
            public int receivingReadersCount = 0;
            public int filteringReadersCount = 0;
            public int uploadingReadersCount = 0;
        }

        

    }

}
