// The example program (the start): it plays the host's part -- the control processor that creates the driver, hands in the owner of
// the page list, and relays typed commands.
//   SOLNOTEC.Roomba.Example CLOUD EMAIL PASSWORD ROBOTPORT SAVEDFILE [ADDRESS ...] [-v]
using System;
using System.IO;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.Example
{
    /// <summary>The page list's owner: prints each page shown or hidden</summary>
    class PrintingOwner : ICPLLCOwner
    {
        public void setVisible(string coverType, uint join, string name, bool visible)
        {
            Console.WriteLine($"{coverType} {name} (join {join}) {(visible ? "shown" : "hidden")}");
        }
    }

    static class Program
    {
        const string usage = "commands: list | start N | stop N | command N ID | mode N ID CHOICE | setting N ID on|off | page NAME | quit  (N: a robot's name or blid)";

        static int Main(string[] args)
        {
            // The -v flag may appear anywhere, so it is taken out before the positional arguments
            // are counted and indexed, keeping args[0] to args[4] fixed.
            bool verbose = args.Contains("-v");
            args = args.Where(arg => arg != "-v").ToArray();
            // Five positional arguments are needed; with fewer, the usage goes to standard error
            // and the exit code is 2.
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: SOLNOTEC.Roomba.Example CLOUD EMAIL PASSWORD ROBOTPORT SAVEDFILE [ADDRESS ...] [-v]");
                return 2;
            }
            // The saved file is read once, before Link, and the onToken callback below overwrites
            // it with each token the driver reports.
            string savedFile = args[4];

            // int.Parse throws on a non-numeric port, which ends the program before any callbacks
            // are hooked.
            SOLNOTECRoomba roomba = new SOLNOTECRoomba() { cloudAddress = args[0], robotPort = int.Parse(args[3]) };
            roomba.onError = text => Console.WriteLine("error: " + text);
            roomba.onInvalidLogin = () => Console.WriteLine("invalid login");
            roomba.onAdd = device => Console.WriteLine("added: " + device);
            roomba.onUpdate = device => Console.WriteLine("updated: " + device);
            roomba.onAlert = (device, text) => Console.WriteLine("alert: " + text + " " + device);
            roomba.onToken = text => File.WriteAllText(savedFile, text);
            // Without -v the driver is given no console logger, so only the callbacks above print.
            if (verbose) roomba.setConsole(Console.WriteLine);

            CPLLCSDKDeviceListInterlock pages = new CPLLCSDKDeviceListInterlock(new PrintingOwner(), new SOLNOTECListButtonsDevice("pages", "subpage"), "Page", 3);

            // checkLogin returns a nullable bool, so three results are printed: true, false or
            // null.
            bool? login = roomba.checkLogin(args[1], args[2]);
            Console.WriteLine("login: " + (login == null ? "null" : login.Value ? "true" : "false"));
            // Arguments after the fifth are passed as addresses, and a missing saved file is
            // passed as an empty string.
            roomba.Link(args[1], args[2], args.Skip(5), File.Exists(savedFile) ? File.ReadAllText(savedFile) : string.Empty);
            Console.WriteLine(usage);

            // The loop ends at end of input, when ReadLine returns null, or on "quit" with any
            // surrounding spaces.
            for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
            {
                // Empty entries are dropped, so "start   Kitchen" still yields two words.
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 1 && words[0] == "list")
                {
                    foreach (RoombaVacuum device in roomba.Devices.Values.ToList()) Console.WriteLine(device.blid + " " + device);
                    continue;
                }
                if (words.Length == 2 && words[0] == "page")
                {
                    pages.setMode(words[1]);
                    Console.WriteLine("current page: " + pages.Current);
                    continue;
                }
                // Each verb must have its exact word count, and && binds tighter than ||; for
                // example, "setting 1 ID yes" fails because the fourth word must be on or off.
                bool known = words.Length == 2 && (words[0] == "start" || words[0] == "stop") || words.Length == 3 && words[0] == "command"
                    || words.Length == 4 && (words[0] == "mode" || words[0] == "setting" && (words[3] == "on" || words[3] == "off"));
                if (!known)
                {
                    Console.WriteLine(usage);
                    continue;
                }
                // A robot matches by display name or blid, and when two robots match, the first in
                // the list is used.
                RoombaVacuum robot = roomba.Devices.Values.ToList().FirstOrDefault(device => device.Name == words[1] || device.blid == words[1]);
                if (robot == null) Console.WriteLine("no such robot");
                else if (words[0] == "start") robot.setStart();
                else if (words[0] == "stop") robot.setStop();
                else if (words[0] == "command") robot.setCommand(words[2]);
                else if (words[0] == "mode") robot.setMode(words[2], words[3]);
                else robot.setSetting(words[2], words[3] == "on");
            }

            roomba.Dispose();
            return 0;
        }
    }
}
