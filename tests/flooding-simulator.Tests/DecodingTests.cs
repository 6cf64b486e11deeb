using flooding_simulator.Gatt;
using Newtonsoft.Json.Linq;
using Windows.Devices.Bluetooth.Advertisement;
using Xunit;

namespace flooding_simulator.Tests
{
    public class DecodingTests
    {
        /// <summary>
        /// Internal so that the simulator tests can feed readers the same decoded readings without
        /// a radio.
        /// </summary>
        internal static JObject Process(string line)
        {
            return BeaconProcessor.Instance.Process(new BluetoothLEAdvertisementReceivedEventArgs(line));
        }

        [Fact]
        public void IBeaconGivesUuidInWireOrderMajorAndMinor()
        {
            JObject reading = Process("AA:BB:CC:DD:EE:01 -60 0201061AFF4C0002150112233445566778899AABBCCDDEEFF02705000AA3");

            Assert.Equal("AA:BB:CC:DD:EE:01", (string)reading["beaconMac"]);
            Assert.Equal(-60, (int)reading["rssi"]);
            Assert.Equal("ibeacon", (string)reading["protocol"]);
            Assert.Equal("01122334-4556-6778-899A-ABBCCDDEEFF0", (string)reading["typeValue"]);
            Assert.Equal(9989, (int)reading["major"]);
            Assert.Equal(10, (int)reading["minor"]);
            Assert.Equal(-93, (int)reading["calibratedRssi"]);
        }

        [Fact]
        public void EddystoneUidGivesNamespaceAndInstance()
        {
            JObject reading = Process("AA:BB:CC:DD:EE:02 -70 0201061516AAFE00EE00112233445566778899AABBCCDDEEFF");

            Assert.Equal("eddystone", (string)reading["protocol"]);
            Assert.Equal("uid", (string)reading["type"]);
            Assert.Equal("00112233445566778899", (string)reading["namespaceId"]);
            Assert.Equal("AABBCCDDEEFF", (string)reading["instanceId"]);
            Assert.Equal("00112233445566778899AABBCCDDEEFF", (string)reading["typeValue"]);
        }

        [Fact]
        public void EddystoneUrlExpandsPrefixAndCodes()
        {
            // Prefix 01 is "https://www.", code 00 is ".com/" and code 08 is ".org".
            JObject reading = Process("AA:BB:CC:DD:EE:03 -65 1016AAFE10EB016578616D706C65006108");

            Assert.Equal("url", (string)reading["type"]);
            Assert.Equal("https://www.example.com/a.org", (string)reading["typeValue"]);
        }

        [Fact]
        public void ObleFrameGivesBlacklistWithoutDuplicates()
        {
            JObject reading = Process("AA:BB:CC:DD:EE:04 -50 08FF4F424C450A0B0A");

            Assert.Equal("oble", (string)reading["protocol"]);
            // The frame's data ends with 0A, 0B, 0A, and the blacklist keeps each value once, in
            // order of first appearance.
            Assert.Equal(new[] { "0A", "0B" }, reading["blacklist"].ToObject<string[]>());
        }

        [Fact]
        public void GapSectionsAreDecodedAndUnknownTypeStaysOnlyInRaw()
        {
            // The payload splits into five sections, of types 01, 09, 08, 0A and 03, and only the
            // last has no decoded key.
            JObject reading = Process("AA:BB:CC:DD:EE:05 -40 020106040941424303084142020AC50303AAFE");

            Assert.Equal(6, (int)reading["advertiseFlags"]);
            Assert.Equal("ABC", (string)reading["completeLocalName"]);
            Assert.Equal("AB", (string)reading["shortenedLocalName"]);
            // The raw array below holds this byte as 197, so the power level is the byte read
            // unsigned, not as a negative dBm value.
            Assert.Equal(197, (int)reading["txPowerLevel"]);
            // The seven keys are the four decoded ones plus beaconMac, rssi and raw, which leaves
            // none for the type-03 section.
            Assert.Equal(7, reading.Count);
            Assert.Equal(
                new[] { 2, 1, 6, 4, 9, 65, 66, 67, 3, 8, 65, 66, 2, 10, 197, 3, 3, 170, 254 },
                reading["raw"].ToObject<int[]>());
        }
    }
}
