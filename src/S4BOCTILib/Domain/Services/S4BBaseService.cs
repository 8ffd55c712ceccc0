/*
 * Bridges OpenCTI web-service commands to the local conversation manager and keeps the
 * registry-backed settings that both sides depend on. processCommand is the entry point. It
 * dispatches each command's Perform code to Dial, Answer, Hangup, Terminate, Hold, the transfer
 * methods or SetPresenceState, and those methods drive the conversation manager while creating or
 * updating the matching action in S4BOCTI.OpenCTIObject.Actions. Settings are loaded lazily from
 * the registry on first property access. syncSettingsWithS4BRegistry writes settings received from
 * the service back into the registry and flags a restart when any stored value changed. The
 * country-rule cache, base registry path, key map and inbound prefix fields are static, so every
 * instance shares them.
 */
using CDCOCTILib.Domain.Entities;
using OpenCTILibrary.Domain.Aggregates;
using OpenCTILibrary.Domain.Entities;
using OpenCTILibrary.Domain.Services;
using SWBase.NET;
using System;
using System.Reflection;

namespace S4BOCTILib.Domain.Services
{
    /// <summary>
    /// Instance state holds the settings read from the registry and the call-helper aggregates
    /// passed to the constructor. Static state (the rule caches, the base path, the key map and the
    /// inbound prefix fields) is shared by all instances for the lifetime of the process.
    /// </summary>
    public class S4BBaseService
    {
        /// <summary>
        /// Logger named after the declaring type, used by both static and instance members.
        /// </summary>
        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // Telephony related objects that serve as caches
        private static CDCOCTILib.Domain.Aggregates.TelephonyCountryRules _telCountryRules = null;
        /// <summary>
        /// One-entry cache written by both GetTelephonyCountryRule and IsCountryCodeValid. A lookup
        /// of a different code replaces it, so alternating between two codes always goes back to
        /// telCountryRules.
        /// </summary>
        private static string cachedCountryCode = "";
        private static CDCOCTILib.Domain.Entities.TelephonyCountryRule cachedCountryRule = null;

        /// <summary>
        /// Built once, on the first access of mapDALRIVIKRegistry.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> _mapDALRIVIKRegistry = null;
        /// <summary>
        /// Kept only once a non-empty path has been read, so an absent profile value is looked up
        /// again on every access of dalrivikRegistryBasePath.
        /// </summary>
        private static string _dalrivikRegistryBasePath = "";

        /// <summary>
        /// Filled by readS4BSettingsFromRegistry. Each getter below treats an empty string or zero
        /// as "not read yet" and triggers a read.
        /// </summary>
        private string sS4BProductname = "";
        private string sOCTIURL = "";
        private string sOCTIUser = "";
        /// <summary>
        /// Starts true, so the cloud service counts as allowed until a read finds an OCTIC value.
        /// </summary>
        private bool bAllowedToUseMirageCloud = true;
        private string sSwitchURL = "";
        private int iOCTIWSPollInterval = 0;
        /// <summary>
        /// 0 means not loaded; loaded values are always 1000 or 2000.
        /// </summary>
        private int iLanguage = 0;
        
        // Globale Variablen, die in den einzelnen Methoden gebraucht werden, jedes Mal neu abzufragen, wird zu aufwändig
        public static string cutAtInbound = "";
        /// <summary>
        /// Written only by syncIncOutRemAddInS4BRegistry, together with cutAtInbound. Every branch
        /// there clears at least one of the two, so at most one of them is non-empty after a sync.
        /// </summary>
        public static string addPrefixInbound = "";

        /// <summary>
        /// Set by readS4BSettingsFromRegistry from the CallerIDOwnerTel value. Because the field is
        /// static, the last instance that read settings decides it for all instances.
        /// </summary>
        public static bool useCallerID = false;

        /// <summary>
        /// Created with the instance and exposed read-only through S4BConvManager. AnswerCall,
        /// DropCall, HoldCall and SetAvailability count as successful only when they return 0;
        /// MakeCall instead returns the new call's ID.
        /// </summary>
        private OpenCTIS4BLibrary.ConvManager _S4BConvManager = new OpenCTIS4BLibrary.ConvManager();
        /// <summary>
        /// Supplied by the constructor. endedCalls and switchedCallIds are handed to the poll
        /// service, and switchedCallIds is also used to translate incoming call IDs into the
        /// conversation manager's IDs.
        /// </summary>
        private S4BOCTILib.Domain.Aggregates.EndedCalls endedCalls;
        /// <summary>
        /// Supplied by the constructor and may be null; processCommand then skips the repeated-dial
        /// check.
        /// </summary>
        private CDCOCTILib.Domain.Aggregates.DialedNumbers dialedNumbers;

        private S4BOCTILib.Domain.Aggregates.SwitchedCallIds switchedCallIds;

        public static string addAdditionalParametersIncoming = "";

        /// <summary>
        /// Replaced by the constructor with a versioned path. readS4BSettingsFromRegistry falls
        /// back to it when no OCTIURL value is stored.
        /// </summary>
        public static string defaultWSURL = "https://cti-service.example/OpenCTIWebService/OpenCTI.asmx/";
        /// <summary>
        /// Poll-interval limits in milliseconds. Read or assigned values are clamped into
        /// 100..10000, and a missing or non-positive stored value yields 1500.
        /// </summary>
        public static int OCTIWSPOLLINTERVALDEFAULT = 1500;
        public static int OCTIWSPOLLINTERVALMIN = 100;
        public static int OCTIWSPOLLINTERVALMAX = 10000;

        /// <summary>
        /// Overwrites the static defaultWSURL, so the version passed to the most recently
        /// constructed instance applies everywhere. For example, a version of " 3 " is trimmed and
        /// yields the path segment OpenCTIWebService3. No registry access happens here; settings
        /// load on first property access.
        /// </summary>
        public S4BBaseService(string octiwsversion, S4BOCTILib.Domain.Aggregates.EndedCalls ecs, CDCOCTILib.Domain.Aggregates.DialedNumbers dns, S4BOCTILib.Domain.Aggregates.SwitchedCallIds swcids)
        {
            defaultWSURL = "https://cti-service.example/OpenCTIWebService" + octiwsversion.Trim() + "/OpenCTI.asmx/";

            // initialize EndedCalls
            endedCalls = ecs;

            // initialize methods' helper aggregates
            dialedNumbers = dns;
            switchedCallIds = swcids;
        }

        /// <summary>
        /// Read-only, so all callers share the one manager created with the instance.
        /// </summary>
        public OpenCTIS4BLibrary.ConvManager S4BConvManager { get { return _S4BConvManager; } }

        // helper functions to retain the settings read from registry only once

