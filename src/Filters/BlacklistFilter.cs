/*
 * Keeps a blacklist of two-character address suffixes, replaced whenever a reading of the "oble"
 * protocol arrives, and rejects readings whose beaconMac ends in a listed suffix.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;


namespace flooding_simulator.Filters
{
    internal class BlacklistFilter : Filter
    {
        public List<string> blackList;

        private readonly string ORANGE_BLE_PROTOCOL_NAME = "oble";
        private readonly string PROTOCOL_NAME_KEY = "protocol";
        private readonly string BLACKLIST_FIELD_KEY = "blacklist";

        public BlacklistFilter()
        {
            blackList = new List<string>();
        }

        public bool ApplyFilter(JObject reading)
        {
            // the message uses the blacklist protocol and has 'blacklist' field
            if (reading[PROTOCOL_NAME_KEY].ToString() == ORANGE_BLE_PROTOCOL_NAME)
            {
                // The list is replaced, not merged, so a message with an empty list clears it; the
                // message itself is still checked below.
                UpdateBlackList(reading);
            }

            String source = reading["beaconMac"].ToString().ToUpper();
            // Example: beaconMac "aa:bb:cc:dd:ee:f1" becomes "F1", and the call returns false if
            // "F1" is listed.
            return !blackList.Contains(source.Substring(source.Length - 2));
        }

        private void UpdateBlackList(JObject reading)
        {
            var blackListFromMessage = ((JArray)reading[BLACKLIST_FIELD_KEY]).ToObject<List<String>>();
            if (blackListFromMessage != null)
            {
                blackList = blackListFromMessage;
            }
        }
    }
}
