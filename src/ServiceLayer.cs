using AzureCatalogSynchLib.APIClients;
using AzureCatalogSynchLib.HelperClasses;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace AzureCatalogSynchLib
{
    /// <summary>
    /// Class for synchronising data from Azure AD to Evrenix
    /// </summary>
    public static class ServiceLayer
    {
        // variables
        private static Thread _tRetriever, _tSender;         // threads
        private static AutoResetEvent _tRetrieverARE;               // used to signal thread
        private static ManualResetEvent _tSenderMRE;
        private static bool _stopRetriever, _stopSender;

        private static Queue _userQueue, _calendarQueue, _deltaEventQueue;  // Queues for storing data
        private static Queue _synchedUserQueue, _synchedCalendarQueue, _synchedDeltaEventQueue;

        private static SettingsHelper.Settings _settings;                   // Settings class from the SettingsHelper classlibrary
        private static SettingsHelper.FilePersistence _filePersistence;     // for updating changed settings

        private static EvrenixClient _evrenixService;                 // Client for the Evrenix contact API
        private static MicrosoftGraphClient _graphService;          // Client for the Graph API

        private static DateTime _nextFullSynch = DateTime.MinValue, _lastFullSynch = DateTime.MinValue;

        private static bool _doFullSynch, _firstSynch;      // For controlling how and when calendar synching takes place
        private static bool _senderActive;

        private static log4net.ILog _log;

        // mapping of the graph event properties
        private static Dictionary<string, int> cf = new Dictionary<string, int>
        {
            { "id", 2 },
            { "subject", 3 },
            { "bodyPreview", 4 },
            { "start", 5 },
            { "end", 6 },
            { "sensitivity", 7 },
            { "showAs", 8 },
            { "importance", 9 },
            { "set_blank", 10 },
            { "set_unspecified", 11 },
            { "location", 12 },
            { "lastModifiedDateTime", 13 },
            { "isCancelled", 14 },
            { "createdDateTime", -1 }
        };

        /// <summary>
        /// Start method for the service
        /// Runs once on Service Start
        /// </summary>
        public static void Start()
        {
            // Configure logging
            log4net.Config.XmlConfigurator.Configure(new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "\\LogConfig.xml"));
            _log = log4net.LogManager.GetLogger(typeof(ServiceLayer));
            var appenders = _log.Logger.Repository.GetAppenders();
            if (appenders != null && appenders.Length > 0)
            {
                _log.Info("Logging configured with the following appenders: ");
                foreach (var appender in appenders)
                {
                    _log.Info("\t" + appender.Name);
                }
            }

            _log.Info("Service starting");
            _log.Info($"Evrenix CS (Azure) {Assembly.GetExecutingAssembly().GetName().Version.ToString(3)}");
            try
            {
                // Initialize variables
                _doFullSynch = true;
                _firstSynch = true;
                _senderActive = false;

                // Load settings, use default settings if settings dont exist
                _settings = SettingsHelper.Settings.Load() ?? SettingsHelper.Settings.Initial;

                // Instantiate clients from settings
                _evrenixService = new EvrenixClient(_settings);
                _graphService = new MicrosoftGraphClient(_settings);

                // Initialize queues
                _userQueue = new Queue();
                _calendarQueue = new Queue();
                _deltaEventQueue = new Queue();

                _synchedUserQueue = Queue.Synchronized(_userQueue);
                _synchedCalendarQueue = Queue.Synchronized(_calendarQueue);
                _synchedDeltaEventQueue = Queue.Synchronized(_deltaEventQueue);

                // Initialize retriver thread
                _tRetriever = new Thread(new ThreadStart(RunRetriever));
                // The event starts signalled, so the first WaitOne in RunRetriever returns at once
                // and the first full synch runs without waiting a whole interval.
                _tRetrieverARE = new AutoResetEvent(true);
                _tRetriever.Start();
                // The stop flag is cleared after Start, so a Stop call that lands in between would
                // be overwritten; keep Stop callers after Start returns.
                _stopRetriever = false;

                // Initialize sender thread
                _tSender = new Thread(new ThreadStart(RunSender));
                _tSenderMRE = new ManualResetEvent(false);
                _tSender.Start();
                _stopSender = false;

                // check for changes to the settings file
                _filePersistence = new SettingsHelper.FilePersistence();
                _filePersistence.FileChanged += (w, e) => { _settings = SettingsHelper.Settings.Load() ?? _settings; };
            }
            catch (Exception e)
            {
                _log.Error("Error on service startup: " + e.ToString());
                Stop();
            }
        }

        public static void Stop()
        {
            _log.Info("Service stopping");
            _stopRetriever = true;      // set stop flag
            _stopSender = true;
            _tRetrieverARE?.Set();       // send signal to retriever
            _tSenderMRE?.Set();
        }

        /// <summary>
        /// Retriever thread.
        /// Continually passes on the request to synch to the user (Microsoft Graph) and calendar (Microsoft Graph) retrivealthreads.
        /// </summary>
        private static void RunRetriever()
        {
            int waitTime = _settings.SynchInterval;     // time to wait until next synch, in milliseconds, can be changed by the settings

            while (!_stopRetriever)
            {
                // Wait until next synch
                _tRetrieverARE.WaitOne(waitTime);
                DateTime curTime = DateTime.Now;

                // Do full synch if specified
                if (!_stopRetriever)
                {
                    if (_doFullSynch)
                    {
                        // The first run always resets calendars, whatever DailyFullSynch says, so
                        // the catalogue starts from a complete copy.
                        if (_firstSynch)
                        {
                            DoFullSynch(true);
                            _firstSynch = false;
                        }
                        else
                        {
                            // Later daily runs only rebuild calendars when DailyFullSynch is set;
                            // otherwise contacts are refreshed and calendars are left to the delta
                            // path.
                            DoFullSynch(_settings.DailyFullSynch);
                        }

                    }
                    else
                    {
                        if (!_settings.SyncContactsOnly)
                        {
                            DoDeltaSynch();
                        }

                    }
                    // Computed after the work, so the wait shrinks by however long the synch took.
                    waitTime = CalculateNextSynch(curTime);
                }

            }

            _tRetriever.Abort();
        }

        /// <summary>
        /// Fetches data from the API using the retriversettings
        /// </summary>
        /// <param name="resetCalendars">Controls whether calendars are re-synched or just has their schedules updated</param>
        private static void DoFullSynch(bool resetCalendars)
        {
            _log.Info("Starting full synch");
            _log.Info("Starting contact synch");
            // retrieve user data
            try
            {
                string filter = Formatter.FormatContactFilter(_settings.ContactFields, _settings.QueryFilter);
                List<string> predefinedFields = Formatter.FormatPredefinedFields(_settings.ContactFields);

                // users are synched in one batch (for now)
                List<object> users = _graphService.GetUsers(predefinedFields, filter, _settings.SyncUsersWithNoMailbox);

                if (users.Count > 0)
                {
                    _log.Info("Preparing to enqueue " + users.Count + " contacts for sending");
                    lock (_synchedUserQueue)
                    {
                        _synchedUserQueue.Enqueue(users);
                    }

                    // The sender is only woken when idle; while it is busy it re-checks the queues
                    // itself after each pass before going back to sleep.
                    if (!_senderActive)
                        _tSenderMRE.Set();
                }

            }
            catch (Exception e)
            {
                _log.Error("Error when retrieving contacts from the graph: " + e.ToString());
            }

            // retrieve calendar data if sync is specified 
            if (!_settings.SyncContactsOnly)
            {

                if (resetCalendars)
                {
                    _log.Info("Starting full calendar synch");
                    _graphService.InitiateFullCalendarSynch();      // start full synch

                    int skipValue = 0;
                    bool synched = false;

                    // get the data in batches
                    while (!synched)
                    {
                        try
                        {
                            // Batches are paged by skip count: with BatchSize 100, the second
                            // request covers 101 - 200.
                            _log.Info($"Retrieving calendars ({skipValue + 1} - {skipValue + _settings.BatchSize})");
                            Tuple<bool, Dictionary<string, List<object>>> calendars = _graphService.GetCalendars(_settings.BatchSize, skipValue);
                            synched = calendars.Item1;
                            Dictionary<string, List<object>> userData = calendars.Item2;

                            if (userData.Count > 0)
                            {
                                lock (_synchedCalendarQueue)
                                {
                                    _synchedCalendarQueue.Enqueue(userData);
                                }

                                if (!_senderActive)
                                    _tSenderMRE.Set();
                            }


                            _log.Info("Received " + userData.Count + " calendars with events");
                        }
                        catch (Exception e)
                        {
                            _log.Error("Error when synching calendars from the graph: " + e.ToString());
                            synched = true;
                        }

                        // An exception ends the loop; users not reached yet have no delta link,
                        // so the next delta synch fetches their calendars in full.
                        if (!synched)
                        {
                            skipValue += _settings.BatchSize;
                        }
                    }
                }
            }
            else
            {
                _log.Info("Calendar sync turned off.");
            }

            // Set even if contact or calendar retrieval failed, because errors are only logged;
            // CalculateNextSynch uses this to decide the next daily run.
            _lastFullSynch = DateTime.Now;
            _doFullSynch = false;
        }


        /// <summary>
        /// Fetches delta event data from the API using the retriversettings
        /// </summary>
        private static void DoDeltaSynch()
        {
            _log.Info("Starting delta calendar synch");
            int skipValue = 0;
            bool synched = false;

            while (!synched)
            {
                try
                {
                    _log.Debug(string.Format("Retrieving delta events ({0} - {1})", skipValue + 1, skipValue + _settings.BatchSize));
                    // Uses the same GetCalendars call as the full synch; after
                    // InitiateFullCalendarSynch has run, the graph client's own state decides what
                    // comes back here.
                    Tuple<bool, Dictionary<string, List<object>>> calendars = _graphService.GetCalendars(_settings.BatchSize, skipValue);
                    synched = calendars.Item1;
                    Dictionary<string, List<object>> calendar = calendars.Item2;

                    if (calendar.Count > 0)
                    {
                        // add data to queue
                        lock (_synchedDeltaEventQueue)
                        {
                            _synchedDeltaEventQueue.Enqueue(calendar);
                        }

                        if (!_senderActive)
                            _tSenderMRE.Set();
                    }

                    _log.Debug(string.Format("Received {0} calendars with delta events", calendar.Count));
                }
                catch (Exception e)
                {
                    _log.Error("Error when getting delta events from the graph: " + e.ToString());
                    synched = true;     // the users not reached are fetched at the next synch
                }

                if (!synched)
                {
                    skipValue += _settings.BatchSize;
                }
            }
        }

        /// <summary>
        /// Calculates time to wait from sync started at syncStart until next sync
        /// </summary>
        /// <param name="syncStart"></param>
        /// <returns></returns>
        private static int CalculateNextSynch(DateTime syncStart)
        {
            int waitTime;
            // Example: interval 60000 ms and a synch taking 15000 ms gives a wait of 45000 ms; a
            // synch over 60000 ms gives 0.
            double timeDiff = (DateTime.Now - syncStart).TotalMilliseconds;

            if (timeDiff > _settings.SynchInterval)
            {
                waitTime = 0;       // retriever takes too long to complete
            }
            else
            {
                waitTime = _settings.SynchInterval - (int)timeDiff;
            }

            // For full synch once per day
            double timeToFullSynch = (_settings.UserSynchTime.TimeOfDay - DateTime.Now.TimeOfDay).TotalMilliseconds;

            // if user time is already passed, increase time with 24 hours
            if (timeToFullSynch < 0)
            {
                // Passed today and already run today means the next one is tomorrow: 23:00 now
                // with UserSynchTime 02:00 is -75600000 ms, plus 86400000 gives 10800000 ms (3 h).
                if (_lastFullSynch.Date == DateTime.Now.Date)
                {
                    timeToFullSynch += 24 * 60 * 60 * 1000;       // add hours
                }
                else
                {
                    // last full synch was not today, run now
                    timeToFullSynch = 1;
                }

            }

            // Flagged when the daily time falls within the next interval, so the next wake-up runs
            // the full synch.
            if (timeToFullSynch < _settings.SynchInterval)
            {
                _doFullSynch = true;
            }

            if (timeToFullSynch < waitTime)
            {
                waitTime = (int)timeToFullSynch;
            }

            // force full synch if the last one was more than 24 hours ago
            if ((DateTime.Now - _lastFullSynch).TotalHours > 24)
            {
                _doFullSynch = true;
            }

            _log.Info(string.Format("Next synch in {0} ms", waitTime));

            return waitTime;
        }

        /// <summary>
        /// Sender thread method
        /// Sends data to the correct API methods for user and calendar payloads
        /// </summary>
        private static void RunSender()
        {
            while (!_stopSender)
            {
                // Wait until there is data to send
                _tSenderMRE.WaitOne();

                // Send data if specified
                if (!_stopSender)
                {
                    _senderActive = true;

                    // Send users and calendars in one thread, separation into several possible
                    SendUsers();
                    SendCalendars();
                    SendDeltaEvents();

                    // Reset for next batch if there are no more events
                    if (_synchedUserQueue.Count > 0 | _synchedCalendarQueue.Count > 0 | _synchedDeltaEventQueue.Count > 0)
                    {
                        _log.Info("RunSender.Set");
                        _tSenderMRE.Set();
                    }
                    else
                    {
                        _senderActive = false;
                        // Manual reset event: without Reset the sender would spin continuously.
                        _tSenderMRE.Reset();        // wait for new data if none is present
                        // data enqueued while the sender still looked active would wait otherwise
                        if (_synchedUserQueue.Count > 0 | _synchedCalendarQueue.Count > 0 | _synchedDeltaEventQueue.Count > 0)
                            _tSenderMRE.Set();
                    }
                }
            }

            _tSender.Abort();
        }

        /// <summary>
        /// Formats and sends users using the Evrenix client
        /// </summary>
        private static void SendUsers()
        {
            try
            {
                List<object> users = new List<object>();    // Empty list to return empty object if queue is empty
                // Count is read outside the lock; this is safe here only because the sender is the
                // sole consumer of each queue.
                while (_synchedUserQueue.Count > 0)
                {
                    lock (_synchedUserQueue)
                    {
                        // Each queue item is a whole batch (one list of users), not a single user.
                        users = (List<object>)_synchedUserQueue.Dequeue();
                    }

                    if (users.Count > 0)
                    {
                        string formattedUsers = Formatter.FormatUsersAsCSV(users, _settings.ContactFields, ";", "\"");

                        string result = _evrenixService.SendContacts(formattedUsers, true);      // do add

                        _log.Info(result + " batch of " + users.Count + " contacts sent");
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Error when sending contacts to Evrenix: " + e.ToString());
            }
        }

        /// <summary>
        /// Formats and sends calendars with events using the Evrenix client
        /// </summary>
        private static void SendCalendars()
        {
            try
            {
                Dictionary<string, List<object>> calendar = new Dictionary<string, List<object>>();    // Empty list to return empty object if queue is empty
                while (_synchedCalendarQueue.Count > 0)
                {
                    lock (_synchedCalendarQueue)
                    {
                        // Each item maps a key to that calendar's event list, as enqueued by
                        // DoFullSynch.
                        calendar = (Dictionary<string, List<object>>)_synchedCalendarQueue.Dequeue();
                    }

                    if (calendar.Count > 0)
                    {
                        // cf maps graph event property names to column positions in the sent
                        // format; -1 marks a property that has no column.
                        var formattedCalendars = Formatter.FormatCalendars(calendar, cf, _settings.GetReplacementFields(), ";", "\"", _settings.SynchPrivate, _settings.SynchTentative);
                        string result = _evrenixService.SendCalendars(formattedCalendars, true);      // do add

                        _log.Info(result + " batch of " + calendar.Count + " calendars (full synch) sent");
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Error when sending calendars to Evrenix: " + e.ToString());
            }
        }

        /// <summary>
        /// Formats and sends calendars with delta events using the Evrenix client
        /// </summary>
        private static void SendDeltaEvents()
        {
            try
            {
                Dictionary<string, List<object>> calendar = new Dictionary<string, List<object>>();    // Empty list to return empty object if queue is empty
                while (_synchedDeltaEventQueue.Count > 0)
                {
                    lock (_synchedDeltaEventQueue)
                    {
                        calendar = (Dictionary<string, List<object>>)_synchedDeltaEventQueue.Dequeue();
                    }

                    if (calendar.Keys.Count > 0)
                    {
                        var formattedDeltaEvents = Formatter.FormatCalendarsAsDictionary(calendar, cf, _settings.GetReplacementFields(), "\"", _settings.SynchPrivate, _settings.SynchTentative);

                        // Add, Update and Delete are sent in that order, each only when non-empty.
                        if (formattedDeltaEvents[CDState.Add].Count > 0)
                        {
                            _evrenixService.AddAppointments(formattedDeltaEvents[CDState.Add].ToArray());
                        }

                        if (formattedDeltaEvents[CDState.Update].Count > 0)
                        {
                            _evrenixService.UpdateAppointments(formattedDeltaEvents[CDState.Update].ToArray());
                        }

                        if (formattedDeltaEvents[CDState.Delete].Count > 0)
                        {
                            _evrenixService.DeleteAppointments(formattedDeltaEvents[CDState.Delete].ToArray());
                        }

                        _log.Info("Batch of " + formattedDeltaEvents[CDState.Add].Count + " new items, " + formattedDeltaEvents[CDState.Update].Count + " updated items and " + formattedDeltaEvents[CDState.Delete].Count + " deleted items sent (delta synch)");
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Error when sending delta events to Evrenix: " + e.ToString());
            }
        }
    }
}
