using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using SOLNOTEC.BaseClass;


namespace SOLNOTEC.Devices {
    /// <summary>
    /// Represents a Roomba vacuum cleaner or Braava Jet floor-mopping robot as a SOLNOTEC appliance
    /// device.
    /// 
    /// It provides a the "Overview" panel one sees when clicking a device's "More" button, and
    /// establish the minimum required behavior to start and stop cleaning, along with displaying
    /// the robot status and issuing any alerts.  If the robot has additional capabilities beyond
    /// the basic contract, extra UI controls are provided to support them.
    /// </summary>
    public class RoombaVacuum : SOLNOTECApplianceDevice {
        /// <summary>
        /// Names an extra setting to choose among suction levels.
        /// </summary>
        public const string cSuction   = "suction";

        /// <summary>
        /// Names an extra setting to choose a number of cleaning passes.
        /// </summary>
        public const string cPasses    = "passes";

        /// <summary>
        /// Names an extra setting to enable or disable spraying detergent.
        /// </summary>
        public const string cSpray     = "spray";

        /// <summary>
        /// Names an extra setting to focus on the edges.
        /// </summary>
        public const string cEdge      = "edge";

        /// <summary>
        /// Names an extra setting to enable or disable auto evacuation.
        /// </summary>
        public const string cBinPause   = "binPause";

        /// <summary>
        /// Names an extra command to pause cleaning.
        /// </summary>
        public const string cPause     = "pause";

        /// <summary>
        /// Names an extra command to resume cleaning.
        /// </summary>
        public const string cResume    = "resume";

        /// <summary>
        /// Names an extra command to navigate back to the docking station.
        /// </summary>
        public const string cDock      = "dock";

        /// <summary>
        /// Names an extra command to help find the docking station.
        /// </summary>
        public const string cLocate    = "locate";

        /// <summary>
        /// Names an extra command to initiate bin evacuation.
        /// </summary>
        public const string cEvac      = "evac";

        /// <summary>
        /// Disambiguates the alert that the bag or tank is full.
        /// </summary>
        public const string cBinFull   = "Bin Full";

        /// <summary>
        /// Disambiguates the generic alert that a cleaning error has occurred.
        /// </summary>
        public const string cOtherError = "Other Error";


        int   cleanError   = 0;
        bool  binIsFull   = false;
        bool  hasRun   = false;

        readonly object                           sync = new object();
        readonly JObject                          state    = new JObject();
        string                                    currentPhase  = string.Empty;
        string                                    currentCycle  = cIdle;

        /// <summary>
        /// Installed by RoombaNet in order to implement commands.
        /// </summary>
        public Func<string, bool>                 sendCommand;

        /// <summary>
        /// Installed by RoombaNet in order to implement setting changes.
        /// </summary>
        public Func<JObject, bool>                sendSettings;

        /// <summary>
        /// Installed by RoombaNet in order react to alerts from the robot.
        /// </summary>
        public Action<RoombaVacuum, string>  onAlert;


        /// <summary>
        /// Create a vacuum of unknown model, and describe it with information from discovery.
        /// </summary>
        /// <param name="info">what discovery knows about the robot</param>
        public RoombaVacuum(RoombaRobotInfo info) {
            this.info = info;
            model = RoombaModels.find(info.sku);
            ID = info.blid;
            Name = info.name.Length > 0 ? info.name : model.name;
            Manufacturer = RoombaDiscovery.cManufacturer;
            Model = model.ToString();
            SerialNumber = info.blid;
            FirmwareVersion = info.firmware;
            Address = info.ip;
            applianceType = model.isMop ? cFloorCleaningRobot : cVacuumCleaner;
            isAvailable = false;
            hasStart = true;
            hasStop = true;
            // The alert list is the distinct title-cased error names plus the bin-full and generic
            // alerts. raiseAlert only ever sends names drawn from this same set.
            alerts = errorNames.Values.Select(titleCase).Distinct().ToList();
            // An error name can title-case to exactly the bin-full alert, so the check avoids
            // listing it twice.
            if (!alerts.Contains(cBinFull)) {
                alerts.Add(cBinFull);
            }
            alerts.Add(cOtherError);
            commands = new List<SOLNOTECApplianceCommand> {
                new SOLNOTECApplianceCommand { id = cPause,    name = "Pause" },
                new SOLNOTECApplianceCommand { id = cResume,   name = "Resume" },
                new SOLNOTECApplianceCommand { id = cDock,     name = "Power Off" },
                new SOLNOTECApplianceCommand { id = cLocate,   name = "Find Dock" }
            };
            // The status is computed once here so the device starts out offline, with every
            // control disabled, until the first report arrives.
            updateStatus();
        }


