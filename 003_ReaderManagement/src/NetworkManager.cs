using System;
using System.Collections.Generic;
using System.Threading;
using System.ServiceProcess;
using System.ServiceModel;
using System.Timers;
using ReaderManagement.LowLevelService;
using System.Text.RegularExpressions;

namespace ReaderManagement
{
    /// <summary>
    /// Owns the link to the connector service: checks that it is installed, watches its status once
    /// per second, subscribes with 30 s keep-alives and keeps the reader, tag and connector-spec
    /// dictionaries up to date. Every event goes through the captured SynchronizationContext, so
    /// handlers run on the GUI thread.
    /// </summary>
    public class NetworkManager
    {
        // The name of the wcf-service for the network communication
        // (defined by the installer of the fpOpenConnector-software)
        private const string WCFSERVICENAME = "fpOpenConnector-service";

        // The synchronisation context of the GUI
        // (this context is needed to invoke networkManager events in the GUI context)
        private SynchronizationContext context;

        // Protects the thread-safe access to this data-member
        private Object myManagerLock = new Object();

        // The manager of the libfpOpenConnector-dll
        // (through this member it is also possible to access the readers which
        // are directly connected to the host (USB etc.))
        private Manager myManager;

        // The service client is the communication object to the fpOpenConnectorService.
        private LowLevelServiceClient myLowLevelServiceClient;

        // The WcfCallbacks object which implements the wcf-service callback interface and
        // thus receives the wcf-service answers for the communication.
        private WcfCallbacks myWcfCallbacks;

        // Protects the thread-safe access to this data-member
        private Object myServiceControllerLock = new Object();

        // The .net-service controller object to get the current status of
        // the wcf-service (parameter: WCFSERVICENAME) running on this host
        // (e.g. Running, Stopped). From the ServiceController object one can
        // also start or stop the wcf-service.
        private ServiceController myServiceController;

        // This timer represents the 'keep-alive-timer' (wcf-service connection related)
        private System.Timers.Timer subscriptionTimer;

        // In combination with the member CheckWcfService() the GUI can provide
        // different error information.
        // (e.g. if this member is false, the wcf-service is not installed)
        private bool wcfServiceIsInstalled;

        // Protects the thread-safe access to this data-member
        private Object wcfServiceIsInstalledLock = new Object();

        // This timer checks the service controller status periodically
        // (e.g. needed to update the GUI in time (running/stopped))
        private System.Timers.Timer serviceControllerStatusUpdateTimer;

        // The last status the serviceController member has (stopped, running)
        // This member is needed to update the GUI in case of a service status-change
        // (please see method: serviceControllerStatusUpdateTimer_Elapsed for further details)
        private ServiceControllerStatus lastServiceControllerStatus;

        // Holds the list of current device bridges
        private Dictionary<string, DeviceBridge> deviceBridges = new Dictionary<string, DeviceBridge>();

        // Holds the fpOpenConnector specification parameters (e.g. maximal reader count it can handle)
        private Dictionary<string, string> fpOpenConnector = new Dictionary<string, string>();
        private Object fpOpenConnectorLock = new Object();

        // Holds the list of current network connected readers
        private Dictionary<string, RfidNetworkReader> networkReader = new Dictionary<string, RfidNetworkReader>();
        private object networkReaderLock = new object();

        // Holds the list of currently detected RFID tags;
        // RFID tag information not only includes a UID but also multiple data like tag type or RF level
        private Dictionary<string, Dictionary<string, string>> tagList = new Dictionary<string, Dictionary<string, string>>();
        private Object tagListLock = new Object();

#region Events notifying networkManager tasks completed or failed
        /// <summary>
        /// The event 'fpOpenConnectorSpecChanged' is raised when the fpOpenConnector specification parameters
        /// have been reset (e.g. by Dump()) or changed by the wcf-service.
        /// </summary>
        public event EventHandler fpOpenConnectorSpecChanged;

        /// <summary>
        /// The event 'serviceControllerStatusChange' is raised when the status of the wcf-service has changed
        /// (e.g. after StopNetworkService() or StartNetworkService() has been called).
        /// </summary>
        public event EventHandler serviceControllerStatusChange;

        /// <summary>
        /// The event 'SubscribeToLowLevelServiceFailed' is raised when Subscription to wcf-service failed.
        /// </summary>
        public event EventHandler subscribeToLowLevelServiceFailed;

