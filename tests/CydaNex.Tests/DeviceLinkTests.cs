/*
 * End-to-end checks of linking to the unit. Each test starts a World, sometimes on a chosen radio
 * and with its unit data changed first. It then drives the app by tapping and waiting on the
 * rendered screen text, and checks that text, static app state or the request codes the unit
 * logged in Received. Several tests change process-wide state (environment variables, a private
 * static field, survey helper flags, the Bluetooth adapter) and put it back in finally blocks.
 * This matters because every test shares one app process and the tests run one at a time.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace CydaNex.Tests
{
    /// <summary>
    /// J05-J07, J09: connecting to the unit over BLE and Classic, losing it, its information and
    /// its clock.
    /// </summary>
    public class DeviceLinkTests
    {
        /// <summary>
        /// Runs once per radio; the one expected difference is code 0x0B, which the unit must
        /// receive over Classic and must not receive over BLE.
        /// </summary>
        [Theory]
        [InlineData("ble")]
        [InlineData("classic")]
        public async Task ConnectReadsTheUnitAndTheHomeMenuFollows(string radio)
        {
            await using var world = await World.Start(radio: radio);
            string home = await world.Connect();
            // Connect returns the home screen text; once a unit is linked, Measurements must be
            // enabled and the Connect row gone.
            Assert.Contains("row: Measurements", home);
            Assert.DoesNotContain("Measurements (disabled)", home);
            Assert.DoesNotContain("row: Connect", home);
            // The read fills a static array on PelsaDex, so five entries here means the whole
            // measurement list arrived.
            Assert.Equal(5, CydaNex.PelsaDex.measurements.Length);
            Assert.Contains((byte)0x16, world.Unit.Received);
            Assert.Contains((byte)0x01, world.Unit.Received);
            Assert.Equal(radio == "classic", world.Unit.Received.Contains((byte)0x0B));
        }

        [Fact]
        public async Task DeviceListShowsTheUnitOnceAndRefusesAUnitOfAnotherType()
        {
            // Sets the unit's major type to 151 before start, so the app meets a unit whose type
            // differs from the default.
            await using var world = await World.Start(data => data.Device.TypeMajor = 151);
            await world.Tap("row: Connect");
            // Refresh is disabled while scanning; waiting for that first makes sure the scan began
            // before the test waits for its dialog to go.
            await world.Screen.WaitFor("toolbar: Refresh (disabled)");
            string list = await world.Screen.WaitForGone("-- dialog: Scanning", 20000);
            Assert.DoesNotContain("Refresh (disabled)", list);
            // Assert.Single over the screen lines fails if the scan listed the unit twice.
            Assert.Single(list.Split('\n'), line => line.Contains("row: PelsaDex 10042"));
            await world.Tap("row: PelsaDex 10042");
            await world.Tap("button: Connect");
            // The voltages request (0x01) is the last of the read.
            await World.Until(() => world.Unit.Received.Contains((byte)0x01));
            // After reading the unit, the app stays on the Connect page with its dialog rather
            // than moving to the home menu.
            string screen = await world.Screen.WaitFor("-- dialog: Connecting");
            Assert.StartsWith("== Connect ==", screen);
        }

        [Fact]
        public async Task ConnectGetsPastAReplyWithAFrameBehindItAndReadsAgainAfterALostOne()
        {
            await using var world = await World.Start();
            // The transfer mode reply comes with the unit's data-ready request behind it in one
            // chunk; the three voltage replies of the first read are lost, so that read fails and
            // the next one succeeds.
            world.Unit.AppendToReply(0x03, new byte[] { 0x41, 0x00, 0x00, 0x01 });
            world.Unit.LoseReplies(0x01, 3);
            string home = await world.Connect();
            Assert.DoesNotContain("Measurements (disabled)", home);
            Assert.Equal(5, CydaNex.PelsaDex.measurements.Length);
            // More than three 0x01 requests proves a second read happened after the three lost
            // replies.
            Assert.True(world.Unit.Received.Count(code => code == 0x01) > 3);
        }

        [Fact]
        public async Task ClassicUnitWithNoServiceUuidsIsListedConnectsAndCountsAsPaired()
        {
            // Set before World.Start so the unit starts with it; cleared in finally so later tests
            // in the same process see the default.
            Environment.SetEnvironmentVariable("PELSADEX_UUIDS", "none");
            try
            {
                await using var world = await World.Start(radio: "classic");
                Assert.Contains("row: Device info", await world.Connect());
                // The paired count comes from BluetoothClassic's static state and must be exactly
                // one.
                Assert.Equal(1, CydaNex.BluetoothClassic.GetNumberOfPairedDevices());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PELSADEX_UUIDS", null);
            }
        }

        [Fact]
        public async Task LosingTheUnitShowsTheAlertAndConnectComesBack()
        {
            await using var world = await World.Start();
            await world.Connect();
            // "drop" cuts the link from the unit's side; the app must raise its alert and, once
            // that is answered, return to the menu with Connect offered and Measurements disabled.
            world.Unit.Command("drop");
            await world.Screen.WaitFor("-- alert: Device disconnected");
            await world.Screen.Command("answer OK");
            await world.Screen.WaitFor("row: Connect");
            Assert.Contains("Measurements (disabled)", await world.Screen.Render());
        }

        [Fact]
        public async Task CancellingTheReconnectionOfAClassicUnitInASurveyEndsIt()
        {
            await using var world = await StartSurvey("classic");
            // As in an app that has never connected over BLE.
            typeof(ExternalDevice).GetField("connectionTaskCompletionSource", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            try
            {
                world.Unit.Command("drop");
                await world.Screen.WaitFor("-- dialog: The device has disconnected.");
                await world.Screen.Command("answer Cancel");
                await world.Screen.WaitForGone("-- dialog: The device has disconnected.");
                // Cancel must end the reconnection and leave the app with no connected device,
                // which can happen after the dialog closes, hence the wait.
                await World.Until(() => App.Instance.ConnectedDevice == null);
            }
            finally
            {
                // Restores the survey helper's static handlers and flags, so the survey started
                // here does not carry over into later tests.
                SurveyModeHelper.SetDeviceDisconnectionHandlers();
                SurveyModeHelper.IncomingRequestHandler = null;
                SurveyModeHelper.IsInProgress = false;
            }
        }

        [Fact]
        public async Task SwitchingBluetoothOffWhileReconnectingInASurveyEndsTheReconnection()
        {
            await using var world = await StartSurvey("ble");
            try
            {
                world.Unit.Command("drop");
                await world.Screen.WaitFor("-- dialog: The device has disconnected.");
                // Waits 1.5 s after the dialog appears, so the adapter goes off during the
                // reconnection rather than before it starts.
                await Task.Delay(1500);
                Android.Bluetooth.BluetoothAdapter.DefaultAdapter.Disable();
                await world.Screen.WaitForGone("-- dialog: The device has disconnected.");
                // ConnectedDevice must already be null once the dialog has gone, with no further
                // wait.
                Assert.Null(App.Instance.ConnectedDevice);
            }
            finally
            {
                // Turns the adapter back on even when an assertion failed, so later tests can scan
                // and connect.
                Android.Bluetooth.BluetoothAdapter.DefaultAdapter.Enable();
                SurveyModeHelper.SetDeviceDisconnectionHandlers();
                SurveyModeHelper.IncomingRequestHandler = null;
                SurveyModeHelper.IsInProgress = false;
            }
        }

        /// <summary>
        /// Connects over the radio, starts a survey with a metal fitting and waits for its
        /// progress page.
        /// </summary>
        static async Task<World> StartSurvey(string radio)
        {
            // The world is returned undisposed; each caller holds it with await using.
            var world = await World.Start(radio: radio);
            await world.Connect();
            await world.Tap("row: Survey mode");
            await world.Tap("button: Start survey");
            // WaitFor("-- ") returns at the first dialog-like element; a Location alert may come
            // before the fitting question and is answered only when it does.
            if ((await world.Screen.WaitFor("-- ")).Contains("-- alert: Location"))
            {
                await world.Screen.Command("answer OK");
            }
            await world.Screen.WaitFor("-- action sheet: Fitting type");
            await world.Screen.Command("answer Metal");
            await world.Screen.WaitFor("label: Waiting for the device");
            return world;
        }

        [Fact]
        public async Task DeviceInfoShowsNameFirmwareClockBatteryAndLastSync()
        {
            await using var world = await World.Start(data => data.Device.ChargerMilliVolts = 0);
            await world.Connect();
            await world.Tap("row: Device info");
            string info = await world.Screen.WaitFor("== Device info ==");
            Assert.Contains("row: Name | PelsaDex 10042", info);
            Assert.Contains("row: Firmware | FW-150-001-01-12", info);
            // The clock row is a time, two spaces, then today's date as dd-MM-yyyy; the pipe is
            // escaped because it separates cells in the rendered row.
            Assert.Matches("row: Unit clock \\| \\d\\d:\\d\\d:\\d\\d  " + DateTime.Now.ToString("dd-MM-yyyy"), info);
            Assert.Contains("row: Battery | 87% Charge", info);
            // The last sync date uses the current culture's short date pattern ("d"), since the
            // sync happens during this test.
            Assert.Contains("Last sync: " + DateTime.Now.ToString("d"), info);
        }

        [Fact]
        public async Task ABleWriteBeforeServiceDiscoveryIsReportedNotThrown()
        {
            await using var world = await World.Start(radio: "ble");
            await world.Tap("row: Connect");
            await world.Screen.WaitForGone("-- dialog: Scanning", 20000);
            var ble = new LANLAVIO.TIO.BleImplementation();
            // PELSADEX_ADDRESS overrides the unit's address; without it the default address is
            // used.
            string address = Environment.GetEnvironmentVariable("PELSADEX_ADDRESS") ?? "00:80:25:10:00:42";
            // A fresh BleImplementation, separate from the app's own, connects directly to a
            // device built from the unit's name and address.
            Assert.True(ble.ConnectToDevice(new LANLAVIO.TIO.BleDevice(world.Unit.Data.Device.Name, address)));
            // Straight after the connect, before discovery has found the RX characteristic.
            Assert.Null(Record.Exception(() => ble.WriteCharacteristic(0, new byte[] { 0x0A, 0x20, 0xE0, 0x0D })));
        }

        /// <summary>
        /// An hour behind must raise the Set time question and a minute ahead must not, so the
        /// margin is at least 60 seconds and under 3600.
        /// </summary>
        [Theory]
        [InlineData(-3600, true)]
        [InlineData(60, false)]
        public async Task AClockOffByMoreThanTheMarginAsksToSetIt(long offsetSeconds, bool asks)
        {
            await using var world = await World.Start(data => data.Device.ClockOffsetSeconds = offsetSeconds);
            await world.Connect();
            await world.Tap("row: Measurements");
            if (asks)
            {
                await world.Screen.WaitFor("-- alert: Set time");
                await world.Screen.Command("answer Yes");
                await world.Screen.WaitForGone("-- alert: Set time");
                // After Yes, the unit's clock must be within five seconds of the phone's either
                // way, allowing for the time the write takes.
                Assert.InRange(world.Unit.ClockOffsetSeconds, -5, 5);
            }
            else
            {
                // With no clock question, the New recordings offer comes straight after opening
                // Measurements.
                await world.Screen.WaitFor("-- alert: New recordings");
                Assert.DoesNotContain("Set time", await world.Screen.Render());
                Assert.Contains((byte)0x02, world.Unit.Received);
            }
        }
    }
}
