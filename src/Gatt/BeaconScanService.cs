/*
 * Runs a two-stage pipeline from BLE scanning to subscribers of OnReading. The scanner's callback
 * only enqueues each advertisement. Processing threads take advertisements, convert each with
 * BeaconProcessor and enqueue the JSON, and publishing threads take the JSON and raise OnReading.
 * The service must be created once through Initialize, and Instance waits briefly for callers that
 * arrive before it. Shutdown stops the scanner and completes the first queue; each processing
 * thread exits once that queue is drained, the last one completes the second queue, and the
 * publishing threads then drain it and exit.
 */
using flooding_simulator.Ble;
using flooding_simulator.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Foundation;

namespace flooding_simulator.Gatt
{
    class BeaconScanService
    {
        private static readonly int DEFAULT_PROCESSING_THREAD_POOL_SIZE = 1;
        private static readonly int DEFAULT_PUBLISHING_THREAD_POOL_SIZE = 1;
        /// <summary>
        /// Instance waits at most this long, once, for Initialize to run before it gives up with an
        /// exception.
        /// </summary>
        private static readonly int INITIALIZATION_WAIT_TIME_MILLIS = 5000;

        private static readonly object INITIALIZATION_LOCK = new object();

        /// <summary>
        /// Both fields are volatile so that Instance, which reads the instance after leaving the
        /// lock, sees the value written by Initialize.
        /// </summary>
        private static volatile BeaconScanService instance = null;

        private static volatile bool initialized = false;

        private readonly int processingThreadPoolSize;

        private readonly int publishingThreadPoolSize;

        /// <summary>
        /// Filled by the scanner callback and drained by the processing threads; completing it
        /// starts the shutdown chain.
        /// </summary>
        private readonly BlockingCollection<BluetoothLEAdvertisementReceivedEventArgs>
                bluetoothLEAdvertisementReceivedEventArgsQueue;

        /// <summary>
        /// Filled by the processing threads and drained by the publishing threads. Only the last
        /// processing thread to exit completes it.
        /// </summary>
        private readonly BlockingCollection<JObject> beaconReadingQueue;

        /// <summary>
        /// Serialises removals from processingThreadsList, so only the last processing thread to
        /// leave sees the list empty.
        /// </summary>
        private readonly object bluetoothLEAdvertisementReceivedEventArgsQueueLock;

        /// <summary>
        /// Guards removals from publishingThreadsList in the same way.
        /// </summary>
        private readonly object beaconReadingQueueLock;

        private readonly List<Thread> processingThreadsList;

        private readonly List<Thread> publishingThreadsList;

        private readonly BleScanService bleScanService;

        private readonly BeaconProcessor beaconProcessor;

        /// <summary>
        /// Raised on a publishing thread, not on the scanner's thread. With more than one
        /// publishing thread, handlers can run concurrently.
        /// </summary>
        public event TypedEventHandler<BeaconScanService, JObject> OnReading;

        private BeaconScanService(int processingThreadPoolSize, int publishingThreadPoolSize)
        {
            beaconProcessor = BeaconProcessor.Instance;
            bleScanService = BleScanService.Instance;
            // Scanning starts before any worker thread or handler exists. Advertisements raised
            // before the subscription at the end of the constructor are not queued.
            bleScanService.Start();
            this.processingThreadPoolSize = processingThreadPoolSize;
            this.publishingThreadPoolSize = publishingThreadPoolSize;
            bluetoothLEAdvertisementReceivedEventArgsQueue = new BlockingCollection<BluetoothLEAdvertisementReceivedEventArgs>();
            beaconReadingQueue = new BlockingCollection<JObject>();
            bluetoothLEAdvertisementReceivedEventArgsQueueLock = new object();
            beaconReadingQueueLock = new object();
            processingThreadsList = new List<Thread>(this.processingThreadPoolSize);
            publishingThreadsList = new List<Thread>(this.publishingThreadPoolSize);
            // Every thread is created and listed before any is started, so the lists hold all of
            // them by the time a thread removes itself on exit.
            for (int index = 0; index < this.processingThreadPoolSize; index++)
            {
                processingThreadsList.Add(new Thread(ProcessAdvertisements));
            }
            for (int index = 0; index < this.publishingThreadPoolSize; index++)
            {
                publishingThreadsList.Add(new Thread(PublishReadings));
            }
            processingThreadsList.ForEach(delegate (Thread thread)
            {
                thread.Start();
            });
            publishingThreadsList.ForEach(delegate (Thread thread)
            {
                thread.Start();
            });
            bleScanService.OnAdvertisement += OnAdvertisementReceived;
        }

        public static void Initialize()
        {
            Initialize(DEFAULT_PROCESSING_THREAD_POOL_SIZE, DEFAULT_PUBLISHING_THREAD_POOL_SIZE);
        }

        /// <summary>
        /// The check and the creation happen under INITIALIZATION_LOCK, so concurrent callers
        /// cannot create two instances. A second call releases the lock and then throws.
        /// </summary>
        public static void Initialize(int processingThreadPoolSize, int publishingThreadPoolSize)
        {
            Monitor.Enter(INITIALIZATION_LOCK);
            if (instance != null)
            {
                // Scanner service can be initialized only once.
                Monitor.Exit(INITIALIZATION_LOCK);
                throw new InvalidOperationException("BeaconScanService has been already initialized");
            }
            instance = new BeaconScanService(processingThreadPoolSize, publishingThreadPoolSize);
            initialized = true;
            // Wakes every Instance caller blocked in Monitor.Wait for initialization.
            Monitor.PulseAll(INITIALIZATION_LOCK);
            Monitor.Exit(INITIALIZATION_LOCK);
        }

