// Stand-in for the PelsaDex measuring unit: console wrapper around UnitSimulator.
//
// Usage: PelsaDexDevice [data-file.json] [--port N]
//   data file: first argument, default sample-data.json beside the executable (or in the current folder)
//   port: --port N, else the environment variable PELSADEX_PORT, else 47100 (127.0.0.1 only)
//   device name: the environment variable PELSADEX_NAME, when set, replaces the data file's name
//
// Commands typed on stdin (the unit's own requests are sent after a quiet gap on the link):
//   position [flags]   send 0x09 position request (flags 1 = with address, the default; 0 = short form)
//   confirm            send 0x09 0x02: the app asks the user to confirm the position it sent
//   bitmap             send 0x43 bitmap request: the app answers with 0xC3 packets of the address bitmap
//   data [i] [leak] [filtering]
//                      send 0x41 survey data ready for measurement i (default 0); leak state default from
//                      the data file; filtering 1 (default) makes the app download the recording
//   normal             send 0xC0 mode report: back to normal mode (ends the app's survey)
//   mute code [count]  leave the app's next count (default 1) requests with this code (hex) unanswered
//   drop               close the current connection and refuse new ones
//   return             accept connections again
//   status             print the unit's state (mode, clock, positions and bitmap received)
//   help               list the commands
//   quit               stop and exit
using System;
using System.IO;
using System.Threading;

namespace PelsaDexDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dataFile = null;
            int port = int.TryParse(Environment.GetEnvironmentVariable("PELSADEX_PORT"), out int envPort) ? envPort : 47100;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length)
                {
                    port = int.Parse(args[++i]);
                }
                else if (dataFile == null)
                {
                    dataFile = args[i];
                }
            }
            if (dataFile == null)
            {
                dataFile = Path.Combine(AppContext.BaseDirectory, "sample-data.json");
                if (!File.Exists(dataFile))
                {
                    dataFile = "sample-data.json";
                }
            }

            var simulator = new UnitSimulator(dataFile);
            string name = Environment.GetEnvironmentVariable("PELSADEX_NAME");
            if (!string.IsNullOrEmpty(name))
            {
                simulator.Data.Device.Name = name;
            }
            simulator.Start(port);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string reply = simulator.Command(line.Trim());
                if (reply.Length > 0)
                {
                    Console.WriteLine(reply);
                }
                if (line.Trim() == "quit")
                {
                    return 0;
                }
            }
            // Without a console (stdin closed) the unit runs until it is stopped.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
