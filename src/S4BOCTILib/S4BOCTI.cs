/*
 * Connects a client to a CTI web service and keeps it in step with a conversation manager by
 * polling on a timer. The constructor picks the service URL and user, either from its arguments or
 * from the lazily built S4BBaseService, and may replace the URL with one from the switch service
 * after checking it with a version call. It then starts a one-shot 500 ms timer. Each tick of
 * PollTimerCallback reads settings if none are loaded, connects or polls conversations, fetches
 * server commands, and uploads the shared static OpenCTIObject when something changed. The static
 * lookup helpers search OpenCTIObject.Actions.
 */
using System;
using System.Net;
using System.Threading;
using System.Reflection;
using System.Diagnostics;

using log4net;
using OpenCTILibrary.Domain.Entities;
using OpenCTILibrary.Domain.Aggregates;
using CDCOCTILib.Domain.Aggregates;
using S4BOCTILib.Domain.Aggregates;

using SWBase.NET.LogHelper;
using S4BOCTILib.Domain.Services;
using System.Globalization;

namespace S4BOCTILib
{
    public class S4BOCTI
    {
        private const int TIME_INTERVAL_IN_MILLISECONDS = 500;
        private const int TIMER_COUNTER_TO_LOG = 60;
        /// <summary>
        /// Applies to reading commands and uploading status; settings, switch and version calls
        /// pass 10000 ms instead.
        /// </summary>
        private const int DEFAULT_TIMEOUT_IN_MS = 6000; // used if no other timeout available

        #region Private Variables
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static System.Threading.Timer _polltimer = null;

        /// <summary>
        /// These three collections are static and are handed to S4BBaseService on its creation, so
        /// the service and this class work on the same instances.
        /// </summary>
        private static EndedCalls endedCalls = new EndedCalls();
        private static DialedNumbers dialedNumbers = new DialedNumbers();
        private static SwitchedCallIds switchedCallIds = new SwitchedCallIds();

        public static OpenCTIObject OpenCTIObject = new OpenCTIObject();
        public static OpenCTISettings Settings = null;
        public static OpenCTICommands Commands = new OpenCTICommands();
        /// <summary>
        /// Local clock minus server clock, set by doReadSettings from "servertimestamp" and used to
        /// judge commands obsolete; it stays zero until a timestamp parses.
        /// </summary>
        public static TimeSpan ServerDelta = new TimeSpan(0);

        private static DateTime LastCheckForDALRIVIK = DateTime.Now;

        public static string WebServiceURL = "";
        public static string WebServiceUser = "";
        public static string WebServicePassword = "";
        public static string SwitchWSURL = "";
        public static string OCTIVersion = "";
        public static string OCTIWSVersion = "";

        private S4BBaseService _s4bBaseService = null;
        /// <summary>
        /// Built on first access with whatever OCTIWSVersion holds at that moment. The constructor
        /// sets OCTIWSVersion before its first use of this property, so that line must stay ahead
        /// of the fallback lookups.
        /// </summary>
        public S4BBaseService s4bBaseService
        {
            get
            {
                if (_s4bBaseService == null)
                {
                    _s4bBaseService = new S4BBaseService(OCTIWSVersion, endedCalls, dialedNumbers, switchedCallIds);
                }
                return _s4bBaseService;
            }
        }

        #endregion