        public static BeaconScanService Instance
        {
            get
            {
                Monitor.Enter(INITIALIZATION_LOCK);
                if (initialized)
                {
                    Monitor.Exit(INITIALIZATION_LOCK);
                }
                else
                {
                    // Wait releases the lock meanwhile so Initialize can take it, and returns on a
                    // pulse or the timeout. The instance is checked either way, so a caller
                    // arriving more than five seconds before Initialize gets an exception.
                    Monitor.Wait(INITIALIZATION_LOCK, INITIALIZATION_WAIT_TIME_MILLIS);
                    Monitor.Exit(INITIALIZATION_LOCK);
                }
                if (instance == null)
                {
                    throw new InvalidOperationException("BeaconScanService has not been initialized");
                }
                return instance;
            }
        }

        /// <summary>
        /// Returns without waiting for the worker threads. Items already queued are still processed
        /// and published before the threads exit.
        /// </summary>
        public void Shutdown()
        {
            Console.Error.WriteLine("BeaconScanService.Shutdown(): shutting down bleScanService");
            bleScanService.Stop();

            Console.Error.WriteLine("BeaconScanService.Shutdown(): removing event handlers");
            bleScanService.OnAdvertisement -= OnAdvertisementReceived;

            Console.Error.WriteLine("BeaconScanService.Shutdown(): completing processingQueue");
            // Processing threads end once this queue is empty, and the last of them completes the
            // reading queue.
            bluetoothLEAdvertisementReceivedEventArgsQueue.CompleteAdding();
        }

        private void OnAdvertisementReceived(BleScanService sender, BluetoothLEAdvertisementReceivedEventArgs advertisementReceivedEventArgs)
        {
            Console.Error.WriteLine("BeaconScanService.OnAdvertisementReceived(): " +
                MacAddressStringToUlongConverter.ToString(advertisementReceivedEventArgs.BluetoothAddress));

            // Runs on the scanner's callback and only enqueues, leaving conversion to the
            // processing threads.
            bluetoothLEAdvertisementReceivedEventArgsQueue.Add(advertisementReceivedEventArgs);
        }

        private void ProcessAdvertisements()
        {
            Console.Error.WriteLine("BeaconScanService.ProcessAdvertisements(): start: thread: " + Thread.CurrentThread.ManagedThreadId);
            try
            {
                // Take blocks while the queue is empty. If the queue is completed and emptied
                // between the IsCompleted check and Take, Take throws InvalidOperationException,
                // and the outer catch treats that as a normal exit.
                while (!bluetoothLEAdvertisementReceivedEventArgsQueue.IsCompleted)
                {
                    BluetoothLEAdvertisementReceivedEventArgs advertisementReceivedEventArgs =
                        bluetoothLEAdvertisementReceivedEventArgsQueue.Take();
                    // A failure converting one advertisement is logged and that advertisement
                    // dropped; the loop continues with the next.
                    try
                    {
                        beaconReadingQueue.Add(beaconProcessor.Process(advertisementReceivedEventArgs));
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("BeaconScanService.ProcessAdvertisements(): advertisement processing exception: " + e.ToString());
                    }
                }
            }
            catch (InvalidOperationException){ } // do nothing
            catch (Exception e)
            {
                Console.Error.WriteLine("BeaconScanService.ProcessAdvertisements() Exception: " + e.ToString());
            }

            // Each processing thread removes itself on exit, and the one that leaves the list
            // empty completes beaconReadingQueue, so publishers stop only after every processing
            // thread has added its last reading. With a pool of two, the first to exit leaves a
            // count of 1 and does nothing, while the second leaves 0 and completes the queue.
            lock (bluetoothLEAdvertisementReceivedEventArgsQueueLock)
            {
                Console.Error.WriteLine("BeaconScanService.ProcessAdvertisements(): shutting down thread: " + Thread.CurrentThread.ManagedThreadId);
                processingThreadsList.Remove(Thread.CurrentThread);
                if (processingThreadsList.Count == 0)
                {
                    Console.Error.WriteLine("BeaconScanService.ProcessAdvertisements(): completing publishingQueue");
                    beaconReadingQueue.CompleteAdding();
                }
            }
        }

        private void PublishReadings()
        {
            Console.Error.WriteLine("BeaconScanService.PublishReadings(): start: thread: " + Thread.CurrentThread.ManagedThreadId);
            try
            {
                // Same exit pattern as ProcessAdvertisements: a completed, empty queue ends the
                // loop either at this check or through Take's InvalidOperationException.
                while (!beaconReadingQueue.IsCompleted)
                {
                    JObject beaconReading = beaconReadingQueue.Take();
                    // An exception from a subscriber is logged, and the loop keeps publishing the
                    // following readings.
                    try
                    {
                        OnReading?.Invoke(this, beaconReading);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("BeaconScanService.PublishReadings(): event invoke exception: " + e.ToString());
                    }
                }
            }
            catch (InvalidOperationException) { } // do nothing
            catch (Exception e)
            {
                Console.Error.WriteLine("BeaconScanService.PublishReadings() Exception: " + e.ToString());
            }

            // Publishing threads only remove themselves; there is no further queue to complete.
            lock (beaconReadingQueueLock)
            {
                Console.Error.WriteLine("BeaconScanService.PublishReadings(): shutting down thread: " + Thread.CurrentThread.ManagedThreadId);
                publishingThreadsList.Remove(Thread.CurrentThread);
            }
        }
    }
}
