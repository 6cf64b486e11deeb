/*
 * Chooses a beacon protocol decoder for the raw bytes of a data section by asking each of the four
 * registered clients whether it supports them.
 */
using System.Collections.Generic;

namespace flooding_simulator.Gatt.Clients
{
    class BeaconProtocolClientFactory
    {
        private static readonly BeaconProtocolClientFactory instance = new BeaconProtocolClientFactory();

        private Dictionary<string, BeaconProtocolClient> clients;

        private BeaconProtocolClientFactory()
        {
            // The string keys are never used for lookup here; only the client instances are
            // iterated.
            clients = new Dictionary<string, BeaconProtocolClient>
            {
                [EddystoneUidClient.KEY] = new EddystoneUidClient(),
                [EddystoneUrlClient.KEY] = new EddystoneUrlClient(),
                [IBeaconClient.KEY] = new IBeaconClient(),
                [OrangeBlackListClient.KEY] = new OrangeBlackListClient()
            };
        }

        public static BeaconProtocolClientFactory Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Returns the first client, in the dictionary's enumeration order, whose DoSupport accepts
        /// the bytes, or null when none does. If two clients accepted the same bytes, that order
        /// would decide which one decodes them.
        /// </summary>
        public BeaconProtocolClient GetClient(byte[] dataSection)
        {
            foreach (BeaconProtocolClient client in clients.Values)
            {
                if (client.DoSupport(dataSection))
                {
                    return client;
                }
            }
            return null;
        }
    }
}
