/*
 * Checks the simulator's parts against the singletons that the shared fixture has already
 * initialised: the final report of its whole run, Reader counters under list and probabilistic
 * filtering, the upload of readings to the local listener, and argument parsing. Readers here are
 * handed readings directly, and ProbabilisticFilter.PROBABILITY is a static shared by every
 * reader, so each test sets it before relying on it.
 */
using System;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using flooding_simulator.Filters;
using flooding_simulator.Gatt;
using flooding_simulator.Liveobjects;
using flooding_simulator.Simulation;
using flooding_simulator.Statistics.Collectors;
using Newtonsoft.Json.Linq;
using Xunit;

namespace flooding_simulator.Tests
{
    /// <summary>
    /// Joins the collection, so that one SimulatorFixture, and one initialisation of the
    /// singletons, serves every test.
    /// </summary>
    [Collection("Simulator")]
    public class SimulatorTests
    {
        private static readonly string IBEACON_01 = "AA:BB:CC:DD:EE:01 -60 0201061AFF4C0002150112233445566778899AABBCCDDEEFF02705000AA3";
        private static readonly string UID_02 = "AA:BB:CC:DD:EE:02 -70 0201061516AAFE00EE00112233445566778899AABBCCDDEEFF";
        /// <summary>
        /// Its data section ends with 01, the one entry this OBLE frame lists.
        /// </summary>
        private static readonly string OBLE_LISTING_01 = "AA:BB:CC:DD:EE:04 -50 06FF4F424C4501";

        private readonly SimulatorFixture fixture;

        public SimulatorTests(SimulatorFixture fixture)
        {
            this.fixture = fixture;
        }

        private static Reader NewReader(FilteringMethod filteringMethod)
        {
            // A fresh Guid id keeps this reader distinct from the fixture's readers and from the
            // readers of other tests.
            return new Reader(FilterFactory.Instance, BeaconScanService.Instance, ReadingLossStatisticsCollector.Instance, filteringMethod)
            {
                Id = Guid.NewGuid().ToString()
            };
        }

        /// <summary>
        /// Hands the reader each advertisement decoded, as the scan service publishes it.
        /// </summary>
        private static void Receive(Reader reader, params string[] lines)
        {
            foreach (string line in lines)
            {
                // The scan service is passed as the sender, as it would be if the service
                // published the reading itself.
                reader.RecieveReading(BeaconScanService.Instance, DecodingTests.Process(line));
            }
        }

        private double Total(string label)
        {
            MatchCollection matches = Regex.Matches(fixture.Report, Regex.Escape(label) + ": (\\S+)");
            Assert.NotEmpty(matches);
            // The fixture waits for the report to be printed twice, and the last match comes from
            // the final one.
            return double.Parse(matches[matches.Count - 1].Groups[1].Value);
        }