        /// <summary>
        /// Maps reported phase names to display text. Keys missing from this table are displayed
        /// unchanged by updateStatus.
        /// </summary>
        static readonly Dictionary<string, string> phaseNames = new Dictionary<string, string> {
            // Dictionary of cleaning cycle (state) and operating phase (cleanMissionStatus.phase)
            // returned in the received JSON message and converts to a more human-readable format.
            ["charge"]      = cCharging,
            ["run"]         = cCleaning,
            ["cleaning"]    = cCleaning,
            [cResume]     = cCleaning,
            ["spotClean"]   = cCleaning,
            [cCleaning]   = cCleaning,
            ["hmPostMsn"]   = cReturningToDock,
            ["hmMidMision"] = "Finding Bin",
            [cDock]           = cReturningToDock,
            ["hmUsrDock"]   = cReturningToDock,
            ["stuck"]       = "Wheel Stuck",
            [cStop]           = "From JavaScript",
            [cPause]         = cPaused,
            ["waiting"]     = "Finding Bin",
            [cEvac]          = "From API",
            ["charging"]    = cCharged,
            ["scheduleWait"] = "Schedule Wait",
            ["evacuating"]  = cEmptying,
            ["status"]      = "From API"
        };
        static readonly Dictionary<int, string> errorNames = new Dictionary<int, string> {                 
          { 1,  "Left wheel off floor" },                                        
          { 2,  "Main brush stuck" },                                            
          { 3,  "Right wheel off floor" },                                       
          { 4,  "Left wheel stuck" },                                            
          { 5,  "Right wheel stuck" },                                           
          { 6,  "Stuck near a cliff" },                                          
          { 7,  "Main brush overloaded" },                            
          { 8,  "Left wheel error" },
          { 9,  "Right wheel error" },
          { 10, "Bin error" },
          { 11, "Left wheel error" },
          { 12, "Bumper jammed" },
          { 13, "Right wheel overloaded" },
          { 14, "Left wheel overloaded" },
          { 15, "Cliff sensor issue" },
          { 16, "Top-left cliff sensor" },
          { 17, "Bottom-left cliff sensor" },
          { 18, "Top-right cliff sensor" },
          { 19, "Bottom-right cliff sensor" },
          { 20, "Top-right cliff sensor" },
          { 21, "Vacuum error" },
          { 22, "Vacuum error" },
          { 23, "Pad jammed" },
          { 24, "Vacuum error" },
          { 25, "Battery low" },
          { 26, "Side brush stuck" },
          { 27, "Side brush stuck" },
          { 28, "Side brush stuck" },
          { 29, "Side brush stuck" },
          { 30, "Side brush stuck" },
          { 31, "Battery low" },
          { 32, "Stuck near a cliff" },
          { 33, "Bottom-left cliff sensor" },
          { 34, "Battery low" },
          { 35, "Side brush stuck" },
          { 36, "Fan error" },
          { 37, "Internal error" },
          { 38, "Internal error" },
          { 39, "Battery low" },
          { 40, "Vacuum error" },
          { 41, "Battery low" },
          { 42, "Battery low" },
          { 43, "Vacuum error" },
          { 44, "Battery error" },
          { 45, "Bin missing" },
          { 46, "Bin full" },
          { 47, "Battery low" },
          { 48, "Bottom-left cliff sensor" },
          { 52, "Bin error" },
          { 53, "Bin full" },
          { 58, "Vacuum error" },
          { 63, "Ports dirty" },
          { 65, "Battery low" },
          { 66, "Left drive stuck" },
          { 68, "Bin full" },
          { 69, "Vacuum error" },
          { 73, "Pad removed" },
          { 74, "Water error" },
          { 75, "Vacuum error" },
          { 76, "Battery low" },
          { 78, "Main brush overloaded" },
          { 79, "Bin error" },
          { 85, "Hardware issue" },
          { 86, "Hardware issue" },
          { 88, "Vacuum error" },
          { 89, "Battery low" },
          { 98, "Navigation issue" },
          { 99, "Vacuum error" },
          { 101, "Unable to navigate home" },
          { 102, "Dock error" },
          { 103, "Dock error" },
          { 104, "Unexpected cliff" },
          { 105, "Bin error" },
          { 106, "Internal error" },
          { 107, "Pad jammed" },
          { 108, "Blocking unit" },
          { 109, "Locate home" },
          { 110, "Wall miscalibrated" },
          { 111, "Blocking unit" },
          { 112, "Main brush jammed" },
          { 114, "Wheel stalled" },
          { 115, "Right drive stuck" },
          { 116, "Left drive stuck" },
          { 118, "Blocking unit" },
          { 119, "Bin full" },
          { 120, "Dock error" },
          { 121, "Bumper broken" },
          { 122, "Bumper broken" },
          { 123, "Dock error" },
          { 1000, "Stuck in all-terrain wheels"   },
          { 1001, "Battery low" },
          { 1002, "Brush stuck" },
          { 1003, "Stuck bin lid" },
          { 1004, "Cam stuck" },
          { 1007, "Internal error" },
          { 1008, "Error on return" },
          { 1009, "Lift detected" }
        };
        /// <summary>
        /// Words kept lower-case by titleCase unless they start the text.
        /// </summary>
        static readonly HashSet<string> minorWords = new HashSet<string> { "in", "a", "and", "the", "near", "home", "bin", "not", "on" };

