using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass {
    /// <summary>
    /// Running state of an appliance.
    /// </summary>
    public enum SOLNOTECApplianceStatus {
        /// <summary>Nothing is known yet.</summary>
        unknown,
        /// <summary>The appliance cannot be reached.</summary>
        offline,
        /// <summary>The appliance is ready and doing nothing.</summary>
        idle,
        /// <summary>The appliance is at work.</summary>
        running,
        /// <summary>The appliance stopped part way through its work.</summary>
        paused,
        /// <summary>The appliance has done its work.</summary>
        finished
    }

    /// <summary>
    /// An extra command an appliance offers beyond start and stop.
    /// </summary>
    public class SOLNOTECApplianceCommand {
        /// <summary>Identifies the command to the device.</summary>
        public string id { get; set; } = string.Empty;
        /// <summary>Names the command for display.</summary>
        public string name { get; set; } = string.Empty;
        /// <summary>Whether the command can be given now.</summary>
        public bool enabled { get; set; }
    }

    /// <summary>
    /// An extra setting an appliance offers as a choice among several values.
    /// </summary>
    public class SOLNOTECApplianceMode {
        /// <summary>Identifies the mode to the device.</summary>
        public string id { get; set; } = string.Empty;
        /// <summary>Names the mode for display.</summary>
        public string name { get; set; } = string.Empty;
        /// <summary>The values that can be chosen.</summary>
        public List<string> choices { get; set; } = new List<string>();
        /// <summary>The value chosen now.</summary>
        public string value { get; set; } = string.Empty;
        /// <summary>Whether the mode can be changed now.</summary>
        public bool enabled { get; set; }
    }

    /// <summary>
    /// An extra setting an appliance offers as a switch.
    /// </summary>
    public class SOLNOTECApplianceSetting {
        /// <summary>Identifies the setting to the device.</summary>
        public string id { get; set; } = string.Empty;
        /// <summary>Names the setting for display.</summary>
        public string name { get; set; } = string.Empty;
        /// <summary>Whether the switch is on.</summary>
        public bool isOn { get; set; }
        /// <summary>Whether the switch can be changed now.</summary>
        public bool enabled { get; set; }
    }

    /// <summary>
    /// An appliance as the control layer shows it: who it is, what it is doing, its alerts, and the
    /// commands, modes and settings it offers.
    /// </summary>
    public abstract class SOLNOTECApplianceDevice {
        /// <summary>Cycle reported by a robot with no mission under way.</summary>
        public const string cIdle             = "none";
        /// <summary>Cycle reported by a robot on a cleaning mission.</summary>
        public const string cStart            = "clean";
        /// <summary>Command that starts a cleaning mission.</summary>
        public const string cClean            = "clean";
        /// <summary>Command, and phase, that stops a mission.</summary>
        public const string cStop             = "stop";
        /// <summary>Shown while charging.</summary>
        public const string cCharging         = "Charging";
        /// <summary>Shown while cleaning.</summary>
        public const string cCleaning         = "Cleaning";
        /// <summary>Shown once charged.</summary>
        public const string cCharged          = "Charged";
        /// <summary>Shown while paused.</summary>
        public const string cPaused           = "Paused";
        /// <summary>Shown while returning to the dock.</summary>
        public const string cReturningToDock  = "Returning to Dock";
        /// <summary>Shown while emptying.</summary>
        public const string cEmptying         = "Emptying";
        /// <summary>Shown while docked.</summary>
        public const string cDocked           = "Docked";
        /// <summary>Shown while running.</summary>
        public const string cRunning          = "Running";
        /// <summary>A quiet (low power) choice.</summary>
        public const string cQuiet            = "Quiet";
        /// <summary>A high power choice.</summary>
        public const string cHigh             = "High";
        /// <summary>A performance (automatic) choice.</summary>
        public const string cPerformance      = "Performance";
        /// <summary>A single pass choice.</summary>
        public const string cSingle           = "Single";
        /// <summary>A double pass choice.</summary>
        public const string cDouble           = "Double";
        /// <summary>Appliance type of a vacuum cleaner.</summary>
        public const string cVacuumCleaner    = "Vacuum Cleaner";
        /// <summary>Appliance type of a floor cleaning robot.</summary>
        public const string cFloorCleaningRobot = "Floor Cleaning Robot";

        /// <summary>Console logger.</summary>
        public Action<string>            onConsole;
        /// <summary>Exception logger.</summary>
        public Action<string, Exception> onException;

        /// <summary>Unique id of the device.</summary>
        public string   ID              { get; protected set; } = string.Empty;
        /// <summary>Display name of the device.</summary>
        public string   Name            { get; protected set; } = string.Empty;
        /// <summary>Who made the device.</summary>
        public string   Manufacturer    { get; protected set; } = string.Empty;
        /// <summary>The device's model.</summary>
        public string   Model           { get; protected set; } = string.Empty;
        /// <summary>The device's serial number.</summary>
        public string   SerialNumber    { get; protected set; } = string.Empty;
        /// <summary>The device's firmware version.</summary>
        public string   FirmwareVersion { get; protected set; } = string.Empty;
        /// <summary>The device's network address.</summary>
        public string   Address         { get; protected set; } = string.Empty;
        /// <summary>What kind of appliance the device is.</summary>
        public string   applianceType   { get; protected set; } = string.Empty;
        /// <summary>Whether the device can be reached.</summary>
        public bool     isAvailable     { get; protected set; }
        /// <summary>The running state.</summary>
        public SOLNOTECApplianceStatus status { get; protected set; }
        /// <summary>The running state as text.</summary>
        public string   statusText      { get; protected set; } = string.Empty;
        /// <summary>Whether the device reports a cycle.</summary>
        public bool     hasCycle        { get; protected set; }
        /// <summary>The cycle under way.</summary>
        public string   cycle           { get; protected set; } = string.Empty;
        /// <summary>Whether start can be given now.</summary>
        public bool     canStart        { get; protected set; }
        /// <summary>Whether stop can be given now.</summary>
        public bool     canStop         { get; protected set; }
        /// <summary>Whether the device takes commands now.</summary>
        public bool     canControl      { get; protected set; }
        /// <summary>Whether the device has a start command.</summary>
        public bool     hasStart        { get; protected set; }
        /// <summary>Whether the device has a stop command.</summary>
        public bool     hasStop         { get; protected set; }
        /// <summary>When the device last reported.</summary>
        public DateTime lastSeen        { get; protected set; }
        /// <summary>The last alert raised.</summary>
        public string   lastAlert       { get; protected set; } = string.Empty;
        /// <summary>When the last alert was raised.</summary>
        public DateTime lastAlertTime   { get; protected set; }
        /// <summary>Every alert the device may raise.</summary>
        public List<string>                   alerts   { get; protected set; } = new List<string>();
        /// <summary>The extra commands.</summary>
        public List<SOLNOTECApplianceCommand> commands { get; protected set; } = new List<SOLNOTECApplianceCommand>();
        /// <summary>The extra modes.</summary>
        public List<SOLNOTECApplianceMode>    modes    { get; protected set; } = new List<SOLNOTECApplianceMode>();
        /// <summary>The extra settings.</summary>
        public List<SOLNOTECApplianceSetting> settings { get; protected set; } = new List<SOLNOTECApplianceSetting>();
        /// <summary>Lines describing the device's state.</summary>
        public List<string>                   details  { get; protected set; } = new List<string>();

        /// <summary>
        /// Start the appliance.
        /// </summary>
        public virtual void setStart() {
        }

        /// <summary>
        /// Stop the appliance.
        /// </summary>
        public virtual void setStop() {
        }

        /// <summary>
        /// Give one of the extra commands.
        /// </summary>
        /// <param name="id">the command's id</param>
        public virtual void setCommand(string id) {
        }

        /// <summary>
        /// Choose a value of one of the extra modes.
        /// </summary>
        /// <param name="id">the mode's id</param>
        /// <param name="choice">the value chosen</param>
        public virtual void setMode(string id, string choice) {
        }

        /// <summary>
        /// Switch one of the extra settings.
        /// </summary>
        /// <param name="id">the setting's id</param>
        /// <param name="on">whether to switch it on</param>
        public virtual void setSetting(string id, bool on) {
        }
    }
}