        /// <summary>
        /// S4BProductname provides the DALRIVIK which is used for switch and OCTI communication
        /// </summary>
        public string S4BProductname
        {
            get
            {
                // readS4BSettingsFromRegistry assigns this field before anything else. After one
                // read it therefore stays non-empty even if later steps throw, and this getter
                // triggers no further reads.
                if (String.IsNullOrEmpty(sS4BProductname)) readS4BSettingsFromRegistry();
                return sS4BProductname;
            }
        }
        /// <summary>
        /// OCTIURL provides the path to the MirageOCTI WebService
        /// </summary>
        public string OCTIURL
        {
            get
            {
                // Tests the S4BProductname property, which itself loads the settings when needed.
                // URL, user, licence state and switch URL are all filled by that same single read.
                if (String.IsNullOrEmpty(S4BProductname)) readS4BSettingsFromRegistry();
                return sOCTIURL;
            }
        }
        /// <summary>
        /// OCTIUser provides the username assigned by the vendor to access the cloud service
        /// </summary>
        public string OCTIUser
        {
            get
            {
                if (String.IsNullOrEmpty(S4BProductname)) readS4BSettingsFromRegistry();
                return sOCTIUser;
            }
            set
            {
                // Changes only the in-memory value. SaveUsernameInS4BRegistry calls this setter
                // and also persists the name.
                sOCTIUser = value;
            }
        }
        /// <summary>
        /// OCTIC gets the license state for the cloud service
        /// </summary>
        public bool allowedToUseMirageCloud
        {
            get
            {
                // True when no OCTIC value exists; otherwise decided by the remainder test in
                // readS4BSettingsFromRegistry.
                if (String.IsNullOrEmpty(S4BProductname)) readS4BSettingsFromRegistry();
                return bAllowedToUseMirageCloud;
            }
        }
        /// <summary>
        /// SwitchURL provides the path to the MirageSwitch Service
        /// </summary>
        public string SwitchURL
        {
            get
            {
                if (String.IsNullOrEmpty(S4BProductname)) readS4BSettingsFromRegistry();
                return sSwitchURL;
            }
        }
        /// <summary>
        /// OCTIWSPollInterval provides the intervall between calls to OCTI Webservice to receive commands, in milliseconds
        /// </summary>
        public int OCTIWSPollInterval
        {
            get
            {
                // A completed read always leaves the interval inside the clamp range, so 0 can
                // only mean the settings have not been loaded.
                if (iOCTIWSPollInterval == 0) readS4BSettingsFromRegistry();
                return iOCTIWSPollInterval;
            }
            set
            {
                // Nur wenn der Wert sich ändert
                if (iOCTIWSPollInterval != value)
                {
                    // Wert bestimmen und ggf. korrigieren
                    if (value < OCTIWSPOLLINTERVALMIN)
                    {
                        // Clamp examples: assigning 50 stores 100, assigning 20000 stores 10000,
                        // and assigning 2500 stores 2500.
                        iOCTIWSPollInterval = OCTIWSPOLLINTERVALMIN;
                    }
                    else
                    {
                        if (value > OCTIWSPOLLINTERVALMAX)
                        {
                            iOCTIWSPollInterval = OCTIWSPOLLINTERVALMAX;
                        }
                        else
                        {
                            iOCTIWSPollInterval = value;
                        }
                    }

                    // Wert auch in der Registry speichern
                    try
                    {
                        log.Debug("Storing OCTIWSPollInterval " + iOCTIWSPollInterval.ToString() + " in Registry...");
                        // The clamped value is written as a string under the HKCU base key, which
                        // is where readS4BSettingsFromRegistry reads it back. A failed write is
                        // only logged, and the new value stays in memory.
                        string keypath = dalrivikRegistryBasePath;

                        Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\" + keypath, "OCTIWSPollInterval", iOCTIWSPollInterval.ToString());
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error storing OCTIWSPollInterval in registry", ex);
                    }
                }
            }
        }
        /// <summary>
        /// Language provides the language to be used for WaitUntilReadyForSoftPhone ("Visual Wait (Red, Blue)")
        /// </summary>
        public int Language
        {
            get
            {
                // Same lazy-load rule as the poll interval: 0 triggers a registry read.
                if (iLanguage == 0) readS4BSettingsFromRegistry();
                
                // Korrekturen für den Fall anderer Werte als 1000 (Deutsch) oder 2000 (Englisch)
                if (iLanguage != 1000 && iLanguage != 2000) iLanguage = 2000;

                // Only 1000 and 2000 are accepted. Any other value, for example 3000, is replaced
                // by 2000 in memory only, without a registry write.
                return iLanguage;
            }
            set
            {
                // Wenn der Wert sich geändert hat, diesen auch in der Registry speichern
                if (iLanguage != value)
                {
                    // An out-of-range value becomes 2000 but is not persisted, so the registry
                    // keeps the last valid language.
                    bool writeToRegistry = true;

                    // Wert setzen
                    if (value == 1000 || value == 2000)
                    {
                        iLanguage = value;
                    }
                    else
                    {
                        iLanguage = 2000;
                        writeToRegistry = false;
                    }

                    // Wert ggf. in die Registry schreiben
                    if (writeToRegistry)
                    {
                        try
                        {
                            log.Debug("Storing Language " + iLanguage.ToString() + " in Registry...");
                            string keypath = dalrivikRegistryBasePath;

                            // Stored as a string under the HKCU base key, where
                            // readS4BSettingsFromRegistry parses it back with SWUtil.strToIntDef.
                            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\" + keypath, "Language", iLanguage.ToString());
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error storing Language in registry", ex);
                        }
                    }
                }
            }
        }

        private S4BOCTILib.Domain.Services.S4BPollService _s4bPollService;
        public S4BOCTILib.Domain.Services.S4BPollService s4bPollService
        {
            get
            {
                // Created on first access and reused for the lifetime of the instance, so
                // PollS4BConversations always works with the same poll service.
                if (_s4bPollService == null)
                {
                    _s4bPollService = new S4BPollService();
                }
                return _s4bPollService;
            }
        }

        private S4BOCTILib.Domain.Services.DALRIVIKSwitchedCallIdService _dalrivikSwitchedCallIdService;
        public S4BOCTILib.Domain.Services.DALRIVIKSwitchedCallIdService dalrivikSwitchedCallIdService
        {
            get
            {
                if (_dalrivikSwitchedCallIdService == null)
                {
                    // Created on first access and reused. Answer, Hangup and Hold use it to
                    // translate call IDs through switchedCallIds before calling the conversation
                    // manager.
                    _dalrivikSwitchedCallIdService = new DALRIVIKSwitchedCallIdService();
                }
                return _dalrivikSwitchedCallIdService;
            }
        }

        /// <summary>
        /// telCountryRules provides the local mapping- and settings-object for telephony country rules
        /// </summary>
        public static CDCOCTILib.Domain.Aggregates.TelephonyCountryRules telCountryRules
        {
            get
            {
                // Built and loaded once per process through LoadGlobalTelephonyRules. Every
                // instance and both country-code methods share the result.
                if (_telCountryRules == null)
                {
                    _telCountryRules = new CDCOCTILib.Domain.Aggregates.TelephonyCountryRules();
                    _telCountryRules.LoadGlobalTelephonyRules();
                }
                return _telCountryRules;
            }
        }

        /// <summary>
        /// mapDALRIVIKRegistry provides the mapping table to map SF-Telephony-Settings to DALRIVIK-Registry keys
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> mapDALRIVIKRegistry
        {
            get
            {
                if (_mapDALRIVIKRegistry == null)
                {
                    // syncInS4BRegistry reads each value as follows. A plain name is the registry
                    // value to write. A leading ++01++ means the setting is converted to 0 or 1
                    // and written under the rest of the name. A leading +++++ means no direct
                    // write, because the key is handled separately: reqInternalMaxLen goes into
                    // ExternalMinLen, and the four prefix keys go through
                    // syncIncOutRemAddInS4BRegistry. Keys must stay unique because Dictionary.Add
                    // throws on duplicates.
                    _mapDALRIVIKRegistry = new System.Collections.Generic.Dictionary<string, string>();
                    _mapDALRIVIKRegistry.Add("/reqExpertSettings/reqXhrTimeout", "SalesforceAdapter.XhrTimeout");
                    _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqInternalMaxLen", "+++++custom");   // Wert 'reqInternalMaxLen + 1' wird in ExternalMinLen geschrieben
                    _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqDontShowInternalCalls", "++01++DontShowInternal");
                    _mapDALRIVIKRegistry.Add("/reqExpertSettings/reqSFPollInterval", "SFPollInterval");
                    _mapDALRIVIKRegistry.Add("/reqExpertSettings/reqSetupTransferTimeout", "SetupTransferTimeout");
                    _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqIncomingCutPostfix", "IncomingCutPostfix");
                    _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqDoNotAddAreaCodeAutomatically", "++01++DoNotAddAreaCodeAutomatically");
                    _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqUseDialingOptionsForInbound", "++01++UseDialingOptionsForInbound");
                    _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqUseDialingOptionsForOutgoing", "++01++UseDialingOptionsForOutgoing");
                    _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqOutgoingPrefixToAdd", "+++++custom");   // 3 Werte aus Incoming und Outgoing werden in PresetIn, PresetOut und PresetMode transformiert
                    _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqOutgoingPrefixToRemove", "+++++custom");   // 3 Werte aus Incoming und Outgoing werden in PresetIn, PresetOut und PresetMode transformiert   
                    _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqIncomingPrefixToAdd", "+++++custom");   // 3 Werte aus Incoming und Outgoing werden in PresetIn, PresetOut und PresetMode transformiert
                    _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqIncomingPrefixToRemove", "+++++custom");   // 3 Werte aus Incoming und Outgoing werden in PresetIn, PresetOut und PresetMode transformiert
                    _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqOutsidePrefix", "ExternalDigit");
                    _mapDALRIVIKRegistry.Add("/reqDialingOptions/reqUseCalledID", "++01++CallerIDOwnerTel");
                    _mapDALRIVIKRegistry.Add("/reqExpertSettings/reqTAPILINKWSPollInterval", "OCTIWSPollInterval");
                }
                return _mapDALRIVIKRegistry;
            }
        }