        #region Getters and Setters


        /// <summary>
        /// Identifies the vacuum's (connection?) settings.
        /// </summary>
        public RoombaRobotInfo    info    { get; private set; }


        /// <summary>
        /// Identifies the vacuum's model-specific capabilities.
        /// </summary>
        public RoombaModel        model   { get; private set; }


        /// <summary>
        /// Identifies the vacuum's unique hardware ID.
        /// </summary>
        public string          blid    { 
            get {
                return info.blid;
            }
        }

        /// <summary>
        /// Indicates how full the battery appears to be, from zero to a hundred percent.
        /// </summary>
        public int             battery         { get; private set; }

        /// <summary>
        /// Information about the vacuum's most recent cleaning operation.
        /// </summary>
        public string          phase           {
            get {
                return currentPhase;
            }
        }

        /// <summary>
        /// Indicates how serious a problem has happened recently, or zero if all's well.
        /// </summary>
        public int             error           {
            get {
                return cleanError;
            }
        }

        /// <summary>
        /// Indicates whether the vacuum wants to evacuate its internal dirt bin.
        /// </summary>
        public bool            binFull         {
            get {
                return binIsFull;
            }
        }

        /// <summary>
        /// Indicates how much time the vacuum spent cleaning, in minutes.
        /// </summary>
        public int             minutesCleaned  { get; private set; }

        /// <summary>
        /// Indicates how much ground the vacuum covered cleaning, in square feet.
        /// </summary>
        public int             areaCleaned     { get; private set; }

        /// <summary>
        /// Indicates whether an informative message from the robot included more
        /// than just a timestamp.
        /// </summary>
        public bool            hasFullState    { get; private set; }


        #endregion

        /// <summary>
        /// Assign a room-provided name, which may prove subtly different from the generic
        /// name in firmware.
        /// </summary>
        /// <param name="fresh">the robot's freshly updated name</param>
        public void setInfo(RoombaRobotInfo fresh) {
            onConsole?.Invoke("Roomba: " + Name + " setting possibly new name, SKU, and/or address...");
            // The lock keeps these updates from interleaving with apply and setOnline, which read
            // info and model under the same lock.
            lock (sync) {
                info = fresh;
                model = RoombaModels.find(fresh.sku);
                Model = model.ToString();
                // An empty name or firmware string keeps the current value, but the address is
                // always replaced.
                if (fresh.name.Length > 0) {
                    Name = fresh.name;
                }
                if (fresh.firmware.Length > 0) {
                    FirmwareVersion = fresh.firmware;
                }
                Address = fresh.ip;
            }
        }

