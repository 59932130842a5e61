// Starts one of the stand-ins for the hosts that the library talks to, and keeps it running until killed:
//   cloud PORT DATAFILE                                          the robot cloud, on 127.0.0.1:PORT
//   robot ADDRESS BLID PASSWORD NAME SKU ROBOTPORT [unsupported]  a robot, on ADDRESS (127.0.0.x)
using System;
using System.Threading;

namespace SOLNOTEC.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            IDisposable host;
            if (args.Length == 3 && args[0] == "cloud")
                host = new CloudStandIn(int.Parse(args[1]), args[2], Console.WriteLine);
            else if ((args.Length == 7 || args.Length == 8 && args[7] == "unsupported") && args[0] == "robot")
                host = new RobotStandIn(args[1], args[2], args[3], args[4], args[5], int.Parse(args[6]), args.Length == 8, Console.WriteLine);
            else
            {
                Console.Error.WriteLine("usage: cloud PORT DATAFILE | robot ADDRESS BLID PASSWORD NAME SKU ROBOTPORT [unsupported]");
                return 2;
            }
            using (host) Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