        /// <summary>
        /// The event 'SubscribeToLowLevelServiceSuccessful' is raised when the subscription to the wcf-service is
        /// successful and the timer for checking the connection state has been started.
        /// </summary>
        public event EventHandler subscribeToLowLevelServiceSuccessful;

        /// <summary>
        /// The event 'UserHasNotRequestedRights' is raised when the .net-service controller cannot be accessed
        /// (e.g. restart the fpOpenConnector-service without admin rights)
        /// </summary>
        public event EventHandler userHasNotRequestedRights;

        /// <summary>
        /// The event 'WcfServiceStatusUpdated' is raised when it has been checked whether the wcf-service is installed.
        /// </summary>
        public event EventHandler wcfServiceStatusUpdated;

        /// <summary>
        /// The 'readerListChanged' event is raised when readers are added or removed from the general list of readers.
        /// The event argument contains the ident for the reader to update and the type of change
        /// (e.g. ReaderListAction.ReaderAdded).
        /// </summary>
        public event ReaderListChangedEventHandler readerListChanged;

        /// <summary>
        /// Raises the specified event to notify clients that the reader list has been changed.
        /// </summary>
        /// <param name="e">The event argument containing information about the change</param>
        protected virtual void OnReaderListChanged(ReaderListChangedEventArgs e)
        {
            if (this.readerListChanged != null)
            {
                // Invoke methode in context of the subscribers (out of "this"-context)
                context.Post(delegate(object innerArgs) { this.readerListChanged?.Invoke(this, e); }, e);
            }
        }

        public event NetworkTagChangedEventHandler tagChanged;
        protected virtual void OnTagChanged(NetworkTagChangedEventArgs e)
        {
            if (this.tagChanged != null)
            {
                // Invoke methode in context of the subscribers (out of "this"-context)
                context.Post(delegate(object innerArgs) { this.tagChanged?.Invoke(this, e); }, e);
            }
        }
#endregion // Events notifying networkManager tasks completed or failed

#region Trigger notification methods for GUI
        /// <summary>
        /// Raises the specified event.
        /// The Trigger function calls the callback method in a separate thread (mostly GUI-thread).
        /// </summary>
        /// <param name="eventHandler">The event to raise</param>
        protected virtual void TriggerEventInGuiContext(EventHandler eventHandler)
        {
            if (eventHandler != null)
            {
                // Invoke methode in context of the subscribers (out of "this"-context)
                context.Post(delegate(object innerArgs) { eventHandler(this, EventArgs.Empty); }, null);
            }
        }
        protected virtual void TriggerEventInGuiContext(EventHandler eventHandler, EventArgs args)
        {
            if (eventHandler != null)
            {
                // Invoke methode in context of the subscribers (out of "this"-context)
                context.Post(delegate(object innerArgs) { eventHandler(this, args); }, args);
            }
        }
#endregion // Trigger notification methods for GUI

#region networkManager methods
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context">To be able to notify the Frontend of state-changes</param>
        public NetworkManager(SynchronizationContext context, Manager manager)
        {
            this.context = context;
            MyManager = manager;
        }

        public Manager MyManager
        {
            get { lock (myManagerLock) { return myManager; } }
            set { lock (myManagerLock) { myManager = value; } }
        }
        public ServiceController MyServiceController
        {
            get { lock (myServiceControllerLock) { return myServiceController; } }
            set { lock (myServiceControllerLock) { myServiceController = value; } }
        }
        public bool WcfServiceIsInstalled
        {
            get { lock (wcfServiceIsInstalledLock) { return wcfServiceIsInstalled; } }
            set { lock (wcfServiceIsInstalledLock) { wcfServiceIsInstalled = value; } }
        }

        /// <summary>
        /// Establish the communication with the selected component (fpOpenConnectorService)
        /// </summary>
        public void StartWcfCommunication()
        {
            // The order matters: InitWcfCommunication needs nothing from the controller, but
            // SubscribeToLowLevelService and Dump both read MyServiceController.Status, and Dump
            // needs the client that InitWcfCommunication creates.
            if (CheckForWcfService())
            {
                // First get status of the service controller
                InitServiceController();
                // Second init callback (server-) functions
                InitWcfCommunication();
                // Subscribe & get all data from wcf-service!
                SubscribeToLowLevelService();
                this.Dump();
            }
        }

