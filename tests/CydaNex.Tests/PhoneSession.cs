using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Phone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydaNex.Tests
{
    /// <summary>
    /// Starts the app on the phone stand-in with a fresh phone data folder (or a given one).
    /// The app keeps static state, so tests run one at a time.
    /// </summary>
    public static class PhoneSession
    {
        public static string NewDataFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cydanex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static async Task<(PhoneHost host, Screen screen)> Start(string dataFolder = null, string denyPermissions = null, bool locationOff = false)
        {
            Environment.SetEnvironmentVariable("PHONE_DATA", dataFolder ?? NewDataFolder());
            Environment.SetEnvironmentVariable("PHONE_STORAGE", null);
            Environment.SetEnvironmentVariable("PHONE_DENY_PERMISSIONS", denyPermissions);
            Environment.SetEnvironmentVariable("PHONE_LOCATION_OFF", locationOff ? "1" : null);
            var host = new PhoneHost();
            Screen screen = await host.Start();
            return (host, screen);
        }

        public static string DataFolder => Environment.GetEnvironmentVariable("PHONE_DATA");

        /// <summary>
        /// The number of the first screen line that holds the text.
        /// </summary>
        public static int LineNumber(string screen, string text)
        {
            string line = screen.Split('\n').First(l => l.Contains(text) && l.Contains(". "));
            return int.Parse(line.Substring(0, line.IndexOf('.')).Trim());
        }

        public static string StorageFolder => Path.Combine(DataFolder, "storage", "PelsaDex");
    }
}
