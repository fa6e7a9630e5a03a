/*
 * Drives the periodic collections. Start records the machine name, user, OS, first IPv4 address,
 * MACs and listening TCP ports in DeviceInfo, binds each CollectionType to one collector's Collect
 * method, then starts the worker thread. Once a second the thread picks every type whose next-run
 * time is at or before now, moves that time one interval ahead, and calls the collector.
 * Collectors run one after another on that one thread. Intervals and next-run times live in two
 * dictionaries behind one lock, which SetCollectionInterval and CollectionFinished also take, so
 * they can be called from any thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Logger;
using Newtonsoft.Json.Linq;
using SelbeRia.Autoruns;
using SelbeRia.Collections;

namespace SelbeRia
{
    /// <summary>
    /// Runs every collector at once and then again whenever its interval has passed, on a
    /// background thread, until Stop is called.
    /// </summary>
    public class Scheduler
    {
        public enum CollectionType { Autoruns, Inventory, EventLog, FileAnalysis, Thor, SecuritySoftware }

        private const int DEFAULT_INTERVAL_MINUTES = 60;

        /// <summary>
        /// Assigned in the constructor, so the most recently built Scheduler is the one returned;
        /// null until one is built.
        /// </summary>
        public static Scheduler Instance { get; private set; }

        private readonly object lockObj = new object();
        /// <summary>
        /// Owned by the caller. Stop sets it together with the internal flag, but the loop never
        /// waits on it.
        /// </summary>
        private readonly AutoResetEvent mStopEvent;
        /// <summary>
        /// The loop waits on this with a one-second timeout. A Stop is therefore seen at the end of
        /// the current pass, after any collector still running has returned.
        /// </summary>
        private readonly ManualResetEvent mStopRequested = new ManualResetEvent(false);
        private readonly bool mIsService;
        private readonly Dictionary<CollectionType, int> mIntervals = new Dictionary<CollectionType, int>();
        private readonly Dictionary<CollectionType, DateTime> mNextRun = new Dictionary<CollectionType, DateTime>();
        private Dictionary<CollectionType, Action> mCollectors;
        private Thread mThread;

        public Scheduler(AutoResetEvent stopEvent, bool isService)
        {
            mStopEvent = stopEvent;
            mIsService = isService;
            foreach (CollectionType type in Enum.GetValues(typeof(CollectionType)))
            {
                mIntervals[type] = DEFAULT_INTERVAL_MINUTES;
                // DateTime.MinValue is at or before any now, which is what makes the first pass
                // run all six types.
                mNextRun[type] = DateTime.MinValue;
            }
            Instance = this;
        }

        public void Start()
        {
            ErrorLogger.Log("Scheduler starting" + (mIsService ? " as a service" : " on the console"), false);
            // Read on the calling thread before the worker starts, so DeviceInfo is filled before
            // any collector runs. A failed network read still leaves name, user and OS set.
            DeviceInfo.GetInstance().SetData(ReadDeviceInfo());
            // Filled here and not in the constructor, so the loop must only ever be started from
            // Start. Each collector object lives as long as the Scheduler.
            mCollectors = new Dictionary<CollectionType, Action>
            {
                { CollectionType.Autoruns, new AutorunsCollector().Collect },
                { CollectionType.Inventory, new InventoryCollector().Collect },
                { CollectionType.EventLog, new EventLogCollector().Collect },
                { CollectionType.FileAnalysis, new FileAnalysisCollector().Collect },
                { CollectionType.Thor, new ThorAnalysisCollector().Collect },
                { CollectionType.SecuritySoftware, new SecuritySoftware().Collect }
            };
            mThread = new Thread(Run);
            mThread.Name = "Scheduler";
            // A background thread does not keep the process alive, so a host that returns right
            // after Start also ends the collections.
            mThread.IsBackground = true;
            mThread.Start();
        }

        public void Stop()
        {
            ErrorLogger.Log("Scheduler stopping", false);
            mStopRequested.Set();
            mStopEvent.Set();
        }

        /// <summary>
        /// Takes the interval in whole minutes; null or text that is not a positive number leaves
        /// the interval as it was.
        /// </summary>
        public void SetCollectionInterval(CollectionType type, string minutes)
        {
            // For example "15" sets 15 minutes, while "0", "-5" and "1.5" are all refused. The new
            // value is used only the next time a next-run time is worked out, not for one already
            // scheduled.
            if (int.TryParse(minutes, out int value) && value > 0)
            {
                lock (lockObj)
                {
                    mIntervals[type] = value;
                }
            }
        }

        public void CollectionFinished(CollectionType type)
        {
            lock (lockObj)
            {
                // Measured from the finish and it replaces the start-based time Run set. A
                // 60-minute collector that takes 10 minutes next runs 60 minutes after it ends, 70
                // after it began.
                mNextRun[type] = DateTime.Now.AddMinutes(mIntervals[type]);
            }
        }

        internal List<CollectionType> DueCollections(DateTime now)
        {
            lock (lockObj)
            {
                // Copied into a list under the lock, so Run can change mNextRun while it walks the
                // result.
                return mNextRun.Where(x => x.Value <= now).Select(x => x.Key).ToList();
            }
        }

        private void Run()
        {
            do
            {
                // A slow collector delays every type after it in the same pass.
                foreach (CollectionType type in DueCollections(DateTime.Now))
                {
                    lock (lockObj)
                    {
                        // A collector that returns without CollectionFinished runs again one
                        // interval after it started.
                        mNextRun[type] = DateTime.Now.AddMinutes(mIntervals[type]);
                    }
                    try
                    {
                        mCollectors[type]();
                    }
                    catch (Exception e)
                    {
                        // Only exceptions thrown while Collect runs land here. The next run was
                        // already moved ahead, so a failing collector retries one interval later
                        // rather than every second.
                        ErrorLogger.Log("Could not start the " + type + " collection: " + e.Message, false);
                    }
                }
            }
            while (!mStopRequested.WaitOne(1000));
        }

        private static DeviceInfoData ReadDeviceInfo()
        {
            DeviceInfoData data = new DeviceInfoData
            {
                Hostname = Environment.MachineName,
                UserName = Environment.UserName,
                OS = Environment.OSVersion.VersionString,
                MACList = new JArray(),
                Ports = new List<int>()
            };
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // With no adapter that is up and not loopback, IP and MACAddress stay null and
                    // MACList stays empty.
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }
                    string mac = nic.GetPhysicalAddress().ToString();
                    if (!string.IsNullOrEmpty(mac))
                    {
                        data.MACList.Add(mac);
                    }
                    UnicastIPAddressInformation ipv4 = nic.GetIPProperties().UnicastAddresses.FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork);
                    // Only the first adapter with an IPv4 address sets IP and MACAddress, so both
                    // always come from the same adapter. Later adapters only add their MACs.
                    if (data.IP == null && ipv4 != null)
                    {
                        data.IP = ipv4.Address.ToString();
                        data.MACAddress = mac;
                    }
                }
                // Listening TCP ports only, without repeats and in ascending order: listeners on
                // 443, 80 and 443 give [80, 443].
                data.Ports = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(x => x.Port).Distinct().OrderBy(x => x).ToList();
            }
            catch (Exception e)
            {
                // Fields filled before the exception are kept, and Ports keeps its empty list if
                // the failure came earlier.
                ErrorLogger.Log("Could not read this machine's network details: " + e.Message, false);
            }
            return data;
        }
    }
}
