using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace CydaNex.Tests
{
    /// <summary>
    /// J16, J17, J23: uploading selected measurements to the DataGate, logging in to it, and the
    /// Settings page.
    /// </summary>
    public class DataGateTests
    {
        [Fact]
        public async Task UploadSendsTheSurveyWithItsRecordingsAndOffersTheReportWhenTheServerIsDown()
        {
            // await using disposes the world when the test ends, also when an assert fails.
            await using var world = await World.Start(GiveEveryMeasurementAPosition, web: true);
            // Deselects the bar labelled "4:", which the check of the sent measurements mirrors by
            // skipping index 3.
            await OpenSurveyPage(world, "bar 4:");
            // A tap on an entry empties it.
            await world.Screen.Command("tap " + Line(await world.Screen.Render(), "entry: 2025_06_02"));
            // With the name emptied, the page shows the required-name error and keeps upload
            // disabled until a name is typed.
            await world.Screen.WaitFor("label: Name is required.");
            Assert.Contains("button: Upload to Datagate (disabled)", await world.Screen.Render());
            // A below value of 1 types into the entry on the line under the label.
            await Type(world, "label: Survey name", "Bute survey", 1);
            await Type(world, "label: Notes", "near the bay", 1);
            await Upload(world);
            // The first upload has no stored token, so the login page comes up before anything is
            // sent.
            await LogIn(world, "pelsa123");
            await world.Screen.WaitFor("label: The upload is complete.");

            using var http = new HttpClient { BaseAddress = new Uri(world.WebAddress) };
            // Single also asserts that exactly one survey was stored under the pelsadex path.
            JsonElement survey = JsonDocument.Parse(await http.GetStringAsync("/webcorr/api/pelsadex/surveys")).RootElement.EnumerateArray().Single();
            Assert.Equal("Bute survey", survey.GetProperty("name").GetString());
            Assert.Equal("near the bay", survey.GetProperty("notes").GetString());
            Assert.Equal("surveyor", survey.GetProperty("username").GetString());
            var sent = survey.GetProperty("measurements").EnumerateArray().ToList();
            // The sent measurements must be in the unit's order with the deselected one left out;
            // Where with an index drops index 3.
            var selected = world.Unit.Data.Measurements.Where((m, i) => i != 3).ToList();
            Assert.Equal(selected.Count, sent.Count);
            for (int i = 0; i < sent.Count; i++)
            {
                var unit = selected[i];
                // GetDateTime can give local time for a string that carries an offset, so the
                // value is brought to UTC before it is compared with the unit's time.
                Assert.Equal(unit.Time, sent[i].GetProperty("timeUTC").GetDateTime().ToUniversalTime());
                Assert.Equal(unit.Min, sent[i].GetProperty("min").GetInt32());
                Assert.Equal(unit.Latitude, sent[i].GetProperty("latitude").GetDouble());
                Assert.Equal(unit.Longitude, sent[i].GetProperty("longitude").GetDouble());
            }
            // Each recording is fetched by the survey id and the measurement's LocalSeconds, and
            // must match byte for byte the file that its Recording path names under the test
            // output folder.
            int id = survey.GetProperty("surveyId").GetInt32();
            foreach (var unit in world.Unit.Data.Measurements.Where(m => m.Recording != null))
            {
                byte[] stored = await http.GetByteArrayAsync($"/webcorr/api/pelsadex/surveys/{id}/recordings/{unit.LocalSeconds}");
                Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, unit.Recording)), stored);
            }

            // Logged in still, with the server gone: the upload fails and offers the report.
            await world.Tap("button: Done");
            // The token is still stored, so the next upload skips login and fails at its first
            // request, creating the survey.
            await world.Web.StopAsync();
            await world.Tap("button: Datagate");
            await Upload(world);
            await world.Screen.WaitFor("-- alert: Upload failed");
            Assert.Contains("Create survey: An error occurred while contacting the server.", await world.Screen.Render());
            // Yes asks for the failure report, which the Email stub writes as message.txt;
            // WaitForOutbox polls for the file whose subject names the survey.
            await world.Screen.Command("answer Yes");
            string mail = await WaitForOutbox("message.txt", "DataGate Upload Failure - 2025_06_02");
            Assert.Contains("To: service@devicevendor.example", mail);
            Assert.Contains("Create survey: An error occurred while contacting the server.", mail);
        }

        [Fact]
        public async Task LoginNeedsEveryFieldRefusesAWrongPasswordAndAsksAgainOnceTheTokenExpiredOrIsRefused()
        {
            await using var world = await World.Start(GiveEveryMeasurementAPosition, web: true);
            await OpenSurveyPage(world);

            // On mobile data, with uploads over it switched off, nothing is sent.
            CydaNex.Helpers.Settings.SettingsUploadByMobileData = false;
            Environment.SetEnvironmentVariable("PHONE_CONNECTION", "cellular");
            try
            {
                await Upload(world);
                await world.Screen.WaitFor("Uploading over mobile data is switched off");
                await world.Screen.Command("answer OK");
                Assert.StartsWith("== Survey - PelsaDex10042 ==", await world.Screen.Render());
            }
            finally
            {
                // Environment variables are process-wide, so this one is cleared even when an
                // assert fails; otherwise later steps and other tests would still see cellular.
                Environment.SetEnvironmentVariable("PHONE_CONNECTION", null);
            }

            await Upload(world);
            await world.Screen.WaitFor("== DataGate login ==");
            await world.Tap("button: Log in");
            string errors = await world.Screen.WaitFor("label: Username is required. / Password is required.");
            Assert.DoesNotContain("Server is required.", errors);
            await LogIn(world, "wrong");
            await world.Screen.WaitFor("label: Wrong username or password.");
            Assert.Contains("== DataGate login ==", await world.Screen.Render());
            // The password entry still holds the rejected password and is found by its masked
            // text; the server and username typed before are kept, so only the password is
            // retyped.
            await Type(world, "entry: ****", "pelsa123");
            await world.Tap("button: Log in");
            await world.Screen.WaitFor("label: The upload is complete.");

            // The token is kept: the next upload goes without asking.
            await world.Tap("button: Done");
            await world.Tap("button: Datagate");
            await Upload(world);
            string upload = await world.Screen.WaitFor("label: The upload is complete.");
            Assert.Contains("row: Login | surveyor", upload);

            // A token that the server does not know is dropped, and the login page comes back.
            await Xamarin.Essentials.SecureStorage.SetAsync("TokenKey", "unknown");
            await world.Tap("button: Done");
            await world.Tap("button: Datagate");
            await Upload(world);
            await LogIn(world, "pelsa123");
            await world.Screen.WaitFor("label: The upload is complete.");

            // Once it has expired, the login page comes back.
            await Xamarin.Essentials.SecureStorage.SetAsync("TokenExpiryKey", DateTimeOffset.UtcNow.AddMinutes(-1).UtcTicks.ToString());
            await world.Tap("button: Done");
            await world.Tap("button: Datagate");
            await Upload(world);
            await world.Screen.WaitFor("== DataGate login ==");
        }

        [Fact]
        public async Task SettingsShowsPermissionsChangesAndTestsTheServerKeepsTheSwitchAndOpensTheLinks()
        {
            await using var world = await World.Start(web: true);
            // Denies only the when-in-use location permission, so Location must show a cross and
            // Storage a tick; the variable is cleared in finally because it is process-wide.
            Environment.SetEnvironmentVariable("PHONE_DENY_PERMISSIONS", "LocationWhenInUse");
            try
            {
                await world.Tap("row: Settings");
                string settings = await world.Screen.WaitFor("image: CrossIcon.png");
                Assert.Contains("label: Location\n     image: CrossIcon.png\n", settings);
                Assert.Contains("label: Storage\n     image: TickIcon.png\n", settings);
                // The version label is v followed by three dotted numbers; the build label is a
                // number, then a day, a three-letter month, a year and a time.
                Assert.Matches(@"label: v\d+\.\d+\.\d+", settings);
                Assert.Matches(@"label: \(#\d+ - \d\d \w{3} \d{4}, \d\d:\d\d\)", settings);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PHONE_DENY_PERMISSIONS", null);
            }

            // A cleared server is stored as none; the dialog then starts empty.
            await SetServer(world, "www.dataserver.example", null);
            await world.Screen.Command("back");
            Assert.Equal("", CydaNex.Helpers.Settings.ServerUrl);
            await world.Tap("row: Settings");

            // With no server stored, the server button shows ---; the new server is a loopback
            // port with no listener, so the connection test fails.
            string closed = "127.0.0.1:" + ClosedPort();
            await SetServer(world, "---", closed);
            await world.Tap("button: Test connection");
            await world.Screen.WaitFor("An error occurred while contacting the server.");
            await world.Screen.Command("answer OK");
            await SetServer(world, closed, new Uri(world.WebAddress).Authority);
            await world.Tap("button: Test connection");
            await world.Screen.WaitFor("Connection successful.");
            await world.Screen.Command("answer OK");

            // Turns the switch off; each of the two buttons opens a link, which the Launcher stub
            // writes to the outbox as a file ending in link.txt.
            await world.Tap("switch: on");
            await world.Tap("button: Visit website");
            await world.Tap("button: Privacy policy");
            await WaitForOutbox("*link.txt", "https://www.maker-site.example/");
            await WaitForOutbox("*link.txt", "https://www.vendor.example/privacy-policy-mobile-apps/");
            await world.Screen.Command("back");
            Assert.Equal("http://" + new Uri(world.WebAddress).Authority + "/", CydaNex.Helpers.Settings.ServerUrl);

            // Reopened, the switch stays off; logged in, the server cannot be changed.
            await Xamarin.Essentials.SecureStorage.SetAsync("TokenKey", "token");
            await Xamarin.Essentials.SecureStorage.SetAsync("TokenExpiryKey", DateTimeOffset.UtcNow.AddHours(1).UtcTicks.ToString());
            await world.Tap("row: Settings");
            await world.Screen.WaitFor("switch: off");
            await world.Tap("button: " + new Uri(world.WebAddress).Authority);
            await world.Screen.WaitFor("The server cannot be changed while logged in.");
        }

        /// <summary>
        /// Fills only the measurements that have no latitude, setting both coordinates, so every
        /// uploaded position can be compared with the unit's values.
        /// </summary>
        static void GiveEveryMeasurementAPosition(PelsaDexDevice.DeviceData data)
        {
            foreach (var measurement in data.Measurements.Where(m => m.Latitude == null))
            {
                measurement.Latitude = 51.4816;
                measurement.Longitude = -3.1791;
            }
        }

        /// <summary>
        /// Connects, opens the measurements with their recordings downloaded, then sharing mode
        /// (all selected, but for the bar to deselect) and its Datagate button.
        /// </summary>
        static async Task OpenSurveyPage(World world, string deselect = null)
        {
            await world.Connect();
            await world.Tap("row: Measurements");
            await world.Screen.WaitFor("-- alert: New recordings");
            await world.Screen.Command("answer Download");
            // R0003.wav is taken as the last recording to arrive; the loop polls every 200 ms for
            // up to 30 s and goes on without failing, leaving the wait for open alerts and dialogs
            // to WaitForGone.
            string last = Path.Combine(PhoneSession.StorageFolder, "Recordings", "R0003.wav");
            for (int waited = 0; !File.Exists(last) && waited < 30000; waited += 200)
            {
                await Task.Delay(200);
            }
            await world.Screen.WaitForGone("-- ");
            await world.Screen.WaitFor("button: [F16C]");
            await world.Tap("button: [F16C]");
            await world.Screen.WaitFor("== Share ==");
            if (deselect != null)
            {
                await world.Tap(deselect);
            }
            await world.Tap("button: Datagate");
            await world.Screen.WaitFor("== Survey - PelsaDex10042 ==");
        }

        static async Task Upload(World world)
        {
            await world.Screen.WaitFor("button: Upload to Datagate");
            await world.Tap("button: Upload to Datagate");
            await world.Screen.WaitFor("Keep the app open");
            await world.Screen.Command("answer OK");
        }

        static async Task LogIn(World world, string password)
        {
            await world.Screen.WaitFor("== DataGate login ==");
            await Type(world, "label: Server", new Uri(world.WebAddress).Authority, 1);
            await Type(world, "label: Username", "surveyor", 1);
            await Type(world, "label: Password", password, 1);
            await world.Tap("button: Log in");
        }

        /// <summary>
        /// Types into the entry on the first line holding the text, or that many lines below it.
        /// </summary>
        static async Task Type(World world, string line, string text, int below = 0)
        {
            // Renders first to find the line number, adds below, and sends type with that number;
            // Command returns null on success and otherwise an error, which the assert reports
            // together with the screen.
            string screen = await world.Screen.Render();
            string error = await world.Screen.Command("type " + (Line(screen, line) + below) + " " + text);
            Assert.True(error == null, error + "\n" + screen);
        }

        static int Line(string screen, string text)
        {
            return PhoneSession.LineNumber(screen, text);
        }

        /// <summary>
        /// Enters a new server in the Settings page's server dialog, or empties it (null).
        /// </summary>
        static async Task SetServer(World world, string current, string server)
        {
            await world.Tap("button: " + current);
            await world.Screen.WaitFor("-- dialog: Server");
            // The dialog's entry shows the current server, or is empty when the page showed ---.
            string entry = "entry: " + (current == "---" ? "" : current);
            if (server == null)
            {
                await world.Tap(entry);
            }
            else
            {
                await Type(world, entry, server);
            }
            await world.Screen.Command("answer OK");
            await world.Screen.WaitForGone("-- dialog: Server");
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free loopback port; the listener is then stopped
        /// so that nothing answers on it.
        /// </summary>
        static string ClosedPort()
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port.ToString();
        }

        /// <summary>
        /// Polls every 200 ms for up to 10 s, searching subfolders as well, and returns the text of
        /// the first matching file that contains the expected text; while the outbox folder does
        /// not exist yet, the file simply counts as not found.
        /// </summary>
        static async Task<string> WaitForOutbox(string pattern, string expected)
        {
            string outbox = Path.Combine(PhoneSession.DataFolder, "outbox");
            for (int waited = 0; waited < 10000; waited += 200)
            {
                string found = Directory.Exists(outbox)
                    ? Directory.GetFiles(outbox, pattern, SearchOption.AllDirectories).Select(File.ReadAllText).FirstOrDefault(t => t.Contains(expected))
                    : null;
                if (found != null)
                {
                    return found;
                }
                await Task.Delay(200);
            }
            throw new TimeoutException("no " + pattern + " with " + expected + " in " + outbox);
        }
    }
}