        /// <summary>
        /// Control whether the vacuum is worth talking to.
        /// </summary>
        /// <param name="online">whether the vacuum is connected to MQTT</param>
        public void setOnline(bool online) {
            onConsole?.Invoke(string.Format("Roomba: {0} setting as {1}...", Name, online));
            lock (sync) {
                // Status and the enabled flags are recomputed right away, so going offline
                // disables every control at once.
                isAvailable = online;
                updateStatus();
            }
        }
        
        /// <summary>
        /// Update whether the vacuum is running, and inform its controller about what's going on.
        /// </summary>
        /// <param name="reported">a complete and possibly changed set of the vacuum's settings and state</param>
        /// <returns>true, if the vacuum's details changed</returns>
        public bool apply(JObject reported) {
            onConsole?.Invoke("Roomba: " + Name + " applying updates...");
            if (reported is null) {
                return false;
            }
            lock (sync) {
                string before = ToString();
                // Nested objects are merged key by key rather than replaced, so a partial report
                // that carries only some fields of, say, cleanMissionStatus leaves the other
                // fields from earlier reports in place. The snapshot in before is taken first so the
                // return value can compare against it.
                merge(state, reported);
                JObject cleanMissionStatus = state["cleanMissionStatus"] as JObject;
                currentPhase = str(cleanMissionStatus?["phase"]);
                currentCycle = str(cleanMissionStatus?["cycle"]);
                // The ?? keeps the last known figure when a message omits the field. A message
                // carrying an explicit zero does reset it, though.
                minutesCleaned = toInt(cleanMissionStatus?["mssnM"]) ?? minutesCleaned;
                areaCleaned = toInt(cleanMissionStatus?["sqft"]) ?? areaCleaned;
                battery = toInt(state["batPct"]) ?? battery;
                // This is true only once both a mission block and a battery level have appeared
                // somewhere in the merged state. It does not depend on this one message alone.
                hasFullState = cleanMissionStatus is { } && state["batPct"] is { };
      
                string reportedName = str(state["name"]);
                // A reported name is used only when discovery supplied none, so a name assigned
                // through setInfo always wins.
                if (reportedName.Length > 0 && info.name.Length == 0) {
                    Name = reportedName;
                }
                string firmware = str(state["softwareVer"]);
                if (firmware.Length > 0) {
                    FirmwareVersion = firmware;
                }
                string sku = str(state["sku"]);
                // A changed SKU re-selects the model description. It also writes the new SKU back
                // into info so that later messages with the same SKU do not repeat the lookup.
                if (sku.Length > 0 && sku != info.sku) {
                    info.sku = sku;
                    model = RoombaModels.find(sku);
                    Model = model.ToString();
                }

                // A missing error field counts as zero, and zero means no error. An alert is
                // raised only when the code changes to a new nonzero value, so a repeated report
                // of the same error is not re-alerted.
                int nextError = toInt(cleanMissionStatus?["error"]).GetValueOrDefault();
                if (nextError != cleanError) {
                    cleanError = nextError;
                    if (cleanError != 0) {
                        // Codes absent from errorNames fall back to the generic alert name. That
                        // name is always present in alerts, because the constructor adds it.
                        raiseAlert(errorNames.ContainsKey(cleanError) ? titleCase(errorNames[cleanError]) : cOtherError);
                    }
                }
                // Only a real JSON boolean true counts as full. A string "true", a number or a
                // missing bin object all count as not full.
                bool nextBinFull = state["bin"]?["full"]?.Type == JTokenType.Boolean && (bool)state["bin"]?["full"];
                if (nextBinFull != binIsFull) {
                    binIsFull = nextBinFull;
                    // An alert is raised only on the transition to full. Emptying the bin clears
                    // the flag silently.
                    if (nextBinFull) {
                        raiseAlert(cBinFull);
                    }
                }
                describeExtras();
                lastSeen = DateTime.Now;
                // Any report, even one without a full state, marks the robot online and refreshes
                // lastSeen.
                isAvailable = true;
                updateStatus();
                // Returns whether the logged summary changed, so any change that ToString does not
                // show is reported as no change.
                return ToString() != before;
            }
        }

