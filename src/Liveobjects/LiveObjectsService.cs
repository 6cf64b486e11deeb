/*
 * Batches beacon readings and posts them over HTTP as a JSON array. AddReading drops any reading
 * whose string id was seen before and queues a deep copy. A background thread wakes every five
 * seconds, moves up to ten queued readings into a staged batch and posts it. The batch is cleared
 * only on a 202 Accepted response, so a failed post is retried on a later tick, topped up with new
 * readings. A flag shared by the timer thread and the asynchronous post keeps at most one post
 * running.
 */
using System;
using System.Net.Http;
using System.Collections;
using System.Threading;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Net;
using flooding_simulator.Utilities;

namespace flooding_simulator.Liveobjects
{
    public sealed class LiveObjectsService
    {
        /// <summary>
        /// The endpoint can be overridden through the LIVEOBJECT_URL environment variable, read
        /// once when the class is initialised.
        /// </summary>
        private static readonly string LIVEOBJECT_URL = Environment.GetEnvironmentVariable("LIVEOBJECT_URL") ?? "https://liveobjects.orange-business.com/api/v0/data/bulk";
        private static readonly string LIVEOBJECT_APIKEY_HEADER_NAME = "X-API-KEY";
        private static readonly string LIVEOBJECT_APIKEY = "YOUR_API_KEY";

        private static readonly int SLEEP_INTERVAL_IN_MILLISECONDS = 5000;
        /// <summary>
        /// Upper bound on the size of one posted batch, counting readings kept from a failed post.
        /// </summary>
        private static readonly int MAX_READINGS_PER_REQEUST = 10;

        private static readonly string JSON_ATTRIBUTENAME_STREAMID_KEY = "streamId";
        private static readonly string JSON_ATTRIBUTENAME_VALUE_KEY = "value";
        private static readonly string JSON_ATTRIBUTENAME_LOCATION_KEY = "location";
        private static readonly string JSON_ATTRIBUTENAME_MODEL_KEY = "model";
        private static readonly string JSON_ATTRIBUTENAME_METADATA_KEY = "metadata";
        private static readonly string JSON_ATTRIBUTENAME_CONNECTOR_KEY = "connector";
        private static readonly string JSON_ATTRIBUTENAME_SOURCE_KEY = "source";
        private static readonly string JSON_ATTRIBUTENAME_TAGS_KEY = "tags";

        private static readonly string JSON_ATTRIBUTENAME_PROVIDER_VALUE = "provider";
        private static readonly string JSON_ATTRIBUTENAME_ALTITUDE_VALUE = "alt";
        private static readonly string JSON_ATTRIBUTENAME_ACCURACY_VALUE = "accuracy";
        private static readonly string JSON_ATTRIBUTENAME_LONGITUDE_VALUE = "lon";
        private static readonly string JSON_ATTRIBUTENAME_LATITUDE_VALUE = "lat";

        private static readonly string JSON_ATTRIBUTENAME_STREAMID_VALUE = "data:collection:";
        private static readonly string JSON_ATTRIBUTENAME_CONNECTOR_VALUE = "http";

        private static readonly string JSON_READER_PREFIX = "urn:lo:nsid:readers:";

        private static readonly LiveObjectsService instance = new LiveObjectsService();

        /// <summary>
        /// Set when StageReadings starts and cleared when the post it began has finished, so timer
        /// ticks in between return at once.
        /// </summary>
        private bool isRequestInProgress = false;

        private Queue bufferedReadingsQueue = Queue.Synchronized(new Queue());

        /// <summary>
        /// Ids are added and never removed, so each id is accepted only once for the life of the
        /// service.
        /// </summary>
        private ConcurrentDictionary<string, bool> readingsDictionary = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// The batch currently being posted; it keeps its content across failed posts.
        /// </summary>
        private ArrayList stagedReadings = ArrayList.Synchronized(new ArrayList());

        private readonly object syncLock = new object();

        private readonly HttpClient client = new HttpClient();

        private class Reading
        {
            public string readerId;
            public JObject value;

            public Reading(string readerId, JObject value)
            {
                this.readerId = readerId;
                this.value = value;
            }
        }

        private LiveObjectsService()
        {
            // The key header is attached to every request sent through this client.
            client.DefaultRequestHeaders.Add(LIVEOBJECT_APIKEY_HEADER_NAME, LIVEOBJECT_APIKEY);
            new Thread(delegate ()
            {
                // A background thread, so it does not keep the process alive; it loops for as long
                // as the process runs.
                Thread.CurrentThread.IsBackground = true;
                StartSendReadingsThread();
            }).Start();
        }

        public static LiveObjectsService Instance
        {
            get
            {
                return instance;
            }
        }

        public void AddReading(string readerId, JObject value)
        {
            // Duplicates are judged by the string id computed from the value alone, not by
            // reference or by readerId.
            string stringId = ReadingToStringIdConverter.ToStringId(value);
            if (readingsDictionary.ContainsKey(stringId))
            {
                return;
            }
            readingsDictionary[stringId] = true;
            // Deep clone so the staged value does not change with the caller's object.
            bufferedReadingsQueue.Enqueue(new Reading(readerId, (JObject)value.DeepClone()));
        }

        private void StartSendReadingsThread()
        {
            while (true)
            {
                Thread.Sleep(SLEEP_INTERVAL_IN_MILLISECONDS);
                StageReadings();
            }
        }

