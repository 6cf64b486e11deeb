/*
 * Maps an advertisement data section type byte to the processor that decodes it. Six types are
 * registered, and the service data and manufacturer data processors route further to the beacon
 * protocol clients.
 */
using System;
using System.Collections.Generic;

namespace flooding_simulator.Gatt.Gap
{
    class DataSectionProcessorFactory
    {
        private static readonly DataSectionProcessorFactory instance = new DataSectionProcessorFactory();

        private readonly Dictionary<byte, IDataSectionProcessor> processors;

        private DataSectionProcessorFactory()
        {
            processors = new Dictionary<byte, IDataSectionProcessor>
            {
                [AdvertiseFlags.KEY] = new AdvertiseFlags(),
                [ServiceData.KEY] = new ServiceData(),
                [ManufacturerSpecificData.KEY] = new ManufacturerSpecificData(),
                [CompleteLocalName.KEY] = new CompleteLocalName(),
                [ShortLocalName.KEY] = new ShortLocalName(),
                [TxPowerLevel.KEY] = new TxPowerLevel()
            };
        }

        public static DataSectionProcessorFactory Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Logs every lookup. Returns null for an unregistered type, which BeaconProcessor treats
        /// as nothing to decode.
        /// </summary>
        public IDataSectionProcessor GetProcessor(byte key)
        {
            Console.Error.WriteLine("DataSectionProcessorFactory.GetProcessor(): " + key);
            if (!processors.ContainsKey(key))
            {
                return null;
            }
            return processors[key];
        }
    }
}