        /// <summary>
        /// Consider describing modes and settings discovered as part of a reported state.
        /// </summary>
        void describeExtras() {
            // Each extra mode or setting is added the first time its keys appear in the reported
            // state and is never removed. The Any checks keep repeated reports from adding
            // duplicates.
            if (state["carpetBoost"] is { } && state["vacHigh"] is { }) {
                if (!modes.Any(m => m.id == cSuction)) {
                    modes.Add(new SOLNOTECApplianceMode {
                        id = cSuction,
                        name = "Suction", 
                        choices = new List<string> { cQuiet, cPerformance, cHigh }
                    });
                }
            }
            if (state["twoPass"] is { } && state["openOnly"] is { }) {
                if (!modes.Any(m => m.id == cPasses)) {
                    modes.Add(new SOLNOTECApplianceMode {
                        id = cPasses,
                        name = "Cleaning Passes", 
                        choices = new List<string> { cQuiet, cSingle, cDouble }
                    });
                }
            }
            // Requires an object because the mode reads its nested high and low thresholds.
            if (state["binPause"] is JObject) {
                if (!modes.Any(m => m.id == cBinPause)) {
                    modes.Add(new SOLNOTECApplianceMode {
                        id = cBinPause,
                        name = "Bin Pause", 
                        choices = new List<string> { cPerformance, "Off", "On" }
                    });
                }
            }
            if (state["noAutoPasses"] is { }) {
                if (!settings.Any(m => m.id == cSpray)) {
                    settings.Add(new SOLNOTECApplianceSetting {
                        id = cSpray,
                        name = "Enable Spray"
                    });
                }
            }
            if (state[cEdge] is { }) {
                if (!settings.Any(m => m.id == cEdge)) {
                    settings.Add(new SOLNOTECApplianceSetting {
                        id = cEdge,
                        name = "More Passes"
                    });
                }
            }
            // Any eco key at all is taken as the sign that the evacuate command is supported.
            if (state["eco"] is { }) {
                if (!commands.Any(m => m.id == cEvac)) {
                    commands.Add(new SOLNOTECApplianceCommand {
                        id = cEvac,
                        name = "Evacuate Dirt"
                    });
                }
            }
        }

        /// <summary>
        /// The alert time and name are recorded before the handler runs, so the handler sees them
        /// already updated.
        /// </summary>
        void raiseAlert(string name) {
            lastAlert = name;
            lastAlertTime = DateTime.Now;
            onAlert?.Invoke(this, name);
        }


