/*
 * End-to-end checks of the measurements page and what hangs off it. Each test connects through
 * World, opens Measurements and answers the New recordings offer with Skip or Download. It then
 * drives graph bars, player buttons, the recordings list, the map or the share page through
 * rendered screen text. Downloaded files land in the Recordings directory of the phone storage
 * folder and are compared byte for byte with reference copies in the test output's data folder. In
 * the rendered graph the selected bar is green and the others blue, and the dot after a value
 * turns from red to green once that recording is stored locally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace CydaNex.Tests
{
    /// <summary>
    /// J08, J10-J14: the measurements graph and its details, downloading and playing recordings,
    /// the stored recordings, the map and the sharing mode.
    /// </summary>
    public class MeasurementsTests
    {
        /// <summary>
        /// The player buttons render only as icon glyph codes; Play turns into Stop while audio
        /// plays and back again when it stops.
        /// </summary>
        private const string Play = "button: [F184]";
        private const string Stop = "button: [F185]";

        /// <summary>
        /// Connects, opens the measurements page and answers the offer of new recordings.
        /// </summary>
        private static async Task<string> OpenMeasurements(World world, string answer)
        {
            await world.Connect();
            await world.Tap("row: Measurements");
            await world.Screen.WaitFor("-- alert: New recordings");
            await world.Screen.Command("answer " + answer);
            // Renders straight after the answer without waiting, so callers that need a later
            // state wait for it themselves.
            return await world.Screen.Render();
        }

        /// <summary>
        /// Where the app keeps a downloaded recording; File.Exists on it tells whether a download
        /// was kept.
        /// </summary>
        private static string Recording(string name) => Path.Combine(PhoneSession.StorageFolder, "Recordings", name);

        /// <summary>
        /// The reference copy of a recording as the unit serves it, read from the data folder
        /// beside the test binaries.
        /// </summary>
        private static byte[] UnitFile(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", name));

        [Fact]
        public async Task GraphHasABarPerMeasurementAndATappedBarShowsLevelTimeAndAddress()
        {
            await using var world = await World.Start(web: true);
            string graph = await OpenMeasurements(world, "Skip");
            Assert.Contains("bar 1: 22 green ●red", graph);
            Assert.Contains("bar 4: 5 blue", graph);
            Assert.Contains("bar 5: 60 blue", graph);
            // No sixth bar: the graph has exactly the five measurements the unit holds.
            Assert.DoesNotContain("bar 6:", graph);
            await world.Tap("bar 2:");
            string details = await world.Screen.WaitFor("label: 35");
            Assert.Contains("bar 2: 35 green", details);
            // The time is matched through ToString, so the check follows whatever culture the test
            // runs under.
            Assert.Contains(new DateTime(2025, 6, 2, 9, 31, 40).ToString(), details);
            // Tapping the address shows the coordinates, and tapping them shows the address again.
            await world.Tap("label (tap): 12 Sample Street, Cardiff");
            await world.Screen.WaitFor("label (tap): Latitude: 51.48511 / Longitude: -3.18152");
            await world.Tap("label (tap): Latitude");
            await world.Screen.WaitFor("label (tap): 12 Sample Street, Cardiff");
        }

        [Fact]
        public async Task DownloadShowsFileAndTotalProgressAndKeepsTheUnitsFiles()
        {
            // 8000 bytes per second slows the transfer enough for the downloading page to be seen
            // partway through, with R0002 as the current file.
            await using var world = await World.Start(data => data.Device.FileBytesPerSecond = 8000);
            await OpenMeasurements(world, "Download");
            string downloading = await world.Screen.WaitFor("label: R0002.wav", 20000);
            Assert.StartsWith("== Downloading ==", downloading);
            int[] progress = Regex.Matches(downloading, "progress: (\\d+)%").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            // Two progress bars, one for the current file and one for the whole download; the
            // first is checked loosely because timing varies.
            Assert.Equal(2, progress.Length);
            Assert.InRange(progress[0], 40, 80);
            string graph = await world.Screen.WaitFor("bar 3: 15 blue ●green", 20000);
            // After Download every recording dot is green, and each stored file must match the
            // unit's byte for byte.
            Assert.Contains("bar 1: 22 green ●green", graph);
            foreach (string name in new[] { "R0001.wav", "R0002.wav", "R0003.wav" })
            {
                Assert.Equal(UnitFile(name), File.ReadAllBytes(Recording(name)));
            }
        }

        [Fact]
        public async Task CancelStopsTheDownloadAndDeletesThePartialFile()
        {
            // At 3000 bytes per second the 8192 bytes behind 62% take about 2.7 s, and the other
            // 5086 bytes of R0001 another 1.7 s, which leaves time to cancel mid-file.
            await using var world = await World.Start(data => data.Device.FileBytesPerSecond = 3000);
            await OpenMeasurements(world, "Download");
            // The first 8192 of R0001's 13278 bytes are in.
            await world.Screen.WaitFor("progress: 62%", 20000);
            await world.Tap("toolbar: Cancel");
            await world.Screen.WaitFor("bar 1:");
            // Cancel must also take the unit out of transfer mode.
            await World.Until(() => !world.Unit.TransferMode);
            // The 3 s pause lets any write still under way finish before the test checks that
            // neither file exists.
            await Task.Delay(3000);
            Assert.False(File.Exists(Recording("R0001.wav")));
            Assert.False(File.Exists(Recording("R0002.wav")));
            Assert.Equal(2, world.Unit.Received.Count(code => code == 0x1A));
            // R0001's dot stays red because the partial file was deleted.
            Assert.Contains("bar 1: 22 green ●red", await world.Screen.Render());
        }

        [Fact]
        public async Task SetTimeIsAnsweredFirstAndDownloadsEndAFileWithoutDataAndRewriteALargerOne()
        {
            // The unit's clock is an hour behind, and it reports R0002 as 100 bytes longer than its data.
            await using var world = await World.Start(data =>
            {
                // An hour behind is past the clock margin, so opening Measurements asks Set time
                // first.
                data.Device.ClockOffsetSeconds = -3600;
                // Measurements[1] is R0002, the second bar; it reports 10070 bytes against the
                // 9970 it sends, so its download ends without all its data.
                data.Measurements[1].FileSize = 10070;
            });
            await world.Connect();
            await world.Tap("row: Measurements");
            await world.Screen.WaitFor("-- alert: Set time");
            // Set time must be the only question shown; the recordings offer comes only after it
            // is answered.
            Assert.DoesNotContain("New recordings", await world.Screen.Render());
            await world.Screen.Command("answer No");
            await world.Screen.WaitFor("-- alert: New recordings");
            await world.Screen.Command("answer Download");
            string graph = await world.Screen.WaitFor("bar 3: 15 blue ●green", 20000);
            // R0002's short download is not stored and its dot stays red, yet R0003 after it still
            // downloads.
            Assert.Contains("bar 2: 35 blue ●red", graph);
            Assert.False(File.Exists(Recording("R0002.wav")));
            // The report downloads the selected R0001 again over the larger local file.
            File.WriteAllBytes(Recording("R0001.wav"), new byte[20000]);
            await world.Tap("button: [F16C]");
            await world.Screen.WaitFor("== Share ==");
            await world.Tap("toolbar: Select none");
            await world.Screen.WaitFor("button: Email (disabled)");
            // With none selected, tapping bars 1 and 2 selects them; waiting for bar 2 to turn
            // green confirms both taps landed.
            await world.Tap("bar 1:");
            await world.Tap("bar 2:");
            await world.Screen.WaitFor("bar 2: 35 green");
            await world.Tap("button: Email");
            await world.Screen.WaitFor("-- alert: Missing location");
            await world.Screen.Command("answer Proceed");
            await world.Screen.WaitFor("-- alert: Missing recordings");
            await world.Screen.Command("answer Download");
            await world.Screen.WaitFor("== Measurement report ==", 20000);
            // R0001 must now hold the unit's bytes, not the 20000 written above.
            Assert.Equal(UnitFile("R0001.wav"), File.ReadAllBytes(Recording("R0001.wav")));
        }

        [Fact]
        public async Task PlayDownloadsAMissingRecordingFirstThenPlaysAndStopStopsIt()
        {
            await using var world = await World.Start();
            await OpenMeasurements(world, "Skip");
            await world.Tap("bar 2:");
            await world.Screen.WaitFor("label: 35");
            await world.Tap(Play);
            // The 20 s wait leaves time for the missing R0002 to download before playback starts.
            await world.Screen.WaitFor(Stop, 20000);
            Assert.True(AudioPlayer.CurrentPlaybackStatus());
            Assert.Equal(UnitFile("R0002.wav"), File.ReadAllBytes(Recording("R0002.wav")));
            // Only the recording that was played is fetched; R0001 stays on the unit.
            Assert.False(File.Exists(Recording("R0001.wav")));
            await world.Tap(Stop);
            await world.Screen.WaitFor(Play);
            Assert.False(AudioPlayer.CurrentPlaybackStatus());
        }

        [Fact]
        public async Task StoredRecordingsAreListedWithSizesPlayedAndDeletedOneAndAll()
        {
            await using var world = await World.Start();
            await OpenMeasurements(world, "Download");
            await world.Screen.WaitFor("bar 3: 15 blue ●green", 20000);
            await world.Tap("toolbar: Manage recordings");
            string list = await world.Screen.WaitFor("== Stored recordings ==");
            // Sizes are bytes over 1024 with three decimals kept: R0001's 13278 bytes give
            // 12.9668, shown as 12.966.
            Assert.Contains("row: R0001.wav | 12.966KB", list);
            Assert.Contains("row: R0002.wav | 9.736KB", list);
            Assert.Contains("row: R0003.wav | 6.503KB", list);
            await world.Tap("row: R0001.wav");
            await world.Tap(Play);
            await world.Screen.WaitFor(Stop);
            Assert.True(AudioPlayer.CurrentPlaybackStatus());
            await world.Tap(Stop);
            await world.Screen.WaitFor(Play);
            Assert.False(AudioPlayer.CurrentPlaybackStatus());
            // The row's context action is the line below it.
            string[] lines = (await world.Screen.Render()).Split('\n');
            // Takes the line after R0001's row and finds its numbered Delete action; LineNumber
            // needs a line that holds both the text and a ". " number prefix.
            string action = lines[Array.FindIndex(lines, line => line.Contains("row: R0001.wav")) + 1];
            await world.Screen.Command("tap " + PhoneSession.LineNumber(action, "action: Delete"));
            await world.Screen.WaitFor("-- alert: Delete recording");
            await world.Screen.Command("answer Yes");
            list = await world.Screen.WaitForGone("row: R0001.wav");
            Assert.Contains("row: R0002.wav", list);
            Assert.False(File.Exists(Recording("R0001.wav")));
            await world.Tap("toolbar: Delete all");
            await world.Screen.WaitFor("-- alert: Delete all");
            await world.Screen.Command("answer Yes");
            // "row: R000" matches every recording row, so this waits for the list to empty.
            await world.Screen.WaitForGone("row: R000");
            Assert.Empty(Directory.GetFiles(Path.Combine(PhoneSession.StorageFolder, "Recordings")));
        }

        [Fact]
        public async Task MovingAMeasurementOnTheMapLooksUpItsAddressAndTellsTheUnit()
        {
            await using var world = await World.Start(web: true, radio: "classic");
            await OpenMeasurements(world, "Skip");
            await world.Tap("bar 2:");
            await world.Screen.WaitFor("label: 35");
            await world.Tap("button: [F209]");
            // The map opens centred on the measurement of bar 2, the bar tapped above.
            string map = await world.Screen.WaitFor("map centre: 51.48511,-3.18152");
            Assert.Contains("pin: 22 | 12 Sample Street, Cardiff CF10 1AA, United Kingdom | 51.48306,-3.18603", map);
            Assert.Contains("pin: 35 | 12 Sample Street, Cardiff CF10 1AA, United Kingdom | 51.48511,-3.18152 (selected)", map);
            // Four pins for five measurements: one measurement has no position.
            Assert.Equal(4, Regex.Matches(map, "pin: ").Count);
            await world.Tap("pin: 60");
            await world.Screen.WaitFor("map centre: 51.47402,-3.17261");
            Assert.Contains("| 51.47402,-3.17261 (selected)", await world.Screen.Render());
            await world.Tap("toolbar: Move measurement");
            map = await world.Screen.WaitFor("label: x");
            // Types the new coordinates into the numbered map centre line, which moves the map
            // under the measurement.
            await world.Screen.Command("type " + PhoneSession.LineNumber(map, "map centre:") + " 51.4862,-3.1937");
            await world.Tap("toolbar: Set position");
            await world.Screen.WaitFor("pin: 35 | 40 Test Lane, Cardiff CF11 3CC, United Kingdom | 51.4862,-3.1937");
            // Index 1 is sent for the measurement shown as bar 2 (level 35), whose pin moved.
            var sent = world.Unit.Positions.Last();
            Assert.Equal((1, 51.4862, -3.1937), (sent.Index, sent.Latitude, sent.Longitude));
            // The unit gives the new position back when the app reads it again.
            await world.Screen.Command("back");
            await world.Tap("toolbar: Refresh");
            // The unit is read again, which can take up to 30 s; the moved position must then come
            // back from the unit itself.
            await world.Screen.WaitFor("-- alert: New recordings", 30000);
            await world.Screen.Command("answer Skip");
            await world.Tap("bar 2:");
            await world.Tap("label (tap): 40 Test Lane");
            await world.Screen.WaitFor("label (tap): Latitude: 51.4862 / Longitude: -3.1937");
        }

        [Fact]
        public async Task SharingModeStartsWithAllSelectedAndSelectsSomeAllOrNone()
        {
            await using var world = await World.Start();
            await OpenMeasurements(world, "Skip");
            await world.Tap("button: [F16C]");
            string share = await world.Screen.WaitFor("== Share ==");
            // Share mode starts with all five bars green, that is, all selected.
            Assert.Equal(5, Regex.Matches(share, "bar \\d: \\d+ green").Count);
            await world.Tap("toolbar: Select none");
            share = await world.Screen.WaitFor("button: Email (disabled)");
            // With none selected, both sharing buttons are disabled.
            Assert.Contains("button: Datagate (disabled)", share);
            Assert.DoesNotMatch("bar \\d: \\d+ green", share);
            await world.Tap("bar 2:");
            await world.Tap("bar 4:");
            share = await world.Screen.WaitFor("bar 4: 5 green");
            Assert.Equal(2, Regex.Matches(share, "bar \\d: \\d+ green").Count);
            Assert.Contains("bar 2: 35 green", share);
            // Stripping carriage returns and matching the newline right after Email proves the
            // button is no longer disabled.
            Assert.Contains("button: Email\n", share.Replace("\r", ""));
            await world.Tap("toolbar: Select all");
            share = await world.Screen.WaitFor("bar 1: 22 green");
            Assert.Equal(5, Regex.Matches(share, "bar \\d: \\d+ green").Count);
        }
    }
}