        /// <summary>
        /// Checks whether the wcf-service (fpOpenConnectorService) is installed
        /// </summary>
        /// <returns>True when the wcf-service is installed, false otherwise</returns>
        private bool CheckForWcfService()
        {
            // A linear search over every installed service by exact, case-sensitive name. Both
            // outcomes set WcfServiceIsInstalled before the GUI is notified, so a handler reading
            // the flag sees the new value.
            ServiceController[] sc = ServiceController.GetServices();
            foreach (ServiceController s in sc)
            {
                // check if fpOpenConnectorService is installed
                if (s.ServiceName == WCFSERVICENAME)
                {
                    WcfServiceIsInstalled = true;
                    // Notify the GUI that we checked the availability of the wcf-service
                    TriggerEventInGuiContext(wcfServiceStatusUpdated);

                    return true;
                }
            }
            WcfServiceIsInstalled = false;
            // Notify the GUI that we checked the availability of the wcf-service
            TriggerEventInGuiContext(wcfServiceStatusUpdated);

            return false;
        }

        /// <summary>
        /// Gets the current status of the wcf-service
        /// </summary>
        private void InitServiceController()
        {
            // Every public entry point returns early on this flag, so when the service is absent,
            // MyServiceController and the WCF client stay null and are never touched.
            if (!WcfServiceIsInstalled) return;

            // Get service information
            MyServiceController = new ServiceController(WCFSERVICENAME);

            // Remember last wcf-service status.
            // => To be able to recognise a status change in method serviceControllerStatusUpdateTimer_Elapsed
            lastServiceControllerStatus = MyServiceController.Status;

            // Get actual wcf-service status
            serviceControllerStatusUpdateTimer = new System.Timers.Timer();
            // Polls once per second. With AutoReset the ticks run on thread-pool threads and can
            // overlap; the lock in the handler serialises them.
            serviceControllerStatusUpdateTimer.Interval = 1000;
            serviceControllerStatusUpdateTimer.Elapsed += new ElapsedEventHandler(this.serviceControllerStatusUpdateTimer_Elapsed);
            serviceControllerStatusUpdateTimer.AutoReset = true;
            serviceControllerStatusUpdateTimer.Start();

        }

        /// <summary>
        /// Establish the communication with the selected component (fpOpenConnectorService)
        /// </summary>
        private void InitWcfCommunication()
        {
            if (!WcfServiceIsInstalled) return;

            try
            {
                // WcfCallbacks and LowLevelServiceClient are instantiated a thread
                // (wcf-service communication is using cross-thread communication)
                Thread t = new Thread(StartupCallbackReceiver);
                t.IsBackground = true;
                t.Start();
                t.Join();

                // Handlers are added on every call. When the timer calls this again after a
                // restart, new callback objects are created, so the handlers of the previous
                // objects are not doubled.
                myWcfCallbacks.createNotice += new WcfCallbacks.NotificationEvent(myWcfCallbacks_createNotice);
                myWcfCallbacks.destroyNotice += new WcfCallbacks.NotificationEvent(myWcfCallbacks_destroyNotice);
                myWcfCallbacks.asyncGetReply += new WcfCallbacks.NotificationEvent(myWcfCallbacks_asyncGetReply);
                myWcfCallbacks.changeNotice += new WcfCallbacks.NotificationEvent(myWcfCallbacks_changeNotice);
            }
            catch (Exception exc)
            {
                Console.WriteLine("EXCEPTION in method initWcfCommunication : {0}", exc.Message);
            }
        }

