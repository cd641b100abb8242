// The phone stand-in's console: starts the app and prints its screen whenever it changes; reads
// commands from standard input:
//   tap N          touch line N (button, toolbar item, list row, switch, tappable label)
//   row N          the same, for a list row
//   type N TEXT    put TEXT into the entry on line N
//   answer TEXT    answer the open alert, action sheet or dialog with the button TEXT
//   back           the back button
//   sleep, resume  send the app to the background and bring it back
//   quit           stop
// An empty line prints the screen again.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Phone
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // The phone's settings point the app's map services at this machine: MAP_SERVICES_URL,
            // or the web services' port.
            CydaNex.Helpers.Settings.MapServicesUrl = Environment.GetEnvironmentVariable("MAP_SERVICES_URL")
                ?? "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("WEBSERVICES_PORT") ?? "5080");
            var host = new PhoneHost();
            Screen screen = await host.Start();
            string shown = await screen.Render();
            Console.Write(shown);
            var watcher = new Timer(async _ =>
            {
                string now = await screen.Render();
                if (now != shown)
                {
                    shown = now;
                    Console.Write(now);
                }
            }, null, 500, 500);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string command = line.Trim().ToLowerInvariant();
                if (command == "quit")
                {
                    break;
                }
                string error = command == "sleep" ? await Run(host.Sleep) : command == "resume" ? await Run(host.Resume) : await screen.Command(line);
                if (error != null)
                {
                    Console.WriteLine("? " + error);
                }
                shown = await screen.Render();
                Console.Write(shown);
            }
            watcher.Dispose();
            Environment.Exit(0);
        }

        static async Task<string> Run(Func<Task> action)
        {
            await action();
            return null;
        }
    }
}