        void updateStatus() {
            // A cycle name other than empty, idle or evac is taken as a sign of an active mission.
            // Several of the phase tests below depend on it.
            bool inMission = currentCycle.Length > 0 && currentCycle != cIdle && currentCycle != cEvac;
            // These phases count as actual work. Only they set hasRun and enable Pause, and they
            // keep Evacuate disabled.
            bool isCleaningOrEmptying = currentPhase == "cleaning" || currentPhase == "run" || currentPhase == cResume || currentPhase == "evacuating";
            bool isMoving = isCleaningOrEmptying || currentPhase == "hmMidMision" || currentPhase == "waiting" || currentPhase == "spotClean" || currentPhase == cDock
                || inMission && (currentPhase == "charge" || currentPhase == cCleaning || currentPhase == cEvac);
            if (!isAvailable) {
                status = SOLNOTECApplianceStatus.offline;
            } else if (currentPhase == cPause || currentPhase == "hmPostMsn" || currentPhase == "scheduleWait" || currentPhase == cStop && inMission) {
                status = SOLNOTECApplianceStatus.paused;
            } else if (isMoving) {
                status = SOLNOTECApplianceStatus.running;
                // hasRun stays set once real cleaning or emptying has been seen. It turns a later
                // idle phase into finished until setStart clears it.
                hasRun |= isCleaningOrEmptying;
            } else if (hasRun) {
                status = SOLNOTECApplianceStatus.finished;
            } else if (currentPhase.Length == 0) {
                status = SOLNOTECApplianceStatus.unknown;
            } else {
                status = SOLNOTECApplianceStatus.idle;
            }
            // Unmapped phase strings are shown as they arrive, so new firmware phases still appear
            // in the status text.
            string statePhase = phaseNames.TryGetValue(currentPhase, out string given) ? given : currentPhase;
            // These overrides run in order after the table lookup. A later match replaces an
            // earlier one, so a start cycle during active work always reads as cleaning.
            if (currentPhase == "charge" && inMission) {
                statePhase = cCleaning;
            }
            if (currentPhase == cStop && inMission) {
                statePhase = cPaused;
            }
            if (currentCycle == "evacuating" && isCleaningOrEmptying) {
                statePhase = cEmptying;
            }
            if (currentCycle == cStart && isCleaningOrEmptying) {
                statePhase = cCleaning;
            }
            // Unknown error codes still show their number, for example "Charging: Error 250".
            statusText = cleanError == 0 ? statePhase : errorNames.TryGetValue(cleanError, out given) ? statePhase + ": " + titleCase(given) : string.Format("{0}: Error {1}", statePhase, cleanError);

            hasCycle = true;
            cycle = currentCycle == "evacuating" ? "Emptying"
                  : currentCycle == cStart    ? cCleaning
                  : currentCycle == "stop"     ? cDocked
                  : inMission            ? cRunning
                  : string.Empty;

            // Start stays enabled while paused, because setStart sends resume in that case.
            canStart = isAvailable && status != SOLNOTECApplianceStatus.running;
            canStop  = isAvailable && (status == SOLNOTECApplianceStatus.running || status == SOLNOTECApplianceStatus.paused);
            canControl = isAvailable;
            foreach (SOLNOTECApplianceCommand command in commands) {
                switch (command.id) {
                case cPause:
                    command.enabled = status == SOLNOTECApplianceStatus.running && isCleaningOrEmptying;
                    break;
                case cResume:
                    command.enabled = status == SOLNOTECApplianceStatus.paused;
                    break;
                case cEvac:
                    command.enabled = isAvailable && !isCleaningOrEmptying;
                    break;
                default:
                    command.enabled = isAvailable;
                    break;
                }
            }
            foreach (SOLNOTECApplianceMode mode in modes) {
                switch (mode.id) {
                case cSuction:
                    // The suction mode is derived from two booleans. carpetBoost takes precedence
                    // over vacHigh, and if neither is true the value is the performance choice.
                    // setMode sends the matching pairs.
                    mode.value = isTrue("carpetBoost") ? cQuiet : isTrue("vacHigh") ? cHigh : cPerformance;
                    break;
                case cPasses:
                    // Without twoPass the value is the first choice regardless of openOnly.
                    // twoPass and openOnly together give the double-pass choice.
                    mode.value = !isTrue("twoPass") ? cQuiet : isTrue("openOnly") ? cDouble : cSingle;
                    break;
                case cBinPause:
                    // The high threshold is preferred, then low, then zero. Values 1, 2 and 3
                    // match the levels setMode sends for the three choices, and any other value
                    // shows as blank.
                    int threshold = toInt(state["binPause"]?["high"]) ?? toInt(state["binPause"]?["low"]).GetValueOrDefault();
                    mode.value = threshold == 3 ? "On" : threshold == 2 ? "Off" : threshold == 1 ? cPerformance : string.Empty;
                    break;
                }
                mode.enabled = isAvailable;
            }
            foreach (SOLNOTECApplianceSetting setting in settings) {
                // The spray setting is stored inverted as noAutoPasses, so its switch reads the
                // negation. Every other setting reads the boolean whose key equals its id.
                setting.isOn = setting.id == cSpray ? !isTrue("noAutoPasses") : isTrue(setting.id);
                setting.enabled = isAvailable;
            }
            List<string> all = new List<string>();
            // A battery level of zero is omitted, because zero is also the value before any report
            // arrives.
            if (battery > 0) {
                all.Add($"{battery}% Battery");
            }
            if (state["bin"] is JObject bin) {
                // Only an explicit present=false shows Empty. A missing present field falls
                // through to the full flag.
                all.Add("Cleaning Solution: " + (bin["present"] is { Type: JTokenType.Boolean } && !(bool)bin["present"] ? "Empty" : binIsFull ? "Full" : "OK"));
            }
            if (toInt(state["mistPadID"]) is int pad) {
                all.Add($"Pad ID {pad}");
            }
            if (minutesCleaned > 0) {
                // One square metre is 10.7639 square feet, so 500 square feet shows as 46.5 square
                // metres.
                all.Add(areaCleaned > 0 ? $"{areaCleaned} square feet, {Math.Round((double)areaCleaned / 10.7639, 1)} square metres, {minutesCleaned} minutes" : $"{minutesCleaned} minutes");
            }
            all.Add($"Configured for {model}");
            details = all;
        }