        /// <summary>
        /// Get all data from wcf-service ('GetDump')
        /// </summary>
        public void Dump()
        {
            if (!WcfServiceIsInstalled)
                return;

            try
            {
                // Create new collection of FpOpenConnector-config
                FpOpenConnector = new Dictionary<string, string>();

                // Create new collection of network connected readers (RR objects) (insert empty collection)
                List<string> networkReaderToRemove = new List<string>();
                lock(networkReaderLock) {
                    // The keys are copied first because removing entries while enumerating a
                    // Dictionary throws InvalidOperationException. A ReaderRemoved event is posted
                    // for each reader before its removal; the handler runs later on the GUI
                    // thread, so the reader is already gone by then.
                    foreach (KeyValuePair<string, RfidNetworkReader> pair in networkReader) {networkReaderToRemove.Add(pair.Key);}
                    foreach (String key in networkReaderToRemove)
                    {
                        OnReaderListChanged(new ReaderListChangedEventArgs(key, ReaderListAction.ReaderRemoved, false));
                        networkReader.Remove(key);
                    }
                }

                // Create new tag collection of network enabled (tag selection is updated bei 'getDump'-reply) (insert empty collection)
                List<string> tagListToRemove = new List<string>();
                // tagListLock is what AddRfidTag and CreateTag lock, so they are kept out while the
                // list is emptied. No TagRemoved events are raised here.
                lock (tagListLock) {
                    foreach (KeyValuePair<string, Dictionary<string, string>> pair in TagList) { tagListToRemove.Add(pair.Key); }
                    foreach (string key in tagListToRemove) { TagList.Remove(key);}
                }

                // Notify subscribers (e.g. rfid-antenna-restart-ComboBox)
                this.TriggerEventInGuiContext(fpOpenConnectorSpecChanged);

                // The full data is only requested while the service is running. The replies arrive
                // through asyncGetReply and rebuild the collections that were cleared above.
                if (MyServiceController.Status == ServiceControllerStatus.Running)
                {
                    myLowLevelServiceClient.Common_GetAsync(null, null, null);
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("EXCEPTION in method Dump : {0}", exc.Message);
            }
        }

        public Dictionary<string, DeviceBridge> DeviceBridges
        {
            // The lock only guards the swap of the reference. Callers get the live dictionary and
            // use it without any lock.
            get { lock (deviceBridges) { return deviceBridges; } }
            set { lock (deviceBridges) { deviceBridges = value; } }
        }


        /// <summary>
        /// Receive asynchronous commands from the wcf-service
        /// (e.g. get-replys [GetDumps], failure-notifications)
        /// </summary>
        private void myWcfCallbacks_asyncGetReply(WcfCallbacks.NotificationEventArgs args)
        {
            Console.WriteLine("REPLY  : " + args.sControlUnit);

            try
            {
                // FpOpenConnector entry
                if (args.sControlUnit == "M_FPOPENCONNECTOR")
                {
                    // changes and newValues are parallel arrays: the key at index i gets the value
                    // at index i. If newValues is shorter, the index throws and the rest of the
                    // reply is dropped by the catch.
                    for (int i = 0; i < args.changes.Length; i++)
                    {
                        if (FpOpenConnector.ContainsKey(args.changes[i]))
                        {
                            FpOpenConnector[args.changes[i]] = args.newValues[i];
                        }
                        else
                        {
                            FpOpenConnector.Add(args.changes[i], args.newValues[i]);
                        }
                    }
                    // Notify subscribers (e.g. restart-ComboBox)
                    TriggerEventInGuiContext(fpOpenConnectorSpecChanged);

                }
                // NetworkReader entry
                Regex re = new Regex(@"^RR\d+$");
                Match m = re.Match(args.sControlUnit);
                if (m.Success)
                {
                    AddNetworkReader(args);
                }
                // RfidTag
                re = new Regex(@"^TAG");
                m = re.Match(args.sControlUnit);
                if (m.Success)
                {
                    AddRfidTag(args);
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("EXCEPTION in method myWcfCallbacks_asyncGetReply : {0}", exc.Message);
            }
        }

        private void AddDeviceBridge(WcfCallbacks.NotificationEventArgs args)
        {
            DeviceBridge devBridge = new DeviceBridge();
            for (int i = 0; i < args.changes.Length; i++)
            {
                switch (args.changes[i])
                {
                    case "dbid": devBridge.SerialNumber = args.newValues[i]; break;
                    default: break;
                }
            }
            // Dictionary.Add throws if the control unit is already present.
            DeviceBridges.Add(args.sControlUnit, devBridge);
        }

        private void AddNetworkReader(WcfCallbacks.NotificationEventArgs args)
        {
            lock (networkReaderLock)
            {
                // Readers are only ever added here. A change notice for a reader that is already
                // known does nothing.
                if (!NetworkReader.ContainsKey(args.sControlUnit))
                {
                    RfidNetworkReader rr = new RfidNetworkReader(this);
                    // Drops the "RR" prefix, so "RR17" gives serial number "17". The full ident
                    // stays as the dictionary key.
                    rr.SerialNumber = args.sControlUnit.Substring(2);
                    NetworkReader.Add(args.sControlUnit, rr);
                    // Notify subscribers (e.g. GUI/network-reader list)
                    this.OnReaderListChanged(new ReaderListChangedEventArgs(args.sControlUnit, ReaderListAction.ReaderAdded, false));
                }
            }
        }

        private void AddRfidTag(WcfCallbacks.NotificationEventArgs args)
        {
            // If the tag is already in the list, save the returned values to the Tag-List
            lock (tagListLock)
            {
                Dictionary<string, string> tagData;// Dictionary<string, string>>
                if (TagList.TryGetValue(args.sControlUnit, out tagData))
                {
                    if (args.changes != null && args.newValues != null)
                    {
                        // IF a new entry from the same rrIdent controller is to be added, then send event TagAdded. Else, if a change or update is to be made, then send TagUpdated.
                        bool addANewEntryFlag = false;
                        for (int i = 0; i < args.changes.Length; i++)
                        {
                            if (tagData.ContainsKey(args.changes[i]))
                            {
                                tagData[args.changes[i]] = args.newValues[i];
                            }
                            else
                            {
                                tagData.Add(args.changes[i], args.newValues[i]);
                                if (args.changes[i] == "rrident")
                                {
                                    addANewEntryFlag = true;
                                }
                            }
                        }
                        string rrIdent;
                        if (tagData.TryGetValue("rrident", out rrIdent))
                        {
                            if (addANewEntryFlag) // rrident的这个键，是第一次添加
                            {
                                // CreateTag takes tagListLock again. Monitor locks are re-entrant,
                                // so this does not deadlock. tagData["uid"] throws
                                // KeyNotFoundException if no uid has arrived yet.
                                OnTagChanged(new NetworkTagChangedEventArgs(TagListAction.TagAdded, rrIdent, CreateTag(tagData["uid"])));
                            }
                            else // 这个键rrident之前已经出现过
                            {
                                OnTagChanged(new NetworkTagChangedEventArgs(TagListAction.TagUpdated, rrIdent, CreateTag(tagData["uid"])));
                            }
                        }//if TryGetValue2
                    }
                }
                else // 添加一个全新的键
                {
                    tagData = new Dictionary<string, string>();
                    if (args.changes != null && args.newValues != null)
                    {
                        for (int i = 0; i < args.changes.Length; i++)
                        {
                            if (tagData.ContainsKey(args.changes[i]))
                            {
                                tagData[args.changes[i]] = args.newValues[i];
                            }
                            else
                            {
                                tagData.Add(args.changes[i], args.newValues[i]);
                            }
                        }
                    }
                    // The tag is stored even when no changes came with it. An event is raised only
                    // once it carries an rrident.
                    TagList.Add(args.sControlUnit, tagData);
                    string rrIdent;
                    if (tagData.TryGetValue("rrident", out rrIdent))
                    {
                        OnTagChanged(new NetworkTagChangedEventArgs(TagListAction.TagAdded, rrIdent, CreateTag(tagData["uid"])));
                    }
                }//if TryGetValue
            }//lock
        }//AddRfidTag(args)

        /// <summary>
        /// Get the current status of the wcf-service
        /// </summary>
        private void serviceControllerStatusUpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Check status of the service controller ('Stopped', 'StopPending', 'Running', 'StartPending').
            if (!WcfServiceIsInstalled) return;

            // Taking the lock serialises overlapping ticks and the start/stop calls. Those calls
            // can wait up to 10 s inside the same lock, which delays ticks.
            lock (myServiceControllerLock)
            {
                MyServiceController.Refresh();

                if (lastServiceControllerStatus != MyServiceController.Status)
                {
                    lastServiceControllerStatus = MyServiceController.Status;

                    // Only the move to Running re-creates the communication and subscribes again.
                    // Any change, including to Stopped, clears the collections through Dump.
                    if (MyServiceController.Status == ServiceControllerStatus.Running)
                    {
                        // Communicate with the wcf-service
                        InitWcfCommunication();
                        // Subscribe to the wcf-service
                        SubscribeToLowLevelService();
                    }
                    // Get data from wcf-service!
                    this.Dump();
                    // Notify the GUI that we checked the availability of the wcf-service
                    TriggerEventInGuiContext(serviceControllerStatusChange);
                }
            }
        }

        /// <summary>
        /// This method stops the fpOpenConnectorService service.
        /// </summary>
        public void StopNetworkService()
        {
            if (!WcfServiceIsInstalled) return;

            try
            {
                lock (myServiceControllerLock)
                {
                    MyServiceController.Stop();
                }
            }
            catch (Exception)
            {
                // Any failure, not only missing admin rights, is reported as
                // userHasNotRequestedRights.
                TriggerEventInGuiContext(userHasNotRequestedRights);
            }
        }

        /// <summary>
        /// This method starts the fpOpenConnectorService service.
        /// </summary>
        public void StartNetworkService()
        {
            if (!WcfServiceIsInstalled) return;

            try
            {
                lock (myServiceControllerLock)
                {
                    MyServiceController.Start();
                }
            }
            catch (Exception)
            {
                TriggerEventInGuiContext(userHasNotRequestedRights);
            }
        }

        /// <summary>
        /// This method restarts the fpOpenConnectorService service.
        /// </summary>
        public void RestartNetworkService()
        {
            if (!WcfServiceIsInstalled) return;

            try
            {
                lock (myServiceControllerLock)
                {
                    MyServiceController.Stop();
                    // Waits at most 10 s. If the service has not stopped by then, WaitForStatus
                    // throws System.ServiceProcess.TimeoutException, Start is skipped, and the
                    // rights event is raised.
                    myServiceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10));
                    myServiceController.Start();
                }
            }
            catch (Exception)
            {
                TriggerEventInGuiContext(userHasNotRequestedRights);
            }
        }


