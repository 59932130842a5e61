/*
 * Checks RoombaVacuum on its own, with no robot or link behind it. The test class builds one
 * vacuum and replaces its alert and send callbacks with recorders that append to two lists. Each
 * test then feeds robot reports through report and sets controls, and finally compares status,
 * text, details, modes, settings, commands and the recorded strings. xUnit creates a new instance
 * of the class for each test, so every test starts with an offline vacuum and empty lists.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    // A robot's model from its SKU, a robot's reports turned into status and alerts, and the controls turned into commands.
    public class ApplianceTests
    {
        /// <summary>
        /// Alert texts in the order the vacuum raised them; sendsControls and
        /// reportsStatusAlertsAndExtras compare the whole list, so a repeated alert would show up
        /// here as a duplicate.
        /// </summary>
        readonly List<string> alerts = new List<string>();
        readonly List<string> sent = new List<string>();
        readonly RoombaVacuum vacuum;

        public ApplianceTests()
        {
            // Wired as SOLNOTECRoomba.openLink does, with the link replaced by recorders.
            vacuum = new RoombaVacuum(new RoombaRobotInfo { blid = "B1", name = "Kitchen", sku = "i755020", ip = "127.0.0.1", firmware = "1.0" });
            vacuum.onAlert = (d, text) => alerts.Add(text);
            // Returning true tells the vacuum that the command went out, so it never sees a failed
            // send.
            vacuum.sendCommand = c => { sent.Add(c); return true; };
            // Settings are recorded as compact JSON, so assertions can compare exact text such as
            // {"carpetBoost":false,"vacHigh":true}.
            vacuum.sendSettings = s => { sent.Add(s.ToString(Formatting.None)); return true; };
        }

        /// <summary>
        /// Newtonsoft parses unquoted property names and single-quoted strings, which keeps the
        /// report literals below short.
        /// </summary>
        void report(string json) => vacuum.apply(JObject.Parse(json));

        [Fact]
        public void modelFromTheSku()
        {
            // Created from discovery as SOLNOTECRoomba.openLink does; model names are hidden strings, so only isMop and the fallback show.
            RoombaVacuum robot(string sku) => new RoombaVacuum(new RoombaRobotInfo { blid = "B2", name = "", sku = sku, ip = "127.0.0.1", firmware = "1.0" });
            // The SKU alone decides the type: "m611220" must give a floor cleaning robot and
            // "i755020" a vacuum cleaner.
            Assert.Equal(SOLNOTECApplianceDevice.cFloorCleaningRobot, robot("m611220").applianceType);
            Assert.Equal(SOLNOTECApplianceDevice.cVacuumCleaner, robot("i755020").applianceType);
            // An unknown SKU still gives a name, and that name must end with the SKU itself.
            Assert.EndsWith("Z123", robot("Z123").Name);
        }

        [Fact]
        public void reportsStatusAlertsAndExtras()
        {
            // With no cycle, phase charge and no earlier mission, the robot counts as idle and not
            // finished. This first report carries mission, battery and bin, which is enough for
            // hasFullState.
            report("{cleanMissionStatus:{cycle:'none',phase:'charge',error:0},batPct:100,bin:{present:true,full:false}}");
            Assert.Equal(SOLNOTECApplianceStatus.idle, vacuum.status);
            Assert.Equal("Charging", vacuum.statusText);
            Assert.True(vacuum.hasFullState);

            // A running mission with area, time and the cleaning preferences; each field below is
            // checked against what this one report should produce.
            report("{cleanMissionStatus:{cycle:'clean',phase:'run',mssnM:20,sqft:500},batPct:80,carpetBoost:false,vacHigh:true,"
                 + "twoPass:true,openOnly:false,binPause:{high:3,low:1},noAutoPasses:false,edge:true,eco:1}");
            Assert.Equal(SOLNOTECApplianceStatus.running, vacuum.status);
            Assert.Equal("Cleaning", vacuum.statusText);
            Assert.Contains("80% Battery", vacuum.details);
            // sqft 500 and mssnM 20 must end up in one detail line that starts with the area and
            // ends with the minutes.
            Assert.Contains(vacuum.details, d => d.StartsWith("500 square feet") && d.EndsWith("20 minutes"));
            // The modes must report the values High, Single and On, in the order the vacuum lists
            // its modes.
            Assert.Equal("High Single On", string.Join(" ", vacuum.modes.Select(m => m.value)));
            Assert.True(vacuum.settings.Single(s => s.id == RoombaVacuum.cSpray).isOn);
            Assert.True(vacuum.settings.Single(s => s.id == RoombaVacuum.cEdge).isOn);
            // While the robot runs, the evacuate command must be disabled and pause enabled.
            Assert.False(vacuum.commands.Single(c => c.id == RoombaVacuum.cEvac).enabled);
            Assert.True(vacuum.commands.Single(c => c.id == RoombaVacuum.cPause).enabled);

            // Partial reports, as robots send them: the mission's other fields are kept.
            report("{cleanMissionStatus:{error:2}}");
            // The same error reported twice must raise only one alert. The cycle 'clean' kept from
            // the earlier report is why the text reads "Cleaning: Main Brush Stuck".
            report("{cleanMissionStatus:{error:2}}");
            Assert.Equal("Cleaning: Main Brush Stuck", vacuum.statusText);
            report("{bin:{full:true}}");
            Assert.Equal(new[] { "Main Brush Stuck", RoombaVacuum.cBinFull }, alerts);
        }

        [Fact]
        public void sendsControls()
        {
            // No report has arrived yet, yet the sent list still expects cClean, cStop and "dock",
            // so these controls go out even while the vacuum shows offline.
            vacuum.setStart();
            vacuum.setStop();
            vacuum.setCommand(RoombaVacuum.cDock);
            // Choosing high suction sends both carpetBoost false and vacHigh true in one settings
            // object.
            vacuum.setMode(RoombaVacuum.cSuction, RoombaVacuum.cHigh);
            vacuum.setSetting(RoombaVacuum.cSpray, true);
            // After a stop with cycle 'clean', or a pause, setStart must send resume instead of a
            // new clean; the last two entries in the expected list check this.
            report("{cleanMissionStatus:{cycle:'clean',phase:'stop'}}");
            vacuum.setStart();
            report("{cleanMissionStatus:{phase:'pause'}}");
            vacuum.setStart();
            Assert.Equal(new[] { RoombaVacuum.cClean, RoombaVacuum.cStop, "dock", "{\"carpetBoost\":false,\"vacHigh\":true}",
                                 "{\"noAutoPasses\":false}", RoombaVacuum.cResume, RoombaVacuum.cResume }, sent);
        }

        [Fact]
        public void offlineUntilReportedAndWhenTheLinkDrops()
        {
            // Until its first report, the vacuum is offline, cannot start and has every command
            // disabled.
            Assert.Equal(SOLNOTECApplianceStatus.offline, vacuum.status);
            Assert.False(vacuum.canStart);
            Assert.All(vacuum.commands, c => Assert.False(c.enabled));
            report("{cleanMissionStatus:{cycle:'clean',phase:'run'}}");
            Assert.True(vacuum.canStop);
            // Losing the link returns the vacuum to offline even after a running report, and so it
            // can no longer stop.
            vacuum.setOnline(false);
            Assert.Equal(SOLNOTECApplianceStatus.offline, vacuum.status);
            Assert.False(vacuum.canStop);
            Assert.All(vacuum.commands, c => Assert.False(c.enabled));
        }

        [Fact]
        public void backOnTheDockAfterCleaningIsFinished()
        {
            report("{cleanMissionStatus:{cycle:'clean',phase:'run'}}");
            report("{cleanMissionStatus:{cycle:'none',phase:'charge'}}");
            Assert.Equal(SOLNOTECApplianceStatus.finished, vacuum.status);
            Assert.Equal("Charging", vacuum.statusText);
        }
    }
}