        bool isTrue(string key) {
          JToken token = state[key];
          return token is { Type: JTokenType.Boolean } && (bool)token;
        }

        /// <summary>
        /// Merges changes into target recursively. Where both sides hold an object under the same
        /// name, the merge descends into it. Any other value, including arrays and nulls, replaces
        /// what target held. Values are deep-cloned so later edits to the incoming message cannot
        /// reach the stored state.
        /// </summary>
        static void merge(JObject target, JObject changes) {
            foreach (JProperty child in changes.Properties()) {
                // Both sides must be objects to descend. If an object arrives where a scalar used
                // to be, or the reverse, the new value simply overwrites the old one.
                if (target[child.Name] is JObject existing && child.Value is JObject incoming) {
                    merge(existing, incoming);
                    continue;
                }
                target[child.Name] = child.Value.DeepClone();
            }
        }

        static string str(JToken token) {
            return RoombaDiscovery.str(token);
        }

        /// <summary>
        /// Converts numbers or numeric strings to an int, rounding half to even as Math.Round does
        /// by default: 2.5 becomes 2 and 3.5 becomes 4. It returns null for a missing token, a
        /// boolean, an object or unparsable text, which lets callers use ?? to keep their previous
        /// value.
        /// </summary>
        static int? toInt(JToken token) {
            double d;
            if (token == null) {
                return null;
            }
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) {
                // Parsing the JSON text under the invariant culture keeps a decimal point from
                // being misread on systems whose locale uses a comma.
                if (!double.TryParse(token.ToString(Newtonsoft.Json.Formatting.None), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) {
                    return null;
                }
                return (int)Math.Round(d);
            }
            double num;
            if (token.Type != JTokenType.String || !double.TryParse((string)token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out num)) {
                return null;
            }
            return (int)Math.Round(num);
        }

        /// <summary>
        /// Capitalises the first word and every word not in minorWords, lower-cases minor words
        /// after the first, and capitalises each hyphen-separated part. For example, "Stuck near a
        /// cliff" becomes "Stuck near a Cliff". Splitting on a single space means a double space
        /// yields an empty word, and s[0] would throw on it.
        /// </summary>
        static string titleCase(string text) {
            string[] words = text.Split(new char[] { ' ' });
            for (int i = 0; i < words.Length; i++) {
                if (i <= 0) {
                    words[i] = string.Join("-", words[i].Split(new char[] { '-' }).Select(s => char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant()));
                } else if (minorWords.Contains(words[i].ToLowerInvariant())) {
                    words[i] = words[i].ToLowerInvariant();
                } else {
                    words[i] = string.Join("-", words[i].Split(new char[] { '-' }).Select(s => char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant()));
                }
            }
            return string.Join(" ", words);
        }


        /// <summary>
        /// Run the vacuum.
        /// </summary>
        public override void setStart() {
            onConsole?.Invoke("Roomba: " + Name + " executing start command...");
            // While paused, Start resumes the mission instead of starting a new one, and hasRun
            // stays set.
            if (status == SOLNOTECApplianceStatus.paused) {
                transmit(cResume);
                return;
            }
            // Clearing hasRun here means a new mission is not shown as finished until it has
            // actually cleaned.
            hasRun = false;
            transmit(cClean);
        }

        /// <summary>
        /// Stop the vacuum.
        /// </summary>
        public override void setStop() {
            onConsole?.Invoke("Roomba: " + Name + " executing stop command...");
            transmit(cStop);
        }
        
        /// <summary>
        /// Execute an ancillary command by invoking any MQTT publication in the parent.
        /// </summary>
        /// <param name="id">
        /// Identifies the named action to attempt, which is either a top-level command on
        /// the robot itself, or a command to RoombaNet, which may produce one or more MQTT
        /// publications.
        /// </param>
        public override void setCommand(string id) {
            onConsole?.Invoke("Roomba: " + Name + " executing generic command: " + id);
            // Unknown ids are ignored without a log entry beyond the line above.
            switch(id) {
            case cPause:
                transmit(cPause);
                break;
            case cResume:
                transmit(cResume);
                break;
            case cEvac:
                transmit(cEvac);
                break;
            case cLocate:
                transmit(cLocate);
                break;
            case cDock:
                transmit(cDock);
                break;
            }
        }

