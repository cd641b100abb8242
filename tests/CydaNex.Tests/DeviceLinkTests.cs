using System;
using System.Linq;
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
        [Theory]
        [InlineData("ble")]
        [InlineData("classic")]
        public async Task ConnectReadsTheUnitAndTheHomeMenuFollows(string radio)
        {
            await using var world = await World.Start(radio: radio);
            string home = await world.Connect();
            Assert.Contains("row: Measurements", home);
            Assert.DoesNotContain("Measurements (disabled)", home);
            Assert.DoesNotContain("row: Connect", home);
            Assert.Equal(5, CydaNex.PelsaDex.measurements.Length);
            Assert.Contains((byte)0x16, world.Unit.Received);
            Assert.Contains((byte)0x01, world.Unit.Received);
            Assert.Equal(radio == "classic", world.Unit.Received.Contains((byte)0x0B));
        }

        [Fact]
        public async Task DeviceListShowsTheUnitOnceAndRefusesAUnitOfAnotherType()
        {
            await using var world = await World.Start(data => data.Device.TypeMajor = 151);
            await world.Tap("row: Connect");
            string list = await world.Screen.WaitForGone("-- dialog: Scanning", 20000);
            Assert.Single(list.Split('\n'), line => line.Contains("row: PelsaDex 10042"));
            await world.Tap("row: PelsaDex 10042");
            await world.Tap("button: Connect");
            // The voltages request (0x01) is the last of the read.
            await World.Until(() => world.Unit.Received.Contains((byte)0x01));
            string screen = await world.Screen.WaitFor("-- dialog: Connecting");
            Assert.StartsWith("== Connect ==", screen);
        }

        [Fact]
        public async Task LosingTheUnitShowsTheAlertAndConnectComesBack()
        {
            await using var world = await World.Start();
            await world.Connect();
            world.Unit.Command("drop");
            await world.Screen.WaitFor("-- alert: Device disconnected");
            await world.Screen.Command("answer OK");
            await world.Screen.WaitFor("row: Connect");
            Assert.Contains("Measurements (disabled)", await world.Screen.Render());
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
            Assert.Matches("row: Unit clock \\| \\d\\d:\\d\\d:\\d\\d  " + DateTime.Now.ToString("dd-MM-yyyy"), info);
            Assert.Contains("row: Battery | 87% Charge", info);
            Assert.Contains("Last sync: " + DateTime.Now.ToString("d"), info);
        }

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
                Assert.InRange(world.Unit.ClockOffsetSeconds, -5, 5);
            }
            else
            {
                await world.Screen.WaitFor("-- alert: New recordings");
                Assert.DoesNotContain("Set time", await world.Screen.Render());
                Assert.Contains((byte)0x02, world.Unit.Received);
            }
        }
    }
}