        public Dictionary<string, string> FpOpenConnector
        {
            get { lock (fpOpenConnectorLock) { return fpOpenConnector; } }
            set { lock (fpOpenConnectorLock) { fpOpenConnector = value; } }
        }

        /// <summary>
        /// Subscribes to a COMMON management by registering MANAGER as active management instance
        /// </summary>
        public Boolean SubscribeToLowLevelService()
        {
            if (!WcfServiceIsInstalled) return false;
            try
            {
                // If (service state) active
                if (MyServiceController.Status == ServiceControllerStatus.Running)
                {
                    // Subscribe COMMON instance maintenance.
                    if (myLowLevelServiceClient.Common_Subscribe())
                    {
                        // Start timer for triggering keepalive events; the timer of an earlier
                        // subscription is stopped first
                        subscriptionTimer?.Dispose();
                        subscriptionTimer = new System.Timers.Timer();
                        subscriptionTimer.Interval = 30000;
                        subscriptionTimer.Elapsed += new ElapsedEventHandler(this.subscriptionTimer_Elapsed);
                        subscriptionTimer.AutoReset = true;
                        subscriptionTimer.Start();

                        // Notify the GUI
                        TriggerEventInGuiContext(subscribeToLowLevelServiceSuccessful);
                        return true;
                    }
                    else
                    {
                        TriggerEventInGuiContext(subscribeToLowLevelServiceFailed);
                        return false;
                    }
                }
                else
                {
                    TriggerEventInGuiContext(subscribeToLowLevelServiceFailed);
                    return false;
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("EXCEPTION in method SubscribeToLowLevelService : {0}", exc.Message);

                // Notify the GUI
                TriggerEventInGuiContext(subscribeToLowLevelServiceFailed);
                return false;
            }
        }

        /// <summary>
        /// Initialise the wcf communication objects
        /// </summary>
        private void StartupCallbackReceiver()
        {
            if (!WcfServiceIsInstalled) return;

            try
            {
                // Built with the GUI context, so the callback notices are expected to be raised on
                // it.
                myWcfCallbacks = new WcfCallbacks(context);
                myLowLevelServiceClient = new LowLevelServiceClient(new InstanceContext(myWcfCallbacks));
            }
            catch (Exception exc)
            {
                Console.WriteLine("EXCEPTION in method StartupCallbackReceiver : {0}", exc.Message);
            }
        }

        /// <summary>
        /// Keep the connection to the wcf-service alive ("I'm alive"/"keep-alive"-events)
        /// </summary>
        private void subscriptionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!WcfServiceIsInstalled) return;