        /// <summary>
        /// dalrivikRegistryBasePath provides the path in registry where S4B Settings are stored
        /// </summary>
        public static string dalrivikRegistryBasePath
        {
            get
            {
                if (String.IsNullOrEmpty(_dalrivikRegistryBasePath))
                {
                    // The HKLM value holds a relative path that is then used under both HKCU and
                    // HKLM. If the value is missing, the property returns it as read and creates
                    // nothing.
                    _dalrivikRegistryBasePath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Mirage\Profiles", "CDCs4b", null);

                    if (!String.IsNullOrEmpty(_dalrivikRegistryBasePath))
                    {
                        // Makes sure the HKCU copy of the path exists, so later writable
                        // OpenSubKey calls such as the one in setInS4BRegistry find a key. A
                        // creation failure is only logged, and the path is still returned.
                        using (Microsoft.Win32.RegistryKey cdckey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_dalrivikRegistryBasePath))
                        {
                            if (cdckey == null)
                            {
                                log.Debug("Base Registry Key does not exist and will be created...");
                                if (Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_dalrivikRegistryBasePath) != null)
                                {
                                    log.Debug("Base Registry Key successfully created.");
                                }
                                else
                                {
                                    log.Error("Error creating Base Registry Key");
                                }
                            }
                            else
                            {
                                log.Debug("Base Registry Key exists.");
                            }
                        }
                    }
                }
                return _dalrivikRegistryBasePath;
            }
        }



        /// <summary>
        /// This Method reads S4B settings from registry into the instance variables.
        /// </summary>
        public bool readS4BSettingsFromRegistry()
        {
            // Fills every instance setting and the static useCallerID in a fixed order, each with
            // a default when its value is missing. It returns false only when an exception
            // escapes. In that case, fields assigned before the failing step keep their new values
            // and later fields keep their previous ones.
            bool successful = false;
            try
            {
                // Start with default values to ensure they were filled
                sS4BProductname = "S4BOCTI";

                // Read Registry path of S4B's configuration folder
                string profilepath = dalrivikRegistryBasePath;
                // The executable name is the only value read from HKLM. Every other setting below
                // comes from the HKCU copy of the same path.
                if (!String.IsNullOrEmpty(profilepath))
                {
                    log.Debug("Using Profile path " + profilepath + "...");
                    string fromRegistry = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + profilepath, "CDCEXENAME", null);
                    if (!String.IsNullOrEmpty(fromRegistry))
                    {
                        log.Debug("Using Exename " + fromRegistry + "...");
                        sS4BProductname = fromRegistry;
                    }
                    else
                    {
                        log.Warn("Using default Exename " + sS4BProductname);
                    }
                }
                else
                {
                    log.Warn("No DALRIVIK Profile found!");
                }

                #region OCTI-specific settings

                // OCTI-Spezifische Einstellungen lesen
                string regOCTIURL = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\" + profilepath, "OCTIURL", null);
                // An empty or missing OCTIURL falls back to the versioned defaultWSURL built by
                // the constructor.
                if (!String.IsNullOrEmpty(regOCTIURL))
                {
                    log.Debug("Found OCTI URL " + regOCTIURL + "...");
                    sOCTIURL = regOCTIURL;
                }
                else
                {
                    log.Debug("No OCTI URL found, using default " + regOCTIURL + "...");
                    sOCTIURL = defaultWSURL;
                }

                // Username des OCTI-Providers
                string regOCTIUser = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\" + profilepath, "OCTIUser", null);
                if (!String.IsNullOrEmpty(regOCTIUser))
                {
                    log.Debug("Found OCTI User " + regOCTIUser + "...");
                    sOCTIUser = regOCTIUser;
                }
                else
                {
                    // A missing user name becomes empty rather than keeping a value assigned
                    // earlier through the OCTIUser setter.
                    sOCTIUser = "";
                }
                log.Debug("Using OCTI User " + sOCTIUser + "...");

                // Check the license state for the cloud service
                if (Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\" + profilepath, "OCTIC", null) != null)
                {
                    // The value must be stored as a DWORD, so that GetValue returns an int. Any
                    // other type makes this cast throw; the outer catch then returns false and the
                    // settings after this one are not read. Example: a stored 74 leaves remainder
                    // 0 and allows the service, while 75 does not.
                    int OCTIc = (int)(Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\" + profilepath, "OCTIC", null));
                    // the cloud service may be used, if the number is a multiple of 37
                    bAllowedToUseMirageCloud = (OCTIc % 37) == 0;
                }
                else
                {
                    bAllowedToUseMirageCloud = true;
                }

                // Switch-URL lesen
                string regSwitchURL = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\" + profilepath, "SwitchURL", null);
                if (!String.IsNullOrEmpty(regSwitchURL))
                {
                    log.Debug("Found Switch URL " + regSwitchURL + "...");
                    sSwitchURL = regSwitchURL;
                }
                else
                {
                    log.Debug("Using default SwitchURL...");
                    // Fixed fallback switch URL used when none is stored.
                    sSwitchURL = "https://cti-switch.example/Switch/Switch.asmx/";
                }

                // OCTIWSPollInterval lesen
                string regOCTIWSPollInterval = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\" + profilepath, "OCTIWSPollInterval", "0");
                // A missing value reads as the string "0". Anything that SWUtil.strToIntDef turns
                // into 0 or below, including the -1 fallback passed here, selects the default.
                // Examples: "50" becomes 100, "25000" becomes 10000, "800" stays 800. A value
                // stored as a non-string type makes the string cast above throw.
                int OCTIWSPollIntervalInMilliseconds = SWBase.NET.SWUtil.strToIntDef(regOCTIWSPollInterval, -1);
                if (OCTIWSPollIntervalInMilliseconds <= 0)
                {
                    log.Debug("Using default for OCTIWSPollInterval (read " + regOCTIWSPollInterval + ")...");
                    iOCTIWSPollInterval = OCTIWSPOLLINTERVALDEFAULT;
                }
                else
                {
                    if (OCTIWSPollIntervalInMilliseconds < OCTIWSPOLLINTERVALMIN)
                    {
                        log.Warn("OCTIWSPollInterval " + OCTIWSPollIntervalInMilliseconds + " ist too small, using min value...");
                        iOCTIWSPollInterval = OCTIWSPOLLINTERVALMIN;
                    }
                    else
                    {
                        if (OCTIWSPollIntervalInMilliseconds > OCTIWSPOLLINTERVALMAX)
                        {
                            log.Warn("OCTIWSPollInterval " + OCTIWSPollIntervalInMilliseconds + " ist too big, using max value...");
                            iOCTIWSPollInterval = OCTIWSPOLLINTERVALMAX;
                        }
                        else
                        {
                            iOCTIWSPollInterval = OCTIWSPollIntervalInMilliseconds;
                        }
                    }
                }
                log.Debug("Using OCTIWSPollInterval " + iOCTIWSPollInterval.ToString() + "...");

                // Language lesen
                string regLanguage = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\" + profilepath, "Language", "0");
                // Only 1000 and 2000 are kept. A stored 1500, or a missing value read as "0",
                // selects 2000.
                int iRegLanguage = SWBase.NET.SWUtil.strToIntDef(regLanguage, -1);
                if (iRegLanguage == 1000 || iRegLanguage == 2000)
                {
                    iLanguage = iRegLanguage;
                }
                else
                {
                    log.Debug("Using default for Language (read " + regLanguage + ")...");
                    iLanguage = 2000;
                }
                log.Debug("Using Language " + iLanguage.ToString() + "...");

                // Read CallerIDOwnerTel to decide whether the caller ID is used
                string allowCallerID = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\" + profilepath, "CallerIDOwnerTel", null);
                if (!String.IsNullOrEmpty(allowCallerID))
                {
                    log.Debug("Found CallerIDOwnerTel as " + allowCallerID + "...");
                    // The stored text is interpreted by SWUtil.isStrYes. A missing or empty value
                    // leaves the flag false.
                    useCallerID = SWBase.NET.SWUtil.isStrYes(allowCallerID);
                }
                else
                {
                    log.Debug("CallerIDOwnerTel can not be found in registry...");
                    useCallerID = false;
                }

                #endregion
                // Create OCTI subfolder if it doesn't exist
                using var registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(profilepath, true);
                // setInS4BRegistry writes into the OCTI subkey whenever inOCTIarea is true, so
                // creating the subkey here lets those writes take effect later. A missing base key
                // is only logged, and the read still reports success.
                if (registryKey != null)
                {
                    using var octiKey = registryKey.OpenSubKey("OCTI");
                    if (octiKey == null)
                    {
                        using var createdKey = registryKey.CreateSubKey("OCTI");
                        if (createdKey != null)
                        {
                            log.Debug("Successfully created OCTI subfolder in registry");
                        }
                        else
                        {
                            log.Error("Error creating OCTI subfolder in registry on " + profilepath);
                        }
                    }
                    else
                    {
                        log.Debug("OCTI subfolder already exists.");
                    }
                }
                else
                {
                    log.Error("Missing registry folder " + profilepath);
                }

                // everything went fine
                successful = true;
            }
            catch (Exception ex)
            {
                // Any exception in the steps above, including an invalid cast of a registry value,
                // ends the read here with false.
                log.Error("reading DALRIVIK settings from reg failed", ex);
                successful = false;
            }
            return successful;
        }



        /// <summary>
        /// This method will collect current and ended calls from the converations of S4B and add them to the switched calls
        /// </summary>
        /// <returns>Success state</returns>
        public bool PollS4BConversations()
        {
            // Delegates to the lazily created poll service. It passes the conversation manager,
            // the constructor's EndedCalls, the ID-translation service and the SwitchedCallIds, so
            // the poll can record current and ended conversations against them.
            return s4bPollService.PollS4BConversations(S4BConvManager, endedCalls, dalrivikSwitchedCallIdService, switchedCallIds);
        }



        /// <summary>
        /// GetTelephonyCountryRule provides the phone number schema for a country
        /// </summary>
        /// <param name="countryCode">the countryCode as provided by Salesforce</param>
        /// <returns>the telephony rule for the provided country</returns>
        /// <remarks>This methode uses the local buffered value of telephony rules</remarks>
        public static TelephonyCountryRule GetTelephonyCountryRule(string countryCode)
        {
            // Cache-Test first
            if (countryCode == cachedCountryCode)
            {
                // A cache hit returns the stored rule without touching telCountryRules.
                log.Debug("Using cached rule for country " + countryCode);
                return cachedCountryRule;
            }

            // Initialize the returnvalue
            TelephonyCountryRule retval = null;

            // Try to get actual rule
            try
            {
                // Only non-null results replace the one-entry cache. A failed lookup or an
                // exception leaves the previous cached entry in place and returns null.
                retval = telCountryRules.GetTelephonyCountryRule(countryCode);
                if (retval != null)
                {
                    log.Debug("Now caching rule for country " + countryCode);
                    cachedCountryCode = countryCode;
                    cachedCountryRule = retval;
                }
                else
                {
                    log.Error("No rule for country " + countryCode + " can be found!");
                }
            }
            catch (Exception ex)
            {
                log.Error("Error providing rule for country " + countryCode, ex);
                retval = null;
            }

            return retval;
        }

        /// <summary>
        /// IsCountryCodeValid checks the validity of a country-Code
        /// </summary>
        /// <param name="countryCode">the countryCode as provided by OCTI WebService</param>
        /// <returns>true, if the country rule is known and cached, false otherwise</returns>
        /// <remarks>This methode uses the local buffered value of telephony rules</remarks>
        public static bool IsCountryCodeValid(string countryCode)
        {
            // Cache-Test first
            if (countryCode == cachedCountryCode)
            {
                // A cache hit counts as valid, because only non-null rules are ever cached.
                log.Debug("Using cached rule for country " + countryCode);
                return true;
            }

            // Initialize the returnvalue
            bool retval = false;

            // Try to get actual rule
            try
            {
                // A successful check also caches the rule, so a following GetTelephonyCountryRule
                // for the same code is answered from the cache.
                TelephonyCountryRule cr = telCountryRules.GetTelephonyCountryRule(countryCode);
                if (cr != null)
                {
                    retval = true;
                    log.Debug("Now caching rule for country " + countryCode);
                    cachedCountryCode = countryCode;
                    cachedCountryRule = cr;
                }
                else
                {
                    retval = false;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error checking validity of country " + countryCode, ex);
                retval = false;
            }

            return retval;
        }



        /// <summary>
        /// This method will order S4B to make a call with the converger.
        /// </summary>
        /// <param name="number">The number to be dialed</param>
        /// <param name="objectID">The object id given by OCTI Webservice</param>
        /// <returns>True, if call was ordered without an error, false otherwise</returns>
        public bool Dial(string number, string objectID, string objectName, string objectType)
        {
            // Returns true only when the manager placed the call and a new action was added. If an
            // action for the returned ID already exists, nothing is added and false is returned,
            // even though the call itself was placed.
            bool retval = false;
            try
            {
                // The integer returned by the manager becomes the call ID in string form. The same
                // string is used for the duplicate lookup and for the new call object.
                int newCallId = S4BConvManager.MakeCall(number);
                log.Debug("Making call to " + number + " using S4B returns " + newCallId.ToString());
                // If the call was properly executed, add its ID to the OCTI list of managed calls
                try
                {
                    OpenCTIObject_Action existingAction = S4BOCTI.getActionByCallID(newCallId.ToString());
                    if (existingAction == null)
                    {
                        // Create Number and Call objects
                        OpenCTIObject_Number newNumber = new OpenCTIObject_Number();
                        newNumber.Number = number;
                        OpenCTIObject_Call newCall = new OpenCTIObject_Call();
                        newCall.CallId = newCallId.ToString();
                        newCall.DialedNumber = newNumber;
                        newCall.CallDirection = (int)OpenCTIEnum.CallDirection.Outbound;
                        newCall.DialedSFNumber = number;

                        // ggf. gegebene externe ID an Call übergeben
                        if (!String.IsNullOrEmpty(objectID))
                        {
                            log.Debug("Assigning object id " + objectID);
                            // check object's type and add to who or what
                            if (objectID.ToLower().StartsWith("003") || objectID.ToLower().StartsWith("00q"))
                            {
                                // IDs starting with 003 or 00q, compared case-insensitively, fill
                                // the Who fields; every other non-empty ID fills the What fields.
                                // Name and type are stored only when an ID is given.
                                newCall.WhoId = objectID;
                                newCall.WhoName = objectName;
                                newCall.WhoType = objectType;
                            }
                            else
                            {
                                newCall.WhatId = objectID;
                                newCall.WhatName = objectName;
                                newCall.WhatType = objectType;
                            }
                        }

                        // Create Action that transforms to Action_CallManaged 
                        existingAction = new OpenCTIObject_Action();
                        // INITIATE_SUCCESS marks the new outbound call as managed. Hold, Hangup
                        // and UpdateStatus later change Perform on this same action object.
                        existingAction.Perform = (int)OpenCTIEnum.CallState.INITIATE_SUCCESS;
                        existingAction.Call = newCall;
                        // Added only after newCall is fully populated, so GenerateMirageCallId
                        // receives the finished call together with S4BOCTI.WebServiceUser.
                        newCall.Params.Add("MirageCallId", OpenCTIObject_Call.GenerateMirageCallId(newCall, S4BOCTI.WebServiceUser));

                        // add the action to the list of actions
                        S4BOCTI.OpenCTIObject.Actions.Add(existingAction);
                        retval = true;
                    }
                    else
                    {
                        log.Warn("Action for call " + newCallId.ToString() + " already exists!");
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Creating ACTION_DIALINGCALL failed", ex);
                    retval = false;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error dialing " + number + " using S4B", ex);
                retval = false;
            }
            return retval;
        }



        /// <summary>
        /// This method will order S4B to answer or unhold a call
        /// </summary>
        /// <param name="callID">The call-Identifier of the call to answer</param>
        /// <returns>True, if call was ordered without an error and is in the list of managed calls, false otherwise</returns>
        public bool Answer(string callID)
        {
            // Looks up the existing action only to learn whether the call is on hold. That hold
            // state is set by Hold after a successful HoldCall.
            bool retval = false;
            try
            {
                // Check, if call was previously hold
                bool comesFromHold = false;
                OpenCTILibrary.Domain.Entities.OpenCTIObject_Action oldAction = S4BOCTI.getActionByCallID(callID);
                if (oldAction != null)
                {
                    comesFromHold = oldAction.Perform == (int)OpenCTIEnum.CallState.CALLHOLD_SUCCESS;
                }

                // comesFromHold selects only the log wording. Both branches translate the ID
                // through switchedCallIds and issue the same AnswerCall.
                if (!comesFromHold)
                {
                    // Try to retrieve S4B ID of the actual call by checking entries in the switchedList aggregate
                    string s4b_callid = dalrivikSwitchedCallIdService.transformCallId(switchedCallIds, callID);

                    // try to answer the call
                    retval = S4BConvManager.AnswerCall(s4b_callid) == 0;
                    log.Debug("Answering call " + getCallIdForLog(callID, s4b_callid) + " using S4B returns " + retval.ToString());
                }
                else
                {
                    // Try to retrieve S4B ID of the actual call by checking entries in the switchedList aggregate
                    string s4b_callid = dalrivikSwitchedCallIdService.transformCallId(switchedCallIds, callID);

                    // try to unhold the call
                    retval = S4BConvManager.AnswerCall(s4b_callid) == 0;
                    log.Debug("Unholding call " + getCallIdForLog(callID, s4b_callid) + " using S4B returns " + retval.ToString());
                }

                // If the call was properly executed, add its ID to the OCTI list of managed calls
                if (retval)
                {
                    try
                    {
                        // Runs only after the manager reported success. An unknown call gets a new
                        // inbound action. A known call, such as one on hold, has Perform set to
                        // ANSWERCALL_SUCCESS and is passed to
                        // OpenCTIObject_CallService.AnswerCall, which the new-action path does not
                        // call.
                        OpenCTIObject_Action existingAction = S4BOCTI.getActionByCallID(callID);
                        if (existingAction == null)
                        {
                            // Create Call object
                            OpenCTIObject_Call newCall = new OpenCTIObject_Call();
                            newCall.CallId = callID;
                            // An empty number object is attached so DialedNumber is never null;
                            // processCommand's dial scan dereferences it for every action in the
                            // list.
                            newCall.DialedNumber = new OpenCTIObject_Number();
                            newCall.CallDirection = (int)OpenCTIEnum.CallDirection.Inbound;

                            // Create Action that transforms to Action_CallManaged
                            existingAction = new OpenCTIObject_Action();
                            existingAction.Perform = (int)OpenCTIEnum.CallState.ANSWERCALL_SUCCESS;
                            existingAction.Call = newCall;
                            newCall.Params.Add("MirageCallId", OpenCTIObject_Call.GenerateMirageCallId(newCall, S4BOCTI.WebServiceUser));

                            // add the action to the list of actions
                            S4BOCTI.OpenCTIObject.Actions.Add(existingAction);
                            retval = true;
                        }
                        else
                        {
                            log.Debug("Action for call " + callID + " to answer already exists!");
                            existingAction.Perform = (int)OpenCTIEnum.CallState.ANSWERCALL_SUCCESS;
                            OpenCTILibrary.Domain.Services.OpenCTIObject_CallService.AnswerCall(existingAction.Call);
                            retval = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Creating ACTION_ANSWERCALL of call " + callID + " failed", ex);
                        retval = false;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error answering call " + callID + " using S4B", ex);
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// Helper methode to compose call ID and s4b-callid for logging
        /// </summary>
        /// <param name="callID"></param>
        /// <param name="s4b_callid"></param>
        /// <returns></returns>
        private string getCallIdForLog(string callID, string s4b_callid)
        {
            // Example: callID "A" translated to "7" logs "A (S4B 7)". When no translation happened
            // the two are equal, and only "A" is logged.
            if (callID != s4b_callid)
            {
                return callID + " (S4B " + s4b_callid + ")";
            }
            else
            {
                return callID;
            }
        }



        /// <summary>
        /// This method will order S4B to drop the call. Call will remain in the list of managed calls
        /// </summary>
        /// <param name="callID">The call-Identifier of the call to drop</param>
        /// <returns>True, if call was ordered without an error, false otherwise</returns>
        public bool Hangup(string callID)
        {
            // Returns true whenever no exception occurs, whatever DropCall returned and whether or
            // not a managed action exists. The drop result only appears in the log.
            bool retval = false;
            try
            {

                // Try to retrieve S4B ID of the actual call by checking entries in the switchedList aggregate
                string s4b_callid = dalrivikSwitchedCallIdService.transformCallId(switchedCallIds, callID);

                bool successfulS4BDrop = S4BConvManager.DropCall(s4b_callid) == 0;
                log.Debug("Dropping call " + getCallIdForLog(callID, s4b_callid) + " using S4B returns " + successfulS4BDrop.ToString());

                // IF a managed call is found with the ID given, 
                // then set this call to HANGUPCALL_SUCCESS and end it
                OpenCTIObject_Action existingAction = S4BOCTI.getActionByCallID(callID);
                // The action stays in the list, marked HANGUPCALL_SUCCESS, and EndCall is applied
                // to its call. Removal from the list happens only through Terminate.
                if (existingAction != null)
                {
                    // Setting state of the call
                    existingAction.Perform = (int)OpenCTIEnum.CallState.HANGUPCALL_SUCCESS;
                    retval = true;
                    OpenCTILibrary.Domain.Services.OpenCTIObject_CallService.EndCall(existingAction.Call);
                }
                else
                {
                    log.Warn("Call " + callID + " for HANGUP does not exist!");
                }
                retval = true;
            }
            catch (Exception ex)
            {
                log.Error("Error hanging up call " + callID + " using S4B", ex);
                retval = false;
            }
            return retval;
        }



        /// <summary>
        /// This method will remove a call from the list of managed calls
        /// </summary>
        /// <param name="callID">The call-Identifier of the call to remove</param>
        /// <returns>True, if call was ordered without an error, false otherwise</returns>
        public bool Terminate(string callID)
        {
            bool retval = false;
            try
            {
                // Removal is delegated to S4BOCTI.removeCall, and its result is returned
                // unchanged. No conversation-manager call is made here.
                retval = S4BOCTI.removeCall(callID);
                if (retval)
                {
                    log.Debug("Call " + callID + " successfully removed after TERMINATE");
                }
                else
                {
                    log.Debug("Call " + callID + " can not be found (and be removed) after TERMINATE");
                }
            }
            catch (Exception ex)
            {
                log.Error("Error terminating call " + callID??"", ex);
                retval = false;
            }
            return retval;
        }



        /// <summary>
        /// This Method will hold the call <c>CallID</c>, and force it to remain in call.
        /// </summary>
        /// <param name="callID">The call Identifier of the call to hold</param>
        /// <returns>True, if call was ordered without an error and is in the list of managed calls, false otherwise</returns>
        public bool Hold(string callID)
        {
            // Returns true only when the action exists and HoldCall returned 0. When no action
            // exists, the hold is still sent to the manager but false is returned.
            bool retval = false;
            try
            {
                bool successfulS4BHold = false;

                // Try to retrieve S4B ID of the actual call by checking entries in the switchedList aggregate
                string s4b_callid = dalrivikSwitchedCallIdService.transformCallId(switchedCallIds, callID);

                // Now hold the call
                successfulS4BHold = S4BConvManager.HoldCall(s4b_callid) == 0;
                log.Debug("Holding call " + getCallIdForLog(callID, s4b_callid) + " using S4B returns " + successfulS4BHold.ToString());

                OpenCTIObject_Action existingAction = S4BOCTI.getActionByCallID(callID);
                if (existingAction != null)
                {
                    // Perform changes only on success, so a failed hold leaves the previous state.
                    // Answer recognises a held call by this state.
                    if (successfulS4BHold) existingAction.Perform = (int)OpenCTIEnum.CallState.CALLHOLD_SUCCESS;
                    retval = successfulS4BHold;
                }
                else
                {
                    log.Warn("Call " + callID + " for HOLD does not exist!");
                }
            }
            catch (Exception ex)
            {
                log.Error("Error holding call " + callID + " using S4B", ex);
                retval = false;
            }
            return retval;
        }



        /// <summary>
        /// This Method will setup transfer to another target
        /// </summary>
        /// <param name="callID">The call Identifier of the call to transfer</param>
        /// <param name="destNumber">The destination of the transfer</param>
        /// <returns>Always false, transfer is not supported with S4B</returns>
        public bool SetupTransfer(string callID, string destNumber)
        {
            // All three transfer methods report failure unconditionally, and processCommand passes
            // that false back for the transfer commands.
            return false;
        }
        /// <summary>
        /// Methode to complete a prepared transfer
        /// </summary>
        /// <param name="callID"></param>
        /// <returns></returns>
        public bool CompleteTransfer(string callID)
        {
            return false;
        }
        /// <summary>
        /// Method to start a blind transfer to a given number
        /// </summary>
        /// <param name="callID"></param>
        /// <param name="destNumber"></param>
        /// <returns></returns>
        public bool BlindTransfer(string callID, string destNumber)
        {
            return false;
        }
        /// <summary>
        /// This Method updates the status of a managed call.
        /// </summary>
        /// <param name="callID">The call Identifier of the call to update</param>
        /// <param name="newState">The new state of the call
        ///     1 ACD_OFFERING
        ///     2 ACD_INITIATE_FAIL
        ///     3 CALL_DELIVERED
        ///     4 CALL_REJECT
        ///     5 NO_ANSWER_RETURN
        ///     10 INITIATE_SUCCESS
        ///     11 INITIATE_FAIL
        ///     20 ANSWERCALL_SUCCESS
        ///     21 ANSWERCALL_FAIL
        ///     30 BARGEIN_CALL_SUCCESS
        ///     31 BARGEIN_CALL_FAIL
        ///     35 PICK_UP_SUCCESS
        ///     36 PICK_UP_FAIL
        ///     40 CALLHOLD_SUCCESS
        ///     41 CALLHOLD_FAIL
        ///     42 PHONE_BLOCK_INFO
        ///     50 HANGUPCALL_SUCCESS
        ///     51 HANGUPCALL_FAIL
        ///     60 END_PHONE_BLOCK_INFO
        ///     70 DEVICE_INFO
        ///     80 DEVICE_MSG_WAIT
        ///     81 DEVICE_MIC_MUTE
        ///     82 DEVICE_VOL_CTRL_SPEAKER
        ///     83 DEVICE_VOL_CTRL_MICROPHONE
        /// </param>
        /// <returns>True, if call is found, false otherwise</returns>
        private bool UpdateStatus(string callID, int newState)
        {
            // Returns true whenever a managed action exists, even when it already had the
            // requested state. An empty callID throws inside the try and yields false.
            bool retval = false;
            try
            {
                if (String.IsNullOrEmpty(callID))
                {
                    throw new Exception("UpdateStatus requires a callID!");
                }

                OpenCTIObject_Action existingAction = S4BOCTI.getActionByCallID(callID);
                if (existingAction != null)
                {
                    if (existingAction.Perform != newState)
                    {
                        // Answer states, success or failure, are passed to
                        // OpenCTIObject_CallService.AnswerCall, and hangup states to EndCall.
                        // Every other state, such as CALLHOLD_SUCCESS, only changes Perform.
                        existingAction.Perform = newState;
                        if (newState == (int)OpenCTIEnum.CallState.ANSWERCALL_SUCCESS || newState == (int)OpenCTIEnum.CallState.ANSWERCALL_FAIL)
                        {
                            OpenCTILibrary.Domain.Services.OpenCTIObject_CallService.AnswerCall(existingAction.Call);
                        }
                        else if (newState == (int)OpenCTIEnum.CallState.HANGUPCALL_SUCCESS || newState == (int)OpenCTIEnum.CallState.HANGUPCALL_FAIL)
                        {
                            OpenCTILibrary.Domain.Services.OpenCTIObject_CallService.EndCall(existingAction.Call);
                        }
                    }
                    else
                    {
                        log.Warn("Call " + callID + " already has the state " + newState);
                    }
                    retval = true;
                }
                else
                {
                    log.Warn("Call " + callID + " is not managed and can not be set to state " + newState);
                }
            }
            catch (Exception ex)
            {
                log.Error("UpdateStatus caused an exception:", ex);
            }
            return retval;
        }



    /// <summary>
        /// This methode order S4B to set presence state for that user
        /// </summary>
        /// <param name="availcodeStr">the new state representation as strings</param>
        /// <returns>True, if the state was set, false otherwise</returns>
        private bool SetPresenceState(string availcodeStr)
        {
            bool retval = false;
            try
            {
                // The status string is passed through unchanged. A return of 0 counts as success;
                // an exception is logged and yields false.
                retval = S4BConvManager.SetAvailability(availcodeStr) == 0;
            }
            catch (Exception ex)
            {
                log.Error("SetPresenceState caused an exception:", ex);
            }
            return retval;
        }


        /// <summary>
        /// processCommand executes a command from the registered WebService
        /// </summary>
        /// <param name="command">the OpenCTICommand object with a command to perform</param>
        /// <returns>the execution was processed with or without errors</returns>
        /// <remarks>Depending on the Commmand type, the relevant parts of the object are evaluated and used for execution</remarks>
        public bool processCommand(OpenCTICommand command)
        {
            // Starts true, so a dial that the guards ignore still reports success. Only a
            // handler's result, an unknown Perform code or an exception turns it false.
            bool retval = true;    // be optimistic ;o)
            try
            {
                // GetCommandAsText only produces readable log text; the dispatch below works on
                // the numeric Perform code.
                log.Debug("Processing " + OpenCTILibrary.Impl.OpenCTIBasics.GetCommandAsText(command.Perform) + "-command " + command.CommandId + " for call " + command.CallId + "...");
                switch (command.Perform)
                {
                    case (int)OpenCTIEnum.ActionType.ACTION_DIALCALL:
                        // Two guards protect against dialling twice: the DialedNumbers check and
                        // the scan of existing actions.
                        bool proceedWithCall = true;
                        // checkAndAddIfNec returning false means the number counts as recently
                        // dialled, and the command is skipped. When no DialedNumbers object was
                        // supplied, this guard is skipped entirely.
                        if (dialedNumbers != null)
                        {
                            // Before performing the DIALCALL, check if the call was just recently done
                            // this is to prevent polling events from SalesForce which send DIALCALL more than once
                            if (!dialedNumbers.checkAndAddIfNec(command.Number))
                            {
                                log.Debug("Dial command to " + command.Number + " will be ignored.");
                                proceedWithCall = false;
                            }
                        }
                        if (proceedWithCall)
                        {
                            // Check if the dialed number already is a managed call
                            foreach (OpenCTILibrary.Domain.Entities.OpenCTIObject_Action existingAction in S4BOCTI.OpenCTIObject.Actions)
                            {
                                // An existing action for the same number blocks the dial unless it
                                // is already HANGUPCALL_SUCCESS. Hung-up actions remain in the
                                // list until Terminate, so without this exception a hung-up but
                                // not yet terminated call would block dialling the same number
                                // again.
                                if (existingAction.Call.DialedNumber.Number == command.Number)
                                {
                                    if (existingAction.Perform != (int)OpenCTIEnum.CallState.HANGUPCALL_SUCCESS)
                                    {
                                        log.Debug("There is already a managed Dial-Object for the number to dial. Dial command to " + command.Number + " will be ignored.");
                                        proceedWithCall = false;
                                        break;
                                    }
                                    else
                                    {
                                        log.Debug("There is an ignored HUNGUP Dial-Object for the number to dial.");
                                    }
                                }
                            }
                        }
                        if (proceedWithCall)
                        {
                            // Object ID, name and type are passed through so Dial can attach them
                            // to the Who or What fields of the new call.
                            retval = Dial(command.Number, command.ObjectId, command.ObjectName, command.ObjectType);
                        }
                        else
                        {
                            log.Info("Dial Command for " + command.Number + " is ignored due to DialedNumbers protection!");
                        }
                        break;

                    case (int)OpenCTIEnum.ActionType.ACTION_ANSWERCALL:
                        {
                            retval = Answer(command.CallId);
                        }
                        break;

                    case (int)OpenCTIEnum.ActionType.ACTION_HANGUPCALL:
                        //  --> Maps to Hangup
                        {
                            // Hangup keeps the action in the list; HANGUPCALL_TERMINATE below
                            // removes it.
                            retval = Hangup(command.CallId);
                        }
                        break;

                    case (int)OpenCTIEnum.ActionType.HANGUPCALL_TERMINATE:
                        //  --> Call will be terminated
                        {
                            // Terminate removes the managed action, completing the two-step end
                            // that starts with Hangup.
                            retval = Terminate(command.CallId);
                        }
                        break;

                    case (int)OpenCTIEnum.ActionType.ACTION_CALLHOLD:
                        //  --> Maps to Hold
                        {
                            retval = Hold(command.CallId);
                        }
                        break;

                    case (int)OpenCTIEnum.ActionType.ACTION_TRANSFER_START:
                        //  --> Maps to SetupTransfer
                        {
                            retval = SetupTransfer(command.CallId, command.Number);
                        }
                        break;

                    case (int)OpenCTIEnum.ActionType.ACTION_TRANSFER_COMPLETE:
                        //  --> Maps to CompleteTransfer
                        {
                            retval = CompleteTransfer(command.CallId);
                        }
                        break;

                    case (int)OpenCTIEnum.ActionType.ACTION_TRANSFER_BLIND:
                        //  --> Maps to BlindTransfer
                        {
                            retval = BlindTransfer(command.CallId, command.Number);
                        }
                        break;

                    case (int)OpenCTIEnum.ActionType.ACTION_PICKUPCALL:
                        // Command to pickup a call - nothing to do, always successful
                        {
                            retval = true;
                        }
                        break;
                    case (int)OpenCTIEnum.ActionType.ACTION_SETUSERSTATUS:
                        // <-- SF MyPhone-Change
                        // Command to change status
                        {
                            // The status string travels in the command's Number field and is
                            // handed to SetPresenceState unchanged.
                            retval = SetPresenceState(command.Number);
                        }
                        break;
                    default:
                        {
                            // Unknown Perform codes are logged and reported as failure.
                            log.Error("Can not process unknown command " + command.Perform);
                            retval = false;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error processing command", ex);
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// This method will translate a Salesforce Configuration Setting to corresponding settings in S4B's registry
        /// </summary>
        /// <param name="settings">The settings to be synchronized with S4B</param>
        /// <returns>True on success, false otherwise</returns>
        public bool syncSettingsWithS4BRegistry(OpenCTISettings settings)
        {
            // Every setting is synced even after a failure, because results are combined with &=.
            // A single changed value anywhere sets the restart flag.
            bool successful = true;
            bool restartDalrivikNecessary = false;
            try
            {
                string incAdd = "";
                string incRem = "";
                string outAdd = "";
                string outRem = "";
                // The four prefix keys are only collected here. syncInS4BRegistry writes nothing
                // for them because their map entries start with +++++. If a key appears twice, the
                // last value wins.
                foreach (OpenCTISetting s in settings)
                {
                    // Collect entries for Incoming Prefix and Outgoing Prefix
                    if (s.Key == "/reqDialingOptions/reqOutgoingPrefixToAdd") outAdd = s.Value;
                    if (s.Key == "/reqDialingOptions/reqOutgoingPrefixToRemove") outRem = s.Value;
                    if (s.Key == "/reqDialingOptions/reqIncomingPrefixToAdd") incAdd = s.Value;
                    if (s.Key == "/reqDialingOptions/reqIncomingPrefixToRemove") incRem = s.Value;

                    bool valuesHaveChanged = false;
                    successful &= syncInS4BRegistry(s, out valuesHaveChanged);
                    restartDalrivikNecessary |= valuesHaveChanged;
                }

                bool valuesHaveChanged2 = false;
                // Runs once after the loop with all four prefix values, even when none were sent.
                // In that case the empty-values branch resets PresetIn, PresetOut and PresetMode.
                successful &= syncIncOutRemAddInS4BRegistry(incAdd, outAdd, incRem, outRem, out valuesHaveChanged2);
                restartDalrivikNecessary |= valuesHaveChanged2;

                // If registry settings were changed, set DALRIVIK to RestartDALRIVIK to apply settings
                if (restartDalrivikNecessary)
                {
                    // The restart request is written as "1" into the HKCU base key itself, not
                    // into the OCTI subkey that receives the value writes.
                    using var registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(dalrivikRegistryBasePath, true);
                    if (registryKey != null)
                    {
                        registryKey.SetValue("RestartDALRIVIK", "1");
                        log.Debug("Set DALRIVIK to restart.");
                    }
                    else
                    {
                        log.Error("Can not set DALRIVIK to restart!");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Syncing Settings with S4B Registry failed", ex);
                successful = false;
            }
            return successful;
        }

        /// <summary>
        /// This method will synchronize one settings with S4B's settings registry
        /// </summary>
        /// <param name="setting">The setting to be synchronized</param>
        /// <param name="valsHaveChanged">Changes to registry were made, therefore a DALRIVIK-restart should be triggered</param>
        /// <returns>True on success, false otherwise</returns>
        public bool syncInS4BRegistry(OpenCTISetting setting, out bool valsHaveChanged)
        {
            // Keys not in mapDALRIVIKRegistry are ignored and still count as success.
            // valsHaveChanged reports whether any write altered a stored value.
            bool successful = true;
            valsHaveChanged = false;

            // Handling of Settings directly read from mapDALRIVIKRegistry
            bool valueHasChanged = false;
            if (mapDALRIVIKRegistry.ContainsKey(setting.Key))
            {
                string regSubKeyName = mapDALRIVIKRegistry[setting.Key];

                // Transform Values to Databyte "01" if specified by embedded prefix
                bool needConversionTo01 = false;
                if (!String.IsNullOrEmpty(regSubKeyName))
                {
                    // Example: "++01++DontShowInternal" becomes "DontShowInternal" with 0/1
                    // conversion enabled.
                    if (regSubKeyName.StartsWith("++01++"))
                    {
                        regSubKeyName = regSubKeyName.Right(regSubKeyName.Length - 6);
                        needConversionTo01 = true;
                    }

                    // Handle special cases like multiple outputs which are caculated elsewhere
                    if (regSubKeyName.StartsWith("+++++"))
                    {
                        // Emptying the name routes the key to the special handling below. Of those
                        // keys, only reqInternalMaxLen writes anything here.
                        regSubKeyName = "";
                    }
                }

                if (String.IsNullOrEmpty(regSubKeyName))
                {
                    // ExternalMinLen is one more than the received InternalMaxLen: "4" writes "5",
                    // and a value SWUtil.strToIntDef cannot parse uses 2 and writes "3". An empty
                    // value writes nothing.
                    if (setting.Key == "/reqDialingOptions/reqInternalMaxLen")
                    {
                        // Fill InternalMaxLen into ExternalMinLen
                        if (!String.IsNullOrEmpty(setting.Value))
                        {
                            // Write value to S4B registry
                            successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "ExternalMinLen", (SWBase.NET.SWUtil.strToIntDef(setting.Value, 2) + 1).ToString(), out valueHasChanged, true);
                            valsHaveChanged |= valueHasChanged;
                        }
                    }
                }
                else
                {
                    // All writes from this method go into the OCTI subkey (inOCTIarea true).
                    // Examples: "Y" or "T" becomes "1", "n" becomes "0", and other text is written
                    // unchanged.
                    if (needConversionTo01)
                    {
                        // Translate yesno in setting value to 01-String
                        string newValue = convertTo01String(setting.Value);
                        // Write value to S4B registry
                        successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, regSubKeyName, newValue, out valueHasChanged, true);
                        valsHaveChanged |= valueHasChanged;
                    }
                    else
                    {
                        // Write value to S4B registry
                        successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, regSubKeyName, setting.Value, out valueHasChanged, true);
                        valsHaveChanged |= valueHasChanged;
                    }
                }
            }
            else
            {
                log.Debug("Ignoring unsupported setting " + setting.Key + " from SF");
            }
            return successful;
        }

        /// <summary>
        /// This method will synchronize incoming and outgoing prefixes with S4B's settings registry
        /// </summary>
        /// <param name="incAdd">Prefix to add to incoming numbers</param>
        /// <param name="outAdd">Prefix to add to outgoing numbers</param>
        /// <param name="incRem">Prefix to remove from incoming numbers</param>
        /// <param name="outRem">Prefix to remove from outgoing numbers</param>
        /// <param name="valsHaveChanged">Changes to registry were made, therefore a DALRIVIK-restart should be triggered</param>
        /// <returns>True on success, false otherwise</returns>
        public bool syncIncOutRemAddInS4BRegistry(string incAdd, string outAdd, string incRem, string outRem, out bool valsHaveChanged)
        {
            // Turns the four prefix settings into the three registry values PresetIn, PresetOut
            // and PresetMode, and sets the static cutAtInbound and addPrefixInbound fields in the
            // same step.
            bool successful = true;
            valsHaveChanged = false;

            // Handling of IncomingPrefixToAdd / IncomingPrefixToRemove / OutgoingPrefixToAdd / OutgoingPrefixToRemove which have a specialized kind of transformation
            bool valueHasChanged = false;

            // *****
            // SETTINGS PER S4B - Values for {PresetIn, PresetOut, PresetMode}
            // 1           {"",      "2"}
            // 2           {"",      "", "2"}
            // 3           {"", default}
            // 4           {"1",     "2"}
            // 5           {"1",     "2", "2"}
            // 6           {"1", default}
            // 7           {default, "2"}
            // 8           {default, "2", "2"}
            // 9           {default, default}
            // A0          {default, "", "1"}
            // A1          {"", "", "1"}
            // A2          {"", "1"}
            // *****           

            // ERROR HANDLING first
            if (!String.IsNullOrEmpty(outAdd) && !String.IsNullOrEmpty(outRem))
            {
                // Conflicting pairs are resolved before branching, always in favour of the remove
                // value. Afterwards, add and remove are never both set for one direction, and an
                // add on one side never coexists with a remove on the other.
                log.Error("Misconfiguration: OutgoingPrefixToAdd and OutgoingPrefixToRemove are both set. OutgoingPrefixToAdd value is ignored!");
                outAdd = "";
            }
            if (!String.IsNullOrEmpty(incAdd) && !String.IsNullOrEmpty(incRem))
            {
                log.Error("Misconfiguration: IncomingPrefixToAdd and IncomingPrefixToRemove are both set. IncomingPrefixToAdd value is ignored!");
                incAdd = "";
            }
            if (!String.IsNullOrEmpty(incAdd) && !String.IsNullOrEmpty(outRem))
            {
                log.Error("Misconfiguration: IncomingPrefixToAdd and OutgoingPrefixToRemove are both set. IncomingPrefixToAdd value is ignored!");
                incAdd = "";
            }
            if (!String.IsNullOrEmpty(incRem) && !String.IsNullOrEmpty(outAdd))
            {
                log.Error("Misconfiguration: OutgoingPrefixToAdd and IncomingPrefixToRemove are both set. OutgoingPrefixToAdd value is ignored!");
                outAdd = "";
            }

            // OutgoingPrefix + IncomingAdd
            if (!String.IsNullOrEmpty(incAdd) && !String.IsNullOrEmpty(outAdd))
            {
                // PresetMode "2" is written whenever an add value drives the result, and "1" for
                // removals or when nothing is set. Example: incAdd "0" with outAdd "0" writes
                // PresetIn "0", PresetOut "0" and PresetMode "2", and sets addPrefixInbound to
                // "0".
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetIn", incAdd, out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetOut", outAdd, out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetMode", "2", out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                cutAtInbound = "";
                addPrefixInbound = incAdd.Trim();
            }
                // OutgoingPrefix + IncomingRemove
            else if (!String.IsNullOrEmpty(incRem) && !String.IsNullOrEmpty(outRem))
            {
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetIn", incRem, out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetOut", outRem, out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetMode", "1", out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                cutAtInbound = incRem.Trim();
                addPrefixInbound = "";
            }
                // OutgoingNone + IncomingAdd
            else if (!String.IsNullOrEmpty(incAdd) && String.IsNullOrEmpty(outRem))
            {
                // Reached only with incAdd set and both outgoing values empty, so PresetOut is
                // written as empty.
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetIn", incAdd, out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetOut", outRem, out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetMode", "2", out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                cutAtInbound = "";
                addPrefixInbound = incAdd.Trim();
            }
                // OutgoingNone + IncomingRemove
            else if (!String.IsNullOrEmpty(incRem) && String.IsNullOrEmpty(outRem))
            {
                // Reached with incRem set and outRem empty. Any outAdd was cleared by the conflict
                // checks, so PresetOut is written as empty.
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetIn", incRem, out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetOut", outRem, out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetMode", "1", out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                cutAtInbound = incRem.Trim();
                addPrefixInbound = "";
            }
                // IncomingNone + OutgoingRemove
            else if (!String.IsNullOrEmpty(outRem) && String.IsNullOrEmpty(incRem))
            {
                // Only outRem is set here. PresetIn and cutAtInbound become empty because incRem
                // is empty.
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetIn", incRem, out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetOut", outRem, out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetMode", "1", out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                cutAtInbound = incRem.Trim();
                addPrefixInbound = "";
            }
                // IncomingNone + OutgoingAdd
            else if (!String.IsNullOrEmpty(outAdd) && String.IsNullOrEmpty(incRem))
            {
                // Only outAdd is set. PresetIn is written empty and both inbound fields are
                // cleared.
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetIn", incRem, out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetOut", outAdd, out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetMode", "2", out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                cutAtInbound = "";
                addPrefixInbound = "";
            }
            else
            {
                // PresetIn=""
                // PresetOut=""
                // PresetMode=1
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetIn", "", out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetOut", "", out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                successful &= S4BBaseService.setInS4BRegistry(dalrivikRegistryBasePath, "PresetMode", "1", out valueHasChanged, true);
                valsHaveChanged |= valueHasChanged;
                cutAtInbound = "";
                addPrefixInbound = "";
            }

            // Logged after the writes, so the effective inbound transformation appears once per
            // sync.
            if (!String.IsNullOrEmpty(cutAtInbound))
            {
                log.Debug("Cut '" + cutAtInbound + "' at inbound.");
            }
            if (!String.IsNullOrEmpty(addPrefixInbound))
            {
                log.Debug("Add '" + addPrefixInbound + "' at inbound.");
            }

            return successful;
        }

        /// <summary>
        /// This method reads iCountry from HKEY_CURRENT_USER\Control Panel\International or returns '49'
        /// </summary>
        /// <returns>value of iCountry or '49'</returns>
        public string GetLocalCountryCodeFromRegistry()
        {
            // Keeps the default "49" when the key, the value or its content is missing. The value
            // is cast to string, so a non-string iCountry throws, is caught and also keeps the
            // default.
            string retval = "49";

            try
            {
                using Microsoft.Win32.RegistryKey internationalKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\International", false);
                if (internationalKey != null)
                {
                    if (internationalKey.GetValue("iCountry") != null)
                    {
                        string regLocalCountryCode = (string)internationalKey.GetValue("iCountry");
                        if (!String.IsNullOrEmpty(regLocalCountryCode))
                        {
                            log.Debug("Read " + regLocalCountryCode + " from local telephone settings");
                            retval = regLocalCountryCode;
                        }
                        else
                        {
                            log.Debug("Local telephone code settings are empty, using default...");
                        }
                    }
                    else
                    {
                        log.Warn("Value iCountry can not be found in Registry Path 'Control Panel\\International'.");
                    }
                }
                else
                {
                    log.Warn("Expected Registry Path 'Control Panel\\International' can not be found.");
                }
            }
            catch (Exception ex)
            {
                log.Error("Getting local CountryCode from Registry failed", ex);
            }

            return retval;
        }

        /// <summary>
        /// This method updates a value in the S4B Registry Folder
        /// </summary>
        /// <param name="basePath">Path to Central Registry Folder</param>
        /// <param name="regKeyName">The key to be saved in the registry</param>
        /// <param name="newValue">The value to be set to the registry</param>
        /// <param name="valueHasChanged">If oldvalue and newvalue differ due to this operation</param>
        /// <param name="inOCTIarea">Endusers shall get S4B settings into Current_User-CDCs4b-Registry folder, admins shall get S4B settings into Current_User-CDCs4b-Registry\OCTI folder</param>
        /// <returns>On success true</returns>
        public static bool setInS4BRegistry(string basePath, string regKeyName, string newValue, out bool valueHasChanged, bool inOCTIarea)
        {
            // Compares the new value with the effective old value. It writes only when they
            // differ, or when the value is defined nowhere, so a first write creates it. It
            // returns true once the HKCU base key exists. An empty path or name, or a missing base
            // key, throws internally and returns false.
            bool successful = false;
            valueHasChanged = false;
            try
            {
                // Null is normalised to "", so the comparison and SetValue never see null.
                if (String.IsNullOrEmpty(newValue)) newValue = "";

                if (String.IsNullOrEmpty(basePath) || String.IsNullOrEmpty(regKeyName))
                {
                    if (String.IsNullOrEmpty(basePath)) throw new Exception("DALRIVIK Base Path is empty");
                    throw new Exception("Registry Key is empty (not set)");
                }

                string oldvalue = "";
                bool missingInLocalMachine = false;
                using Microsoft.Win32.RegistryKey newkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(basePath, true);
                if (newkey != null)
                {
                    // store the (old) value of the target key
                    using Microsoft.Win32.RegistryKey octikey = inOCTIarea ? Microsoft.Win32.Registry.CurrentUser.OpenSubKey(basePath + @"\OCTI") : null;
                    // With inOCTIarea, the old value comes from the OCTI subkey when that subkey
                    // exists, otherwise from the base key. A value absent in HKCU is then looked
                    // up in the HKLM copy of the path.
                    Microsoft.Win32.RegistryKey targetkey = octikey ?? newkey;
                    if (targetkey.GetValue(regKeyName) != null)
                    {
                        oldvalue = (string)targetkey.GetValue(regKeyName);
                    }
                    else
                    {
                        // Value is not defined in CurrentUser part of registry, get from LocalMachine (is defaultprofile from LocalMachine and can not be overwritten)
                        using Microsoft.Win32.RegistryKey localkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(basePath, false);
                        if (localkey != null)
                        {
                            if (localkey.GetValue(regKeyName) != null)
                            {
                                oldvalue = (string)localkey.GetValue(regKeyName);
                            }
                            else
                            {
                                // Found in neither HKCU nor HKLM: this forces a write even when
                                // the new value equals the empty old value.
                                missingInLocalMachine = true;
                            }
                        }
                        else
                        {
                            missingInLocalMachine = true;
                        }
                    }

                    if (String.IsNullOrEmpty(oldvalue))
                    {
                        oldvalue = "";
                    }

                    // set the new value
                    if (oldvalue != newValue || missingInLocalMachine)
                    {
                        if (inOCTIarea)
                        {
                            // The OCTI subkey is opened writable here. If it does not exist, the
                            // write is skipped with an error log, yet the method still returns
                            // true and the change flag below is still computed.
                            using var newkeyOCTI = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(basePath + @"\OCTI", true);
                            if (newkeyOCTI != null)
                            {
                                log.Debug("Changing registry value " + regKeyName + " from '" + oldvalue + "' to '" + newValue + "' via OCTI area");
                                newkeyOCTI.SetValue(regKeyName, newValue);
                            }
                            else
                            {
                                log.Error("Changing registry value " + regKeyName + " from '" + oldvalue + "' to '" + newValue + "' via OCTI area failed!");
                            }
                        }
                        else
                        {
                            log.Debug("Changing registry value " + regKeyName + " from '" + oldvalue + "' to '" + newValue + "'");
                            newkey.SetValue(regKeyName, newValue);
                        }
                        // The flag reflects only a real difference. A forced first write of ""
                        // over a missing value does write, but reports no change, so it does not
                        // trigger a restart.
                        valueHasChanged = oldvalue != newValue;
                    }
                    successful = true;
                }
                else
                {
                    throw new Exception("DALRIVIK Base Path " + basePath + " does not exist in HKCM Registry");
                }
            }
            catch (Exception ex)
            {
                log.Error("Error setting DALRIVIK Registry value " + regKeyName, ex);
                successful = false;
            }
            return successful;
        }

        /// <summary>
        /// This method will save a given username as S4B username
        /// </summary>
        /// <param name="username">the desired username for S4B</param>
        /// <returns>True, if username can be saved, false otherwise</returns>
        public bool SaveUsernameInS4BRegistry(string username)
        {
            // Write the username to the registry, to be used by next start
            bool valueHasChanged = false;
            // Updates the in-memory user and writes to the base key (inOCTIarea false), where
            // readS4BSettingsFromRegistry reads OCTIUser.
            OCTIUser = username;
            return setInS4BRegistry(dalrivikRegistryBasePath, "OCTIUser", username, out valueHasChanged, false);
        }

        /// <summary>
        /// This method will save a given URL for DALRIVIK
        /// </summary>
        /// <param name="url">the desired OCTIURL for S4B</param>
        /// <returns>True, if URL can be saved, false otherwise</returns>
        public bool SaveURLInDALRIVIKRegistry(string url)
        {
            bool valueHasChanged = false;
            // Writes the URL both into the OCTI subkey and into the base key, which is the copy
            // readS4BSettingsFromRegistry reads. The non-short-circuit & makes the second write
            // run even when the first fails, and the result is true only if both succeed.
            return setInS4BRegistry(dalrivikRegistryBasePath, "OCTIURL", url, out valueHasChanged, true) & setInS4BRegistry(dalrivikRegistryBasePath, "OCTIURL", url, out valueHasChanged, false);
        }

        /// <summary>
        /// This method translates yes/no representation to '0'/'1' representation
        /// </summary>
        /// <param name="yesnoString">yes/no string</param>
        /// <returns>if yesno is y or n, return 1 or 0 - otherwise return as is</returns>
        private string convertTo01String(string yesnoString)
        {
            string retval = yesnoString;
            // Case-insensitive: n, 0 and f map to "0", and y, 1 and t map to "1". The two checks
            // never both match, and other input such as "yes" is returned unchanged. The input
            // must not be null, because ToLower is called on it.
            if (yesnoString.ToLower() == "n" || yesnoString.ToLower() == "0" || yesnoString.ToLower() == "f")
            {
                retval = "0";
            }
            if (yesnoString.ToLower() == "y" || yesnoString.ToLower() == "1" || yesnoString.ToLower() == "t")
            {
                retval = "1";
            }
            return retval;
        }
    }
}
