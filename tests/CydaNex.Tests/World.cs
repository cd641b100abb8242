using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using PelsaDexDevice;
using Phone;

namespace CydaNex.Tests
{
    /// <summary>
    /// What a test runs the app against: the simulated unit on a free loopback port, the web
    /// services when asked for, and the phone with a fresh data folder.
    /// </summary>
    public sealed class World : IAsyncDisposable
    {
        public UnitSimulator Unit { get; private set; }
        public WebApplication Web { get; private set; }
        public string WebAddress { get; private set; }
        public PhoneHost Host { get; private set; }
        public Screen Screen { get; private set; }

        public static async Task<World> Start(Action<DeviceData> changeData = null, bool web = false, string radio = "both")
        {
            var world = new World();
            world.Unit = new UnitSimulator(Path.Combine(AppContext.BaseDirectory, "sample-data.json"), TextWriter.Null);
            changeData?.Invoke(world.Unit.Data);
            world.Unit.Start(0);
            Environment.SetEnvironmentVariable("PELSADEX_PORT", world.Unit.Port.ToString());
            Environment.SetEnvironmentVariable("PELSADEX_RADIO", radio);
            Environment.SetEnvironmentVariable("PHONE_DATA", PhoneSession.NewDataFolder());
            // The survey database (in the phone's app data folder) and the survey state start
            // anew, as after a fresh install.
            typeof(PelsadexDatabase).GetField("_instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            SurveyModeHelper.IsInProgress = false;
            if (web)
            {
                world.Web = WebServices.Server.Build(new[] { "--urls=http://127.0.0.1:0", "--DataGate:DataDir=" + Path.Combine(PhoneSession.DataFolder, "server") });
                await world.Web.StartAsync();
                world.WebAddress = world.Web.Urls.First();
            }
            // The map services are always on this machine: the web services, or a closed port.
            CydaNex.Helpers.Settings.MapServicesUrl = world.WebAddress ?? "http://127.0.0.1:1";
            (world.Host, world.Screen) = await PhoneSession.Start(PhoneSession.DataFolder);
            await world.Screen.WaitFor("Privacy notice");
            await world.Screen.Command("answer Accept");
            return world;
        }

        /// <summary>
        /// Connects from the home page to the unit: Connect, wait for the scan, pick the unit's
        /// row, Connect; returns the screen after the app went back home.
        /// </summary>
        public async Task<string> Connect()
        {
            await Tap("row: Connect");
            await Screen.WaitFor("row: " + Unit.Data.Device.Name);
            await Screen.WaitForGone("-- dialog: Scanning", 20000);
            await Tap("row: " + Unit.Data.Device.Name);
            await Tap("button: Connect");
            return await Screen.WaitFor("row: Device info", 30000);
        }

        public async Task Tap(string line)
        {
            string screen = await Screen.Render();
            string error = await Screen.Command("tap " + PhoneSession.LineNumber(screen, line));
            if (error != null)
            {
                throw new InvalidOperationException(error + "\n" + screen);
            }
        }

        public static async Task Until(Func<bool> condition, int timeoutMs = 15000)
        {
            for (int waited = 0; !condition(); waited += 100)
            {
                Xunit.Assert.True(waited < timeoutMs, "timed out");
                await Task.Delay(100);
            }
        }

        public async ValueTask DisposeAsync()
        {
            Unit.Stop();
            if (Web != null)
            {
                await Web.StopAsync();
            }
            await Task.Delay(500);
        }
    }
}
