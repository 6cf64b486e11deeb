// Stand-in for the Windows Bluetooth LE API and its radio. The watcher plays the radio: Start()
// reads the file named by BLE_ADVERTISEMENTS, one advertisement a line as "MAC RSSI HEX" (HEX is
// the raw advertising payload: per section its length, type and data), and raises Received for
// every line in range once each SamplingInterval until Stop().
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public sealed class BluetoothSignalStrengthFilter
    {
        public short? InRangeThresholdInDBm { get; set; }
        public short? OutOfRangeThresholdInDBm { get; set; }
        public TimeSpan? OutOfRangeTimeout { get; set; }
        public TimeSpan? SamplingInterval { get; set; }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive, Active
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
    }

    public sealed class BluetoothLEAdvertisementDataSection
    {
        internal BluetoothLEAdvertisementDataSection(byte dataType, byte[] data)
        {
            DataType = dataType;
            Data = new Storage.Streams.Buffer(data);
        }

        public byte DataType { get; }
        public Storage.Streams.Buffer Data { get; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; } = new List<BluetoothLEAdvertisementDataSection>();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        /// <summary>
        /// One advertisement as the radio file holds it: "MAC RSSI HEX".
        /// </summary>
        public BluetoothLEAdvertisementReceivedEventArgs(string line)
        {
            string[] fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            BluetoothAddress = Convert.ToUInt64(fields[0].Replace(":", ""), 16);
            RawSignalStrengthInDBm = short.Parse(fields[1]);
            byte[] payload = Convert.FromHexString(fields[2]);
            // A zero length ends the significant part of the payload.
            for (int index = 0; index < payload.Length && payload[index] > 0; index += payload[index] + 1)
            {
                Advertisement.DataSections.Add(new BluetoothLEAdvertisementDataSection(
                    payload[index + 1], payload[(index + 2)..(index + 1 + payload[index])]));
            }
        }

        public ulong BluetoothAddress { get; }
        public short RawSignalStrengthInDBm { get; }
        public BluetoothLEAdvertisement Advertisement { get; } = new BluetoothLEAdvertisement();
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private readonly object timerLock = new object();

        private Timer timer;

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public BluetoothSignalStrengthFilter SignalStrengthFilter { get; set; } = new BluetoothSignalStrengthFilter();

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start()
        {
            string path = Environment.GetEnvironmentVariable("BLE_ADVERTISEMENTS");
            List<BluetoothLEAdvertisementReceivedEventArgs> advertisements = path == null
                ? new List<BluetoothLEAdvertisementReceivedEventArgs>()
                : File.ReadAllLines(path)
                    .Where(line => line.Trim().Length > 0)
                    .Select(line => new BluetoothLEAdvertisementReceivedEventArgs(line))
                    .Where(advertisement => advertisement.RawSignalStrengthInDBm >= (SignalStrengthFilter.InRangeThresholdInDBm ?? short.MinValue))
                    .ToList();
            TimeSpan interval = SignalStrengthFilter.SamplingInterval ?? TimeSpan.FromSeconds(1);

            lock (timerLock)
            {
                timer = new Timer(state =>
                {
                    // Under the lock, so no advertisement is raised once Stop() has returned.
                    lock (timerLock)
                    {
                        if (timer != null)
                        {
                            advertisements.ForEach(advertisement => Received?.Invoke(this, advertisement));
                        }
                    }
                }, null, interval, interval);
            }
        }

        public void Stop()
        {
            lock (timerLock)
            {
                timer?.Dispose();
                timer = null;
            }
            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs());
        }
    }
}