        [Fact]
        public void WholeRunEndsInFinalReport()
        {
            Assert.Contains("--> Reader Id: ", fixture.Report);
            // A lifetime of 5 with one entry a second gives five readers.
            Assert.Equal(5, Total("Total readers"));
            Assert.True(Total("Total uploaded readings") > 0);
            // The radio's third line carries only flags, has no protocol and so counts as unknown.
            Assert.True(Total("Total unknown readings") > 0);
            Assert.Equal(0, Total("Total filtered readings"));
            Assert.Equal(Total("Total recieved readings"), Total("Total unknown readings") + Total("Total uploaded readings"));
            // The two unique readings are the iBeacon and Eddystone UID advertisements, however
            // many readers upload them.
            Assert.Equal(2, Total("Total number of unique readings"));
            Assert.Equal(2, Total("Total number of uploaded readings"));
            Assert.Equal(0, Total("Total number of lost readings"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ObleFrameMakesBlacklistDropListedDevice(bool withProbabilisticFilter)
        {
            // Zero stops the probabilistic part of ALL from dropping anything, so only the
            // blacklist filters.
            ProbabilisticFilter.PROBABILITY = 0;
            Reader reader = NewReader(withProbabilisticFilter ? FilteringMethod.ALL : FilteringMethod.LIST);

            Receive(reader, IBEACON_01, OBLE_LISTING_01, IBEACON_01, UID_02);

            Assert.Equal(4, reader.RecievedReadingsCount);
            // The first iBeacon passes because the listing has not yet arrived, and the one after
            // it is the single reading filtered.
            Assert.Equal(1, reader.FilteredReadingsCount);
            Assert.Equal(3, reader.UploadedReadingsCount);
        }

        [Fact]
        public void ProbabilityOneDropsEveryReadingAndZeroKeepsThem()
        {
            Reader dropping = NewReader(FilteringMethod.PROB);
            Reader keeping = NewReader(FilteringMethod.PROB);

            // The probability is read at each reading, so it is set before each one.
            foreach (string line in new[] { IBEACON_01, UID_02 })
            {
                ProbabilisticFilter.PROBABILITY = 1.0;
                Receive(dropping, line);
                ProbabilisticFilter.PROBABILITY = 0;
                Receive(keeping, line);
            }

            Assert.Equal(2, dropping.FilteredReadingsCount);
            Assert.Equal(0, dropping.UploadedReadingsCount);
            Assert.Equal(0, keeping.FilteredReadingsCount);
            Assert.Equal(2, keeping.UploadedReadingsCount);
        }

        [Fact]
        public void ReadingWithoutProtocolCountsAsUnknown()
        {
            Reader reader = NewReader(FilteringMethod.NONE);

            Receive(reader, "AA:BB:CC:DD:EE:06 -70 020106");

            Assert.Equal(1, reader.RecievedReadingsCount);
            Assert.Equal(1, reader.UnknownReadingsCount);
            Assert.Equal(0, reader.UploadedReadingsCount);
        }

        [Fact]
        public void UploadSendsReadingOnceAndRetriesBatchBuiltAsBefore()
        {
            string streamId = "data:collection:upload-test";
            // A post is recorded before Answer is called, so the first post of this stream gets
            // 500 and any later one gets 202.
            fixture.Answer = body => fixture.PostsOf(streamId).Count == 1 ? HttpStatusCode.InternalServerError : HttpStatusCode.Accepted;
            JObject reading = JObject.Parse("{\"beaconMac\":\"AA:BB:CC:DD:EE:09\",\"protocol\":\"ibeacon\",\"model\":\"ibeacon\",\"major\":7}");

            LiveObjectsService.Instance.AddReading("upload-test", reading);
            // The same reading added twice still yields only one message in the first post.
            LiveObjectsService.Instance.AddReading("upload-test", reading);
            for (int wait = 0; wait < 300 && fixture.PostsOf(streamId).Count < 2; wait++)
            {
                Thread.Sleep(100);
            }

            var posts = fixture.PostsOf(streamId);
            Assert.Equal(2, posts.Count);
            Assert.Equal("YOUR_API_KEY", posts[0].ApiKey);
            JToken message = Assert.Single(posts[0].Messages);
            Assert.Equal("ibeacon", (string)message["model"]);
            Assert.Contains("ibeacon", message["tags"].ToObject<string[]>());
            // model moves out of value into the message's top level and its tags.
            Assert.Null(message["value"]["model"]);
            Assert.Equal(7, (int)message["value"]["major"]);
            // The retried post carries a message equal to the first, so the batch is resent as
            // built rather than rebuilt.
            Assert.True(JToken.DeepEquals(message, Assert.Single(posts[1].Messages)));
        }

        [Fact]
        public void ArgumentsConvertToSecondsAndRequireProbabilityForMethodsTwoAndFour()
        {
            // ParseCmdParams is private, hence the reflection, and Invoke wraps any exception it
            // throws in a TargetInvocationException.
            MethodInfo parse = typeof(Program).GetMethod("ParseCmdParams", BindingFlags.NonPublic | BindingFlags.Static);

            var configuration = (SimulationConfiguration)parse.Invoke(null, new object[] { new[] { "10", "3", "1", "2", "4", "0.3" } });

            // Ten minutes give 600 seconds, a rate of 3 a minute gives 3/60 = 0.05 a second, and
            // presence times of 1 and 2 become 60 and 120.
            Assert.Equal(600, configuration.SimulationLifetime);
            Assert.Equal(0.05, configuration.ReadersEntryRate, 10);
            Assert.Equal(60, configuration.MinReaderPresenceTime);
            Assert.Equal(120, configuration.MaxReaderPresenceTime);
            Assert.Equal(FilteringMethod.ALL, configuration.FilteringMethod);
            Assert.Equal(0.3, ProbabilisticFilter.PROBABILITY);
            // Method 2 without the sixth argument, the probability, must be rejected.
            var error = Assert.Throws<TargetInvocationException>(() => parse.Invoke(null, new object[] { new[] { "10", "3", "1", "2", "2" } }));
            Assert.IsType<ArgumentException>(error.InnerException);
        }
    }
}