            try
            {
                // Send a ping to the wcf-service
                myLowLevelServiceClient.Common_Ping();
            }
            catch (Exception exc)
            {
                Console.WriteLine("EXCEPTION in method subscriptionTimer_Elapsed : {0}", exc.Message);
            }
        }

        /// <summary>
        /// Send a command to the wcf-service to connect a COMMON reader to the wcf-service
        /// </summary>
        public void AddNetworkDeviceV2(string ip, string rwCom, string trapCom)
        {
            if (!WcfServiceIsInstalled) return;

            // For an SNMPv2-style device the parameters map to the read-write community first,
            // then the trap community. The request is silently dropped when the service is not
            // running.
            string[] communities = new string[2];
            communities[0] = rwCom;
            communities[1] = trapCom;
            try
            {
                // Is the service running ?
                if (MyServiceController.Status == ServiceControllerStatus.Running)
                {
                    myLowLevelServiceClient.Common_Config(ip, "rfid2", communities);
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("EXCEPTION in method AddNetworkDeviceV2 : {0}", exc.Message);
            }
        }

        public void AddNetworkDeviceV3(string ip, string userName, string authentication, string encryption)
        {
            if (!WcfServiceIsInstalled) return;

            // For "rfid3" the array carries user name, authentication and encryption in that
            // order.
            string[] communities = new string[3];
            communities[0] = userName;
            communities[1] = authentication;
            communities[2] = encryption;
            try
            {
                // Is the service running ?
                if (MyServiceController.Status == ServiceControllerStatus.Running)
                {
                    myLowLevelServiceClient.Common_Config(ip, "rfid3", communities);
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("EXCEPTION in method AddNetworkDeviceV3 : {0}", exc.Message);
            }
        }

        public Dictionary<string, RfidNetworkReader> NetworkReader
        {
            // This locks the dictionary object, not networkReaderLock, which AddNetworkReader and
            // GetReader use.
            get { lock (networkReader) { return networkReader; } }
            set { lock (networkReader) { networkReader = value; } }
        }

        public Dictionary<string, Dictionary<string, string>> TagList
        {
            get {lock (tagListLock) { return tagList; }}
            set { lock(tagListLock){ tagList = value;}}
        }

        private void myWcfCallbacks_createNotice(WcfCallbacks.NotificationEventArgs args)
        {
            Console.WriteLine("CREATE : " + args.sControlUnit);

            // Is it a network reader ?
            Regex re = new Regex(@"^RR\d+$");
            Match m = re.Match(args.sControlUnit);
            if (m.Success)
            {
                AddNetworkReader(args);
            }
            // Is it a tag
            re = new Regex(@"^TAG");
            m = re.Match(args.sControlUnit);
            if (m.Success)
            {
                AddRfidTag(args);
            }
        }

        public List<RfidTag> CreateTagList(string ident)
        {
            List<RfidTag> list = new List<RfidTag>();
            lock (tagListLock)
            {
                string rrIdent;
                foreach (KeyValuePair<string, Dictionary<string, string>> pair in TagList)
                {
                    // Only tags of the given reader that have a uid are listed. Duplicates by uid
                    // are skipped, so several TAG entries with the same uid give one RfidTag.
                    if (pair.Value.TryGetValue("rrident", out rrIdent) && pair.Value.ContainsKey("uid") == true && rrIdent == ident)
                    {
                        bool tagAlreadyListed = false;
                        for (int i = 0; i < list.Count; i++)
                        {
                            if (list[i].Uid == pair.Value["uid"])
                            {
                                tagAlreadyListed = true;
                                break;
                            }
                        }
                        if (tagAlreadyListed == false)
                        {
                            RfidTag tag = CreateTag(pair.Value["uid"]);
                            if (tag != null)
                            {
                                list.Add(tag);
                            }
                        }
                    }
                } // foreach
            }//lock
            return list;
        }//CreateTagList

        /// <summary>
        /// Creates an RfidTag object from a RFID tag specific structure of the COMMON component
        /// </summary>
        public RfidTag CreateTag(string uid)
        {
            RfidTag tag = null;
            lock (tagListLock)
            {

            foreach (KeyValuePair<string, Dictionary<string, string>> pair in TagList)
            {
                string uidCheck = "";
                // Every entry with this uid is merged. The first one sets the memory data, and
                // each further one only adds its antenna, so one tag seen by several antennas
                // carries several RfidAntenna entries.
                if (pair.Value.TryGetValue("uid", out uidCheck) && uid == uidCheck)
                {
                    int antenna = 0;
                    short rssi = 0;

                    if (pair.Value.ContainsKey("antenna") == true)
                    {
                        antenna = Convert.ToInt32(pair.Value["antenna"]);
                    }
                    if (pair.Value.ContainsKey("rssi") == true)
                    {
                        // The reported rssi value is lowered by one, e.g. "5" becomes 4.
                        // Non-numeric text throws FormatException to the caller.
                        rssi = (short)(Convert.ToInt32(pair.Value["rssi"]) - 1);
                    }

                    if (tag == null)
                    {
                        // Convert data from tag response blocks
                        string[] hexValues;
                        string usrMemBytes = null;
                        int usrMemBlocksize = 0;
                        string blocksizeStr = "";
                        if (pair.Value.TryGetValue("blocksize", out blocksizeStr) && pair.Value.TryGetValue("dataspace", out usrMemBytes))
                        {
                            // "dataspace" is a space-separated list of hex bytes, e.g. "41 42"
                            // becomes "AB". Empty, "00" and invalid items each become '\0', so the
                            // length stays one char per item.
                            hexValues = usrMemBytes.Split(' ');
                            usrMemBytes = "";
                            for (int i = 0; i < hexValues.Length; i++)
                            {
                                usrMemBytes += ConvertToByte(hexValues[i]);
                            }
                            // Invalid numeric text throws FormatException out of CreateTag.
                            usrMemBlocksize = Convert.ToInt32(blocksizeStr);
                        } // if: Data received from RFID tag
                        tag = new RfidTag(pair.Value["uid"], new RfidAntenna(antenna, rssi, 0), usrMemBytes, usrMemBlocksize);
                    }
                    else
                    {
                        tag.AddAntenna(new RfidAntenna(antenna, rssi, 0));
                     }//if tag == null
                }//if TryGet
            } // for

            }//lock
            return tag;
        }//CreateTag(uid)

        public string ConvertToByte(string HexValue)
        {
            // '\0' is the result for empty, "00" and text that cannot be parsed. Values above
            // 0xFFFF are truncated by the char cast.
            string output = '\0'.ToString(); // cannot be produced by conversion as there is no char with value 0

            if (HexValue != "" && HexValue != "00")
            {
                try
                {
                    // Convert hex value into byte value
                    output = ((char)Convert.ToUInt32(HexValue, 16)).ToString();
                }
                catch (Exception)
                {
                    output = '\0'.ToString(); // cannot be produced by conversion as there is no char with value 0
                }
            }

            return output;
        }

        public RfidNetworkReader GetReader(string rrIdent)
        {
            if (rrIdent == null) return null;
            lock (networkReaderLock)
            {
                RfidNetworkReader reader;
                if (NetworkReader.TryGetValue(rrIdent, out reader)){return reader;}
                else{return null;} // list has no key == input rrIdent
            }
        }

        private void myWcfCallbacks_destroyNotice(WcfCallbacks.NotificationEventArgs args)
        {
            Console.WriteLine("DESTR. : " + args.sControlUnit);

            // Is it a reader ? (readers are added under "RR<n>")
            Regex re = new Regex(@"^RR\d+$");
            Match m = re.Match(args.sControlUnit);
            if (m.Success)
            {
                lock (networkReaderLock)
                {
                    NetworkReader.Remove(m.Value);
                    // Notify subscribers (e.g. GUI/network-reader list)
                    this.OnReaderListChanged(new ReaderListChangedEventArgs(m.Value, ReaderListAction.ReaderRemoved, false));
                }
            }

            // Is it a tag
            re = new Regex(@"^TAG");
            m = re.Match(args.sControlUnit);
            if (m.Success)
            {
            lock (tagListLock)
                {
                    Dictionary<string, string> tagToBeDeleted;
                    string rrIdent;
                    // The TagRemoved event is built before the entry is removed, so CreateTag can
                    // still find the tag data. A tag without an rrident is removed without an
                    // event.
                    if (TagList.TryGetValue(args.sControlUnit, out tagToBeDeleted) && tagToBeDeleted.TryGetValue("rrident", out rrIdent))
                    {
                        OnTagChanged(new NetworkTagChangedEventArgs(TagListAction.TagRemoved, rrIdent, CreateTag(tagToBeDeleted["uid"])));
                    }
                    TagList.Remove(args.sControlUnit);
                }
            }
        }

        private void myWcfCallbacks_changeNotice(WcfCallbacks.NotificationEventArgs args)
        {
            Console.WriteLine("CHANGE : " + args.sControlUnit);

            // FpOpenConnector entry
            if (args.sControlUnit == "M_FPOPENCONNECTOR")
            {
                for (int i = 0; i < args.changes.Length; i++)
                {
                    // Unlike the reply path, this uses the indexer, so new keys are added as well.
                    // The GUI is notified once per changed key.
                    FpOpenConnector[args.changes[i]] = args.newValues[i];
                    // Notify subscribers (e.g. restart-ComboBox)
                    TriggerEventInGuiContext(fpOpenConnectorSpecChanged);
                }
            }
            // NetworkReader entry
            Regex re = new Regex(@"^RR\d+$");
            Match m = re.Match(args.sControlUnit);
            if (m.Success)
            {
                AddNetworkReader(args);
            }
            // RfidTag
            re = new Regex(@"^TAG");
            m = re.Match(args.sControlUnit);
            if (m.Success)
            {
                AddRfidTag(args);
            }
        }
#endregion // NetworkManager methods
    }// class
}// namespace