        /// <summary>
        /// Adjust a configuration element if possible.
        /// </summary>
        /// <param name="id">
        /// Identifies the choice to adjust.
        /// </param>
        /// <param name="choice">
        /// Identifies the value to set.
        /// </param>
        public override void setMode(string id, string choice) {
            onConsole?.Invoke("Roomba: " + Name + " setting " + id + " " + choice);
            switch(id) {
            case cSuction:
                if (choice == cQuiet) {
                    transmitSettings(new JObject { { "carpetBoost", true }, { "vacHigh", false }});
                } else if (choice == cHigh) {
                    transmitSettings(new JObject { { "carpetBoost", false }, { "vacHigh", true }});
                } else if (choice == cPerformance) {
                    transmitSettings(new JObject { { "carpetBoost", false }, { "vacHigh", false }});
                }
                break;
            case cPasses:
                if (choice == cQuiet) {
                    transmitSettings(new JObject { { "twoPass", false }, { "openOnly", false }});
                } else if (choice == cSingle) {
                    transmitSettings(new JObject { { "twoPass", true }, { "openOnly", false }});
                } else if (choice == cDouble) {
                    transmitSettings(new JObject { { "twoPass", true }, { "openOnly", true }});
                }
                break;
            case cBinPause:
                // Level 0 means an unrecognised choice, and nothing is sent for it.
                int level = choice == cPerformance ? 1 : choice == "Off" ? 2 : choice == "On" ? 3 : 0;
                if (level > 0) {
                    transmitSettings(new JObject { { "binPause", new JObject { { "high", level }, { "low", level }}}});
                }
                break;
            }
        }

        /// <summary>
        /// Set up to do something extra when operating the vacuum.
        /// </summary>
        /// <param name="id">
        /// Identifies the setting to change.
        /// </param>
        /// <param name="on">
        /// Whether to enable or disable it (the meanings very by identifier).
        /// </param>
        public override void setSetting(string id, bool on) {
            onConsole?.Invoke(string.Format("Roomba: {0} setting {1} to {2}...", Name, id, on));
            switch (id) {
            case cSpray:
                transmitSettings(new JObject { { "noAutoPasses", !on } });
                break;
            case cEdge:
                transmitSettings(new JObject { { cEdge, on } });
                break;
            }
        }
        
        void transmit(string command) {
            onConsole?.Invoke("Roomba: " + Name + " transmitting " + command);
            // A missing handler counts as failure, so a command sent before RoombaNet installs
            // sendCommand is only logged.
            if (!(sendCommand?.Invoke(command) ?? false)) {
                onConsole?.Invoke("Roomba: " + Name + " failed to transmit " + command);
            }
        }
        
        void transmitSettings(JObject changes) {
            // As with commands, a missing handler is treated as failure and only logged.
            if (!(sendSettings?.Invoke(changes) ?? false)) {
                onConsole?.Invoke("Roomba: " + Name + " failed to transmit setting changes");
            }
        }

        /// <summary>
        /// Describe the mutable state for logging purposes.
        /// </summary>
        /// <returns>a human-friendly status</returns>
        public override string ToString() {
            return string.Format("{{ Name: \"{0}\"; Status: \"{1}\"; State: \"{2}\"; Phase: \"{3}\"; Battery: {4}; CleanError: {5}; BinFull: {6}; Modes: \"{7}\"; Settings: \"{8}\"; Details: \"{9}\"; IsAvailable: {10} }}", 
                Name,
                statusText,
                currentPhase,
                currentCycle,
                battery,
                cleanError,
                binIsFull,
                string.Join(", ", modes.Select(m => ($"{m.name}-{m.value}").Replace(" ", "-"))),
                string.Join(", ", settings.Select(m => ($"{m.name}-{m.isOn}").Replace(" ", "-"))),
                string.Join(", ", details),
                isAvailable
            );
        }
    }
}
