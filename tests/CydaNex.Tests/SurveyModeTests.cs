/*
 * Drives the app through survey mode against the simulated unit, with each test getting a fresh
 * World from InitializeAsync. Tests act through taps and screen commands, and drive the unit
 * through Unit.Command. They then poll with World.Until, which checks every 100 ms and fails after
 * 15 s unless given a longer limit, on the unit's state, SurveyModeHelper.NewMeasurementCount or
 * the database. The helpers StartSurvey, ChooseFittingType, AnswerLocationQuestion and Measure
 * chain into the usual start-and-measure steps. DisposeAsync detaches the survey's static handlers
 * before the unit stops, because those statics outlive a test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using CydaNex.Models;
using Xunit;

namespace CydaNex.Tests
{
    /// <summary>
    /// J18-J22: survey mode with the simulated unit: start, the unit's requests while it runs,
    /// end, the stored data and its upload to DataGate.
    /// </summary>
    public class SurveyModeTests : IAsyncLifetime
    {
        /// <summary>
        /// Set by InitializeAsync before each test; xUnit builds a new instance of this class per
        /// test, so no world is shared.
        /// </summary>
        World world;

        /// <summary>
        /// Cancelling at the fitting-type sheet must return to the survey start page without any
        /// 0x40 byte reaching the unit. Starting again and choosing Plastic must then set the
        /// unit's mode to 1 and its fitting type to 2.
        /// </summary>
        [Fact]
        public async Task StartGoesThroughTheDeviceListAndTheFittingTypeSetsTheUnitsMode()
        {
            await world.Tap("row: Survey mode");
            await world.Tap("button: Start survey");
            // No unit is connected yet, so Start survey runs a scan first; up to 20 s are allowed
            // for the scanning dialog to close.
            await world.Screen.WaitForGone("-- dialog: Scanning", 20000);
            await world.Tap("row: " + world.Unit.Data.Device.Name);
            await world.Tap("button: Connect");
            // After Connect, the location alert comes within 30 s and ChooseFittingType answers
            // it.
            await world.Screen.WaitFor("-- alert: Location", 30000);
            await ChooseFittingType("Cancel");
            Assert.StartsWith("== Survey mode ==", await world.Screen.Render());
            Assert.DoesNotContain((byte)0x40, world.Unit.Received);

            await world.Tap("button: Start survey");
            await ChooseFittingType("Plastic");
            await world.Screen.WaitFor("label: Waiting for the device");
            Assert.Equal(1, world.Unit.Mode);
            Assert.Equal(2, world.Unit.FittingType);
        }

        [Fact]
        public async Task TheUnitsRequestsAreAnsweredAndItsMeasurementIsStored()
        {
            await StartSurvey();

            // The unit asks for a position; the test waits until the app's answer has arrived at
            // the unit.
            world.Unit.Command("position");
            await World.Until(() => world.Unit.SurveyPosition != null);
            Assert.Equal(51.5072, world.Unit.SurveyPosition.Latitude);
            Assert.Equal(-0.1276, world.Unit.SurveyPosition.Longitude);
            Assert.Equal("7 Demo Place|, London SW1A 9ZZ, United Kingdom", world.Unit.SurveyPosition.Address);

            world.Unit.Command("confirm");
            // WaitFor returns the screen text, which gives the line number of the map centre entry
            // used below.
            string map = await world.Screen.WaitFor("map centre: 51.5072,-0.1276");
            await world.Screen.Command("back");
            Assert.StartsWith("== Confirm location ==", await world.Screen.Render());
            // Typing new coordinates on the map centre line moves the position, so the confirmed
            // position and its looked-up address change from the first answer.
            await world.Screen.Command("type " + PhoneSession.LineNumber(map, "map centre:") + " 51.4816,-3.1791");
            await world.Tap("button: Confirm position");
            await world.Screen.WaitFor("== Survey mode ==");
            await World.Until(() => world.Unit.SurveyPosition.Confirmed);
            Assert.Equal(51.4816, world.Unit.SurveyPosition.Latitude);
            Assert.StartsWith("3 Example Road, Cardiff", world.Unit.SurveyPosition.Address);

            world.Unit.Command("bitmap");
            // The height check keeps the wait from passing at once while height and rows received
            // are both 0, before the transfer starts.
            await World.Until(() => world.Unit.BitmapHeight > 0 && world.Unit.BitmapRowsReceived == world.Unit.BitmapHeight);

            await Measure(0, 1);
            Measurement row = (await PelsadexDatabase.Instance.GetAllMeasurementsAsync()).Single();
            Assert.Equal(22, row.Min_m);
            Assert.Equal(1, row.LeakState);
            Assert.StartsWith("3 Example Road, Cardiff", row.LocationAddress);
            Assert.Equal("R0001.wav", row.FileName);
            // The stored size must match the length of the recording file written into App.RecDir.
            Assert.Equal(row.FileSize, (uint)new FileInfo(Path.Combine(App.RecDir, row.FileName)).Length);
            // A larger count of 0xC3 bytes after the next bitmap request shows the app still
            // serves bitmaps after storing a measurement.
            int bitmapPackets = world.Unit.Received.Count(c => c == 0xC3);
            world.Unit.Command("bitmap");
            await World.Until(() => world.Unit.Received.Count(c => c == 0xC3) > bitmapPackets);

            world.Unit.Command("drop");
            await world.Screen.WaitFor("-- dialog: The device has disconnected.");
            world.Unit.Command("return");
            // Up to 20 s for the reconnection to clear the dialog, after which the page is back to
            // waiting and the unit receives a 0x45 byte.
            string screen = await world.Screen.WaitForGone("-- dialog: The device has disconnected.", 20000);
            Assert.Contains("label: Waiting for the device", screen);
            await World.Until(() => world.Unit.Received.Contains((byte)0x45));
        }

        [Fact]
        public async Task AFailedStepLeavesThePageReadyForTheUnitsNextRequest()
        {
            await StartSurvey();

            // No address near the phone: the bitmap shows the coordinates.
            Environment.SetEnvironmentVariable("PHONE_LOCATION", "0.5,0.5");
            try
            {
                world.Unit.Command("position");
                await World.Until(() => world.Unit.SurveyPosition != null);
            }
            finally
            {
                // Cleared in finally so a timed-out wait does not leave later tests with the
                // far-off location.
                Environment.SetEnvironmentVariable("PHONE_LOCATION", null);
            }
            world.Unit.Command("bitmap");
            await World.Until(() => world.Unit.BitmapHeight > 0 && world.Unit.BitmapRowsReceived == world.Unit.BitmapHeight);

            // The measurement record does not come.
            int fetches = world.Unit.Received.Count(c => c == 0x17);
            // The test waits until exactly three more 0x17 bytes have reached the unit, then
            // expects the page ready again and index 0 still stored as the first measurement.
            world.Unit.Command("mute 17 3");
            world.Unit.Command("data 0");
            await World.Until(() => world.Unit.Received.Count(c => c == 0x17) == fetches + 3);
            await world.Screen.WaitFor("label: Waiting for the device");
            await Measure(0, 1);

            // The link drops during the recording's download, which ends; the unit announces the
            // measurement again once it is back.
            world.Unit.Data.Device.FileBytesPerSecond = 2000;
            world.Unit.Command("data 1");
            await world.Screen.WaitFor("label: Getting the recording");
            world.Unit.Command("drop");
            // The trailing newline makes the match end at the line end, so only the bare End
            // survey button counts.
            await world.Screen.WaitFor("button: End survey\n", 20000);
            world.Unit.Command("return");
            // A count of 2 means the measurement announced again after the return was stored; 30 s
            // are allowed for reconnection and download.
            await World.Until(() => SurveyModeHelper.NewMeasurementCount == 2, 30000);
        }

        [Fact]
        public async Task EndReturnsTheUnitToNormalModeAndShowsTheCount()
        {
            await StartSurvey();
            // Index 3 gives the survey its first stored measurement, so the page reports 1 and the
            // unit's mode returns to 0.
            await Measure(3, 1);
            await world.Tap("button: End survey");
            await world.Screen.WaitFor("label: Measurements stored in this survey: 1");
            Assert.Equal(0, world.Unit.Mode);
        }

        [Fact]
        public async Task TheUnitLeavingSurveyModeEndsTheSurvey()
        {
            await StartSurvey();
            // No measurement was taken, so the count shown is 0.
            world.Unit.Command("normal");
            await world.Screen.WaitFor("label: Measurements stored in this survey: 0");
        }

        [Fact]
        public async Task AUnitBeforeFirmware110IsRefused()
        {
            // The unit reports minor firmware number 9. The refusal must come after the location
            // question and before any 0x40 byte is sent.
            world.Unit.Data.Device.FirmwareMinor = 9;
            await world.Connect();
            await world.Tap("row: Survey mode");
            await world.Tap("button: Start survey");
            await AnswerLocationQuestion();
            await world.Screen.WaitFor("Please connect a device with firmware 1.10 or later before starting survey mode.");
            Assert.DoesNotContain((byte)0x40, world.Unit.Received);
        }

        [Fact]
        public async Task TheDataPageListsTheStoredMeasurementsBySurvey()
        {
            await StartSurvey();
            await Measure(0, 1);
            await world.Tap("button: End survey");
            await world.Tap("button: Done");
            // The second survey's Measure calls expect counts of 1 and 2, so NewMeasurementCount
            // starts again with each survey.
            await StartSurvey();
            await Measure(1, 1);
            await Measure(3, 2);
            await world.Tap("button: End survey");
            await world.Tap("button: Done");

            await world.Tap("button: View stored data");
            string data = await world.Screen.WaitFor("== Stored survey data ==");
            // Blank lines are dropped and the page header is skipped. Only the text before " | "
            // is compared: one "#" header per survey, with row numbers running on across surveys
            // (1, then 2 and 3). Index 3 shows no recording.
            string[] lines = data.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            Assert.Equal(new[]
            {
                "# 02/06/2025 09:14",
                "1. row: Level: 22, Leak state: 1, Recording",
                "# 02/06/2025 09:31",
                "2. row: Level: 35, Leak state: 2, Recording",
                "3. row: Level: 4, Leak state: 0",
            }, lines.Skip(1).Select(l => l.Split(" | ")[0]));
        }

        [Fact]
        public async Task UploadSendsTheSurveyUnderItsNameAndRemovesItsRows()
        {
            await StartSurvey();
            await Measure(0, 1);
            await Measure(3, 2);
            await world.Tap("button: End survey");
            await world.Tap("button: Done");

            await world.Tap("button: Upload");
            // The page shows the survey's time and a default name; the name is then replaced by
            // typing on its entry line.
            string page = await world.Screen.WaitFor("label: Survey 1 of 1");
            Assert.Contains("label: 02/06/2025 09:14", page);
            Assert.Contains("entry: Survey name = 12 Bute Street 020625 09:14", page);
            // Each label sits on its own numbered line, so the counts follow their headings: 2
            // measurements and 1 recording.
            Assert.Matches("label: #Measurements\\s+\\d+\\. label: 2\\s+\\d+\\. label: #Recordings\\s+\\d+\\. label: 1\\s", page);
            await world.Screen.Command("type " + PhoneSession.LineNumber(page, "entry: Survey name") + " Bute Street run");
            await world.Tap("button: Upload");

            string login = await world.Screen.WaitFor("== DataGate login ==");
            // The server entry is the line after its label, and the user and password entries are
            // 2 and 4 lines further on. The port comes from WebAddress because the web services
            // bind to port 0.
            int server = PhoneSession.LineNumber(login, "label: Server") + 1;
            await world.Screen.Command($"type {server} 127.0.0.1:{new Uri(world.WebAddress).Port}");
            await world.Screen.Command($"type {server + 2} surveyor");
            await world.Screen.Command($"type {server + 4} pelsa123");
            await world.Tap("button: Log in");
            string summary = await world.Screen.WaitFor("-- alert: Survey 1 of 1", 30000);
            Assert.Matches("Measurements\\s+Uploaded 2 of 2\\s+Recordings\\s+Uploaded 1 of 1", summary);
            await world.Screen.Command("answer OK");
            string start = await world.Screen.WaitFor("== Survey mode ==");
            Assert.DoesNotContain("button: Upload", start);
            // Uploaded rows are removed, leaving the database empty, and the start page no longer
            // offers Upload.
            Assert.Equal(0, await PelsadexDatabase.Instance.GetCount());

            using var http = new HttpClient();
            // Single requires the server to hold exactly one survey, stored under the typed name.
            JsonElement survey = JsonDocument.Parse(await http.GetStringAsync(world.WebAddress + "/webcorr/api/pelsadex/surveys")).RootElement.EnumerateArray().Single();
            Assert.Equal("Bute Street run", survey.GetProperty("name").GetString());
            Assert.Equal(2, survey.GetProperty("measurements").GetArrayLength());
            Assert.Equal(1, survey.GetProperty("recordings").GetArrayLength());
        }

        /// <summary>
        /// The unit, the web services and the app on a fresh phone.
        /// </summary>
        public async Task InitializeAsync()
        {
            // With web services running, both uploads and map lookups go to loopback.
            world = await World.Start(web: true);
        }

        /// <summary>
        /// A survey still running hands the unit's loss and requests back to the app, so stopping
        /// the unit starts no reconnection and no request handling that outlives the test.
        /// </summary>
        public async Task DisposeAsync()
        {
            // This runs before world.DisposeAsync stops the unit, as the summary's guarantee
            // requires.
            SurveyModeHelper.SetDeviceDisconnectionHandlers();
            SurveyModeHelper.IncomingRequestHandler = null;
            await world.DisposeAsync();
        }

        /// <summary>
        /// From home or the survey start page: connects first if needed, answers the location
        /// question, picks metal and waits for the progress page.
        /// </summary>
        async Task StartSurvey()
        {
            // The home page is recognised by its header; otherwise the survey start page is
            // assumed.
            if ((await world.Screen.Render()).StartsWith("== CydaNex =="))
            {
                await world.Connect();
                await world.Tap("row: Survey mode");
            }
            await world.Tap("button: Start survey");
            await ChooseFittingType("Metal");
            await world.Screen.WaitFor("label: Waiting for the device");
        }

        /// <summary>
        /// Answers the always-location question with OK; it is asked while the app has not
        /// recorded a request for that permission.
        /// </summary>
        async Task AnswerLocationQuestion()
        {
            // Waits for whatever alert, dialog or sheet shows first. If it is not the location
            // alert, nothing is answered and ChooseFittingType goes on to the fitting-type sheet.
            if ((await world.Screen.WaitFor("-- ")).Contains("-- alert: Location"))
            {
                await world.Screen.Command("answer OK");
            }
        }

        async Task ChooseFittingType(string choice)
        {
            await AnswerLocationQuestion();
            await world.Screen.WaitFor("-- action sheet: Fitting type");
            await world.Screen.Command("answer " + choice);
        }

        /// <summary>
        /// The unit announces its measurement; waits until the app has stored it.
        /// </summary>
        async Task Measure(int index, int count)
        {
            world.Unit.Command("data " + index);
            // The count passed in is the survey's running total after this measurement, not the
            // index.
            await World.Until(() => SurveyModeHelper.NewMeasurementCount == count);
            // The End survey button returning shows the page is ready for the unit's next request.
            await world.Screen.WaitFor("button: End survey\n");
        }
    }
}