        private void StageReadings()
        {
            if (isRequestInProgress)
            {
                return;
            }
            isRequestInProgress = true;
            lock (syncLock)
            {
                // Tops the staged batch up to min(queued, 10) readings. With 0 staged and 25
                // queued, 10 are moved. After a failed post of 4 with 25 queued, 6 more are added.
                // With 4 staged and only 3 queued, none are added and the 4 are resent.
                int nextReadingsCount = Math.Min(bufferedReadingsQueue.Count, MAX_READINGS_PER_REQEUST);

                Console.Error.WriteLine("LiveObjectsService.StageReadings(): bufferedReadingsQueue.Count: " + bufferedReadingsQueue.Count + ", " +
                    "stagedReadings.Count: " + stagedReadings.Count + ", nextReadingsCount: " + nextReadingsCount);

                for (int index = stagedReadings.Count; index < nextReadingsCount; index++)
                {
                    stagedReadings.Add(bufferedReadingsQueue.Dequeue());
                }
            }

            // SendReadings is async void and returns at its first await, so the flag stays set
            // here and SendReadings clears it when the post ends.
            if (stagedReadings.Count > 0)
            {
                SendReadings();
            }
            else
            {
                isRequestInProgress = false;
            }
        }

        private async void SendReadings()
        {
            JArray dataArray = new JArray();
            // StageReadings, the only other code that changes stagedReadings, returns at once
            // while isRequestInProgress is set, so the batch does not change during this loop.
            foreach (Reading reading in stagedReadings)
            {
                dataArray.Add(BuildDataObject(reading));
            }

            var content = new StringContent(dataArray.ToString(), Encoding.UTF8, "application/json");
            try
            {
                using (HttpResponseMessage response = await client.PostAsync(LIVEOBJECT_URL, content))
                {
                    // Only 202 Accepted clears the batch. Any other status, including other 2xx
                    // codes, keeps it for the next tick.
                    if (response.StatusCode == HttpStatusCode.Accepted)
                    {
                        Console.Error.WriteLine("LiveObjectsService.SendReadings(): post readings response OK: StatusCode: " + response.StatusCode);
                        stagedReadings.Clear();
                    }
                    else
                    {
                        string result = await response.Content.ReadAsStringAsync();
                        Console.Error.WriteLine("LiveObjectsService.SendReadings(): post readings response error: StatusCode: " + response.StatusCode);
                        Console.Error.WriteLine("LiveObjectsService.SendReadings(): post readings response error: result: " + result);
                    }
                }
            }
            catch (Exception e)
            {
                // A network failure or timeout is logged, and the batch is kept in the same way.
                Console.Error.WriteLine("LiveObjectsService.SendReadings(): post readings request error: " + e.Message);
            }
            finally
            {
                // Cleared on every outcome so that the next tick can stage and post again.
                isRequestInProgress = false;
            }
        }

        /// <summary>
        /// Requires the reading value to contain "model"; it is moved out of a copy of the value to
        /// the top level and also added as a tag, so a retried batch is built the same way.
        /// </summary>
        private JObject BuildDataObject(Reading reading)
        {
            JObject readingObject = new JObject();

            string model = reading.value[JSON_ATTRIBUTENAME_MODEL_KEY].ToString();
            JObject value = (JObject)reading.value.DeepClone();
            value.Remove(JSON_ATTRIBUTENAME_MODEL_KEY);

            JObject location = new JObject();
            // Provider, altitude and accuracy are sent as JSON null. Longitude and latitude are
            // fixed values, the same for every reading.
            location.Add(JSON_ATTRIBUTENAME_PROVIDER_VALUE, null);
            location.Add(JSON_ATTRIBUTENAME_ALTITUDE_VALUE, null);
            location.Add(JSON_ATTRIBUTENAME_ACCURACY_VALUE, null);

            location.Add(JSON_ATTRIBUTENAME_LONGITUDE_VALUE, 30.469999313354492);
            location.Add(JSON_ATTRIBUTENAME_LATITUDE_VALUE, 26.690000534057617);

            JObject metaData = new JObject();
            // With readerId "r1", the source is "urn:lo:nsid:readers:r1" and the streamId set
            // below is "data:collection:r1".
            metaData.Add(JSON_ATTRIBUTENAME_SOURCE_KEY, JSON_READER_PREFIX + reading.readerId);
            metaData.Add(JSON_ATTRIBUTENAME_CONNECTOR_KEY, JSON_ATTRIBUTENAME_CONNECTOR_VALUE);

            JArray tags = new JArray();
            // Every reading carries the two fixed tags plus its model.
            tags.Add("windows");
            tags.Add("simulation");
            tags.Add(model);

            readingObject.Add(JSON_ATTRIBUTENAME_STREAMID_KEY, JSON_ATTRIBUTENAME_STREAMID_VALUE + reading.readerId);
            readingObject.Add(JSON_ATTRIBUTENAME_VALUE_KEY, value);
            readingObject.Add(JSON_ATTRIBUTENAME_LOCATION_KEY, location);
            readingObject.Add(JSON_ATTRIBUTENAME_MODEL_KEY, model);
            readingObject.Add(JSON_ATTRIBUTENAME_METADATA_KEY, metaData);
            readingObject.Add(JSON_ATTRIBUTENAME_TAGS_KEY, tags);

            return readingObject;
        }
    }
}