        public S4BOCTI(string switchurl, string url, string user, string password, string fullversion, string shortversion, string proxy_url, string proxy_user, string proxy_pw, string addAdditionalParametersIncoming)
        {
            log.Info(Assembly.GetExecutingAssembly().GetName() + " " + Assembly.GetExecutingAssembly().GetName().Version.ToString() + " is started...");
            log.Debug($"Provided version {shortversion}({fullversion}) URL { url } for user { user }");

            // ServicePointManager is process-wide, so this TLS 1.2 setting also covers every other
            // HTTP call in the process. It and the proxy are set before the first web call below.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; // use Tls1.2

            CDCOCTILib.Impl.WSCom.setProxy(proxy_url, proxy_user, proxy_pw);

            OCTIVersion = fullversion;
            OCTIWSVersion = shortversion;
            // For the switch URL, service URL and user, an empty or null argument falls back to
            // the value the base service supplies; the password has no fallback.
            if (String.IsNullOrEmpty(switchurl))
            {
                SwitchWSURL = s4bBaseService.SwitchURL;
            }
            else
            {
                SwitchWSURL = switchurl;
            }
            if (String.IsNullOrEmpty(url))
            {
                WebServiceURL = s4bBaseService.OCTIURL;
            }
            else
            {
                WebServiceURL = url;
            }
            if (String.IsNullOrEmpty(user))
            {
                WebServiceUser = s4bBaseService.OCTIUser;
            }
            else
            {
                WebServiceUser = user;
            }
            WebServicePassword = password;

            log.Debug($"S4BOCTI uses { WebServiceUser } for { WebServiceURL}({((s4bBaseService.allowedToUseMirageCloud) ? "1" : "0")}) ...");

            // Asks the switch service which URL this user should use, with a 10 s timeout. A
            // different URL is adopted and saved to the registry only if a version call against it
            // returns a non-empty result; otherwise the current URL stays.
            string switchdelivered = CDCOCTILib.Impl.WSCom.getWSURL(SwitchWSURL, WebServiceUser, 10000, OCTIWSVersion);
            if (!String.IsNullOrEmpty(switchdelivered))
            {
                if (switchdelivered != WebServiceURL)
                {
                    string versionDelivered = CDCOCTILib.Impl.WSCom.version(switchdelivered, 10000, OCTIWSVersion);
                    if (!String.IsNullOrEmpty(versionDelivered))
                    {
                        WebServiceURL = switchdelivered;
                        s4bBaseService.SaveURLInDALRIVIKRegistry(switchdelivered);
                        log.Info($"Mirage Switch delivered the URL {switchdelivered} which is successfully checked and will now be used.");
                    }
                    else
                    {
                        log.Warn($"Mirage Switch delivered URL {switchdelivered} can not be checked successfully and is ignored");
                    }
                }
            }
            else
            {
                log.Debug($"Mirage Switch does not deliver a URL for { WebServiceUser }. Using the existing...");
            }

            // Runs after the switch step, so a cloud URL coming from either the arguments or the
            // switch is caught. The match ignores case because of ToLower, and a rejected URL
            // becomes "".
            if (WebServiceURL.ToLower().Contains("miragecloud") && !s4bBaseService.allowedToUseMirageCloud)
            {
                log.Error($"S4BOCTI is not allowed to use the Mirage Cloud!");
                WebServiceURL = "";
            }
            S4BBaseService.addAdditionalParametersIncoming = addAdditionalParametersIncoming;

            // The timer is static and is created only when null, so only the first instance starts
            // it and its callback runs on that instance. Due time 500 ms with an infinite period
            // makes it fire once. It is created last, so every field is set before the first tick.
            if (_polltimer == null) _polltimer = new Timer(new TimerCallback(PollTimerCallback), null, TIME_INTERVAL_IN_MILLISECONDS, Timeout.Infinite);
        }


        #region public methods
        /// <summary>
        /// Returns the call of the first action whose CallId matches, or null when none does.
        /// </summary>
        public static OpenCTIObject_Call getCallByID(string callID)
        {
            foreach (OpenCTIObject_Action a in OpenCTIObject.Actions)
            {
                if (a.Call.CallId == callID) return a.Call;
            }
            return null;
        }

        public static OpenCTIObject_Action getActionByCallID(string callID)
        {
            return getActionByCallID(OpenCTIObject.Actions, callID);
        }
        /// <summary>
        /// The overload takes any action collection, and the parameterless form passes the shared
        /// OpenCTIObject.Actions.
        /// </summary>
        public static OpenCTIObject_Action getActionByCallID(OpenCTIObject_Actions actions, string callID)
        {
            foreach (OpenCTIObject_Action a in actions)
            {
                if (a.Call.CallId == callID) return a;
            }
            return null;
        }

        public static OpenCTIObject_Action getActionByNumber(string number)
        {
            foreach (OpenCTIObject_Action a in OpenCTIObject.Actions)
            {
                if (a.Call.CallerNumber.Number == number) return a;
            }
            return null;
        }

