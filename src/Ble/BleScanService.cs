/*
 * Wraps one shared Bluetooth LE advertisement watcher in a singleton: the private constructor
 * configures scanning and signal filtering once, Start and Stop drive the watcher, and each
 * advertisement it delivers is re-raised through OnAdvertisement with this service as sender.
 */
using System;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Foundation;

namespace flooding_simulator.Ble
{
    internal class BleScanService
    {
        private static readonly BleScanService instance = new BleScanService();

        private readonly BluetoothLEAdvertisementWatcher watcher;

        private BleScanService()
        {
            watcher = new BluetoothLEAdvertisementWatcher();
            watcher.ScanningMode = BluetoothLEScanningMode.Active;
            // A device is reported once its signal reaches -80 dBm, and dropped after it stays
            // below -90 dBm for the 5 s timeout set below.
            watcher.SignalStrengthFilter.InRangeThresholdInDBm = -80;
            watcher.SignalStrengthFilter.OutOfRangeThresholdInDBm = -90;

            watcher.Received += OnAdvertisementReceived;

            watcher.Stopped += (BluetoothLEAdvertisementWatcher advertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs stoppedEventArgs) => {
                Console.Error.WriteLine("BleScanService: watcher stopped");
            };

            watcher.SignalStrengthFilter.OutOfRangeTimeout = TimeSpan.FromMilliseconds(5000);
            // Limits Received to about one event per device every 2 s.
            watcher.SignalStrengthFilter.SamplingInterval = TimeSpan.FromMilliseconds(2000);
        }

        public static BleScanService Instance
        {
            get { return instance; }
        }

        public void Start()
        {
            Console.Error.WriteLine("BleScanService.Start()");
            watcher.Start();
        }

        public void Stop()
        {
            Console.Error.WriteLine("BleScanService.Stop()");
            watcher.Stop();
        }


        public event TypedEventHandler<BleScanService, BluetoothLEAdvertisementReceivedEventArgs> OnAdvertisement;

        public void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher,
                                                BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {

            // Advertisements that arrive while nothing is subscribed are dropped.
            OnAdvertisement?.Invoke(this, eventArgs);
        }
    }
}
