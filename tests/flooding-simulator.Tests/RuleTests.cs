/*
 * Checks two helpers: Fraction.From, which turns a rate into a reduced numerator and denominator,
 * and the string id of a reading, which decides when two readings count as the same.
 */
using flooding_simulator.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace flooding_simulator.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData(0.05, 1, 20)]
        [InlineData(2.25, 9, 4)]
        [InlineData(3.0, 3, 1)]
        [InlineData(2.9999999999, 3, 1)]
        [InlineData(-0.5, -1, 2)]
        public void FractionFromApproximatesRate(double value, long numerator, long denominator)
        {
            Fraction fraction = Fraction.From(value);

            Assert.Equal(numerator, fraction.Numerator);
            Assert.Equal(denominator, fraction.Denominator);
        }

        [Fact]
        public void StringIdLeavesOutRawTimestampAndRssiOnly()
        {
            JObject reading = JObject.Parse("{\"beaconMac\":\"AA\",\"rssi\":-60,\"major\":1,\"raw\":[1]}");
            JObject seenAgain = JObject.Parse("{\"beaconMac\":\"AA\",\"rssi\":-70,\"major\":1,\"raw\":[2],\"readerTimestamp\":\"t\"}");
            JObject otherMajor = JObject.Parse("{\"beaconMac\":\"AA\",\"rssi\":-60,\"major\":2,\"raw\":[1]}");

            // seenAgain differs only in rssi, raw and an added readerTimestamp, so it shares the
            // id, while otherMajor differs in major alone and does not.
            Assert.Equal(ReadingToStringIdConverter.ToStringId(reading), ReadingToStringIdConverter.ToStringId(seenAgain));
            Assert.NotEqual(ReadingToStringIdConverter.ToStringId(reading), ReadingToStringIdConverter.ToStringId(otherMajor));
        }
    }
}