        /// <summary>
        /// Removes only the first matching action and reports whether one was found. Historicised
        /// is set before removal, so any other holder of that call object sees it as historic.
        /// </summary>
        public static bool removeCall(string callID)
        {
            bool removed = false;
            for (int i = 0; i < OpenCTIObject.Actions.Count; i++)
            {
                OpenCTIObject_Action action = OpenCTIObject.Actions[i];
                if (action.Call.CallId == callID)
                {
                    action.Call.Historicised = true;
                    OpenCTIObject.Actions.RemoveAt(i);
                    removed = true;
                    break;
                }
            }
            return removed;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Counts ticks since the last upload or status log. At 60 ticks of at least 500 ms each,
        /// an idle client logs its status about every 30 s or more.
        /// </summary>
        public int timerCount = 0;
        public bool doStopMe = false;
        /// <summary>
        /// Absolute time in milliseconds (DateTime ticks / 10000) at which the server is next asked
        /// for commands.
        /// </summary>
        public static long nextPoll = 0L;

        private void PollTimerCallback(object state)
        {
            try
            {
                timerCount++;
                if (Settings == null)
                {
                    // Retried on every tick until the service returns settings, and nothing is
                    // polled while Settings is null.
                    doReadSettings();
                }

                bool refresh = false;
                // A tick that finds no connection only tries to connect. Polling starts on the
                // next tick after a connection succeeds.
                if (!s4bBaseService.S4BConvManager.IsConnected)
                {
                    if (s4bBaseService.S4BConvManager.ConnectToS4B())
                    {
                        log.Debug("Successfully connected to S4B.");
                    }
                    else
                    {
                        log.Warn("Can not connect to S4B.");
                    }
                }
                else
                {
                    if (Settings != null)
                    {
                        refresh = s4bBaseService.PollS4BConversations();
                        // Timed-out ended calls are cleaned up on every tick, also when the client
                        // reports no conversation; a removed call is a change to upload.
                        if (endedCalls.removeOuttimed())
                        {
                            refresh = true;
                        }
                        long curMilliseconds = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

                        // The server is polled once the interval has passed (with 10 ms slack) or
                        // at once when something changed locally. The non-short-circuit |
                        // evaluates both sides, which here only compare values.
                        if (nextPoll <= curMilliseconds - 10 | refresh)
                        {
                            // Example: with a poll interval of 5000 and a current time of
                            // 1,000,000 ms, nextPoll becomes 1,005,000. Later ticks skip the
                            // server until the current time reaches 1,005,010, unless refresh is
                            // true.
                            nextPoll = curMilliseconds + s4bBaseService.OCTIWSPollInterval;

                            OpenCTICommands serverCommands = CDCOCTILib.Impl.WSCom.readCommands(WebServiceURL, WebServiceUser, WebServicePassword, DEFAULT_TIMEOUT_IN_MS);
                            if (serverCommands != null)
                            {
                                if (serverCommands.Count > 0)
                                {
                                    log.Info("Read " + serverCommands.Count + " commands from server");
                                    foreach (OpenCTICommand cmd in serverCommands)
                                    {
                                        string reason = "";
                                        // Obsolescence is judged with ServerDelta, so it depends
                                        // on the last server timestamp read.
                                        if (!cmd.isObsolete(ServerDelta, out reason))
                                        {
                                            // Commands already in the static Commands list are
                                            // skipped by CommandId. The ID is recorded before
                                            // processCommand runs, so a command whose processing
                                            // throws is not run again from this list.
                                            if (!Commands.ExistsByCommandId(cmd.CommandId))
                                            {
                                                refresh = true;
                                                Commands.AddToList(cmd);
                                                s4bBaseService.processCommand(cmd);
                                                if (cmd.Perform == OpenCTICommand.CMD_REFRESH_SETTINGS)
                                                {
                                                    log.Debug("Got command to refresh settings...");
                                                    // Re-reads settings inside the loop, so commands
                                                    // later in the same batch see the new ServerDelta
                                                    // and country code.
                                                    doReadSettings();
                                                }
                                            }
                                            else
                                            {
                                                log.Info($"Ignoring already managed command { cmd.CommandId } for call { cmd.CallId }");
                                            }
                                        }
                                        else
                                        {
                                            log.Debug($"Ignoring obsolete command { cmd.CommandId } for call { cmd.CallId }({reason})");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                log.Error($"Can not read commands from { WebServiceURL } for { WebServiceUser }");
                            }
                        }
                        if (refresh)
                        {
                            // An upload also restarts the idle status-log count.
                            timerCount = 0;
                            OpenCTIObject.logMe("Client-Status before updating...");
                            string value = String.Empty;
                            // The version is added to the head settings only once. It comes from
                            // the entry assembly, not from the fullversion argument.
                            if (!OpenCTIObject.Head.OCTISettings.TryGetValue("OCTIVersion", out value))
                            {
                                log.Debug("Add octi version to OCTISettings");
                                OpenCTIObject.Head.OCTISettings.Add("OCTIVersion", Assembly.GetEntryAssembly().GetName().Version.ToString());
                            }
                            CDCOCTILib.Impl.WSCom.updateStatus(OpenCTIObject, WebServiceURL, WebServiceUser, DEFAULT_TIMEOUT_IN_MS);
                        }
                        else if (timerCount >= TIMER_COUNTER_TO_LOG)
                        {
                            timerCount = 0;
                            OpenCTIObject.logMe("regular Client-Status...");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in poll timer tick", ex);
            }
            // Re-arming happens only here, after any exception of the tick is logged, so polling
            // goes on.
            _polltimer.Change(TIME_INTERVAL_IN_MILLISECONDS, Timeout.Infinite);
        }
        /// <summary>
        /// Loads settings with a 10 s timeout and applies them in a fixed order: registry sync,
        /// local country code, then clock difference. A failed sync is logged but does not stop the
        /// rest.
        /// </summary>
        private void doReadSettings()
        {
            Settings = CDCOCTILib.Impl.WSCom.readSettings(WebServiceURL, WebServiceUser, WebServicePassword, 10000, OCTIWSVersion);

            if (Settings != null)
            {
                Settings.logMe("read settings are:");
                if (!s4bBaseService.syncSettingsWithS4BRegistry(Settings))
                {
                    log.Error("Read settings could not be synced with DALRIVIK Registry");
                }

                // set local country code
                OpenCTISetting setting = Settings["/reqDialingOptions/reqCountryCode"];
                if (setting != null)
                {
                    if (!String.IsNullOrEmpty(setting.Value))
                    {
                        log.Info($"Using CountryCode {setting.Value} set in SF");
                        Domain.Entities.S4BPhoneNumber.setLocalData(setting.Value);
                    }
                    else
                    {
                        string cc = s4bBaseService.GetLocalCountryCodeFromRegistry();
                        log.Info($"CountryCode in SF is empty, using local CountryCode {cc} instead");
                        Domain.Entities.S4BPhoneNumber.setLocalData(cc);
                    }
                }
                else
                {
                    string cc = s4bBaseService.GetLocalCountryCodeFromRegistry();
                    log.Info($"No CountryCode Setting in SF found, using local CountryCode {cc} instead");
                    Domain.Entities.S4BPhoneNumber.setLocalData(cc);
                }

                // check for time difference
                setting = Settings["servertimestamp"];
                if (setting != null)
                {
                    try
                    {
                        // The "s" format expects a sortable timestamp such as yyyy-MM-ddTHH:mm:ss.
                        // If parsing fails, the error is logged and ServerDelta keeps its previous
                        // value. Example: a local clock 90 s ahead of the server gives 00:01:30.
                        DateTime serverdt = DateTime.ParseExact(setting.Value, "s", CultureInfo.CurrentCulture);
                        ServerDelta = DateTime.Now.Subtract(serverdt);
                        log.Debug($"Time difference between server and local is {ServerDelta.ToString(@"hh\:mm\:ss")}");
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error calculating time difference between server and local.", ex);
                    }
                }
            }
        }
        #endregion
    }
}
