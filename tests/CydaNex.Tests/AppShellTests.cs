/*
 * Each test starts the app through PhoneSession.Start, drives it with text commands on the
 * rendered screen ("answer" for alerts, "row" with a line number), and waits for expected lines.
 * It then checks what the phone stubs left on disk: outbox files under PhoneSession.DataFolder and
 * the folders under PhoneSession.StorageFolder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CydaNex.Tests
{
    /// <summary>
    /// J01-J04: the privacy notice, the start-up checks, the home menu and the crash report.
    /// </summary>
    public class AppShellTests
    {
        [Fact]
        public async Task PrivacyNoticeAcceptClearsItAndViewPolicyBringsItBackOnResume()
        {
            // The privacy notice comes up as an alert on start; View policy opens the policy link,
            // which the Launcher stub writes to the outbox instead of handing it to another app.
            var (host, screen) = await PhoneSession.Start();
            await screen.WaitFor("-- alert: Privacy notice");
            await screen.Command("answer View policy");
            string outbox = Path.Combine(PhoneSession.DataFolder, "outbox");
            // Searched recursively, because emails get their own subfolder in the outbox while
            // links are plain files.
            Assert.Contains(Directory.GetFiles(outbox, "*", SearchOption.AllDirectories).Select(File.ReadAllText),
                text => text.Contains("https://www.vendor.example/privacy-policy-mobile-apps/"));
            await host.Sleep();
            await host.Resume();
            await screen.WaitFor("-- alert: Privacy notice");
            await screen.Command("answer Accept");
            await host.Sleep();
            await host.Resume();
            // Viewing the policy did not accept it, so the earlier resume brought the notice back;
            // after Accept, Settle lets the resume finish before the render, so a notice that came
            // back late would still be seen.
            await screen.Settle();
            Assert.DoesNotContain("Privacy notice", await screen.Render());
        }

        [Fact]
        public async Task StartUpMakesTheStorageFoldersWhenStorageIsGranted()
        {
            var (host, screen) = await PhoneSession.Start();
            await screen.WaitFor("Privacy notice");
            foreach (string folder in new[] { "Recordings", "Temp", "Reports", "Crash" })
            {
                Assert.True(Directory.Exists(Path.Combine(PhoneSession.StorageFolder, folder)), folder);
            }
        }

        [Fact]
        public async Task StartUpWithStorageRefusedShowsTheStorageDialogAndMakesNoFolder()
        {
            // The Permissions stub denies StorageWrite, so start-up shows the storage alert and
            // does not even create the storage folder.
            var (host, screen) = await PhoneSession.Start(denyPermissions: "StorageWrite");
            await screen.WaitFor("-- alert: Storage");
            Assert.False(Directory.Exists(PhoneSession.StorageFolder));
        }

        [Fact]
        public async Task StartUpWithLocationOffShowsTheLocationAlert()
        {
            var (host, screen) = await PhoneSession.Start(locationOff: true);
            await screen.WaitFor("Location services are off");
        }

        [Fact]
        public async Task HomeMenuListsTheFunctionsWithMeasurementsDisabledUntilConnected()
        {
            var (host, screen) = await PhoneSession.Start();
            await screen.WaitFor("Privacy notice");
            await screen.Command("answer Accept");
            string home = await screen.Render();
            // Rows are the lines holding "row: "; the home menu must show exactly these four, with
            // Measurements marked disabled while no device is connected.
            string[] rows = home.Split('\n').Where(l => l.Contains("row: ")).ToArray();
            Assert.Equal(4, rows.Length);
            Assert.Contains("row: Survey mode", rows[0]);
            Assert.Contains("row: Measurements (disabled)", rows[1]);
            Assert.Contains("row: Connect", rows[2]);
            Assert.Contains("row: Settings", rows[3]);
            // LineNumber turns a row's text into the line number that the row command takes;
            // tapping the disabled Measurements row must leave the home page showing.
            await screen.Command("row " + PhoneSession.LineNumber(home, "row: Measurements"));
            Assert.StartsWith("== CydaNex ==", await screen.Render());
            await screen.Command("row " + PhoneSession.LineNumber(home, "row: Connect"));
            await screen.WaitFor("== Connect ==");
            await screen.WaitForGone("-- dialog: Scanning", 20000);
        }

        [Fact]
        public async Task CrashReportIsOfferedOnTheNextStartAndSentOrKept()
        {
            // One data folder serves all three starts, so stored answers and crash files carry
            // over from one start to the next.
            string data = PhoneSession.NewDataFolder();
            var (host, screen) = await PhoneSession.Start(data);
            await screen.WaitFor("Privacy notice");
            await screen.Command("answer Accept");
            CauseUnobservedTaskException();
            string crashFolder = Path.Combine(PhoneSession.StorageFolder, "Crash");
            Assert.NotEmpty(Directory.GetFiles(crashFolder));

            (host, screen) = await PhoneSession.Start(data);
            await screen.WaitFor("-- alert: Unexpected error");
            await screen.Command("answer Skip");
            Assert.NotEmpty(Directory.GetFiles(crashFolder));

            CauseUnobservedTaskException();
            (host, screen) = await PhoneSession.Start(data);
            await screen.WaitFor("-- alert: Unexpected error");
            // Send empties the Crash folder and hands a mail to the Email stub, found in the
            // outbox by the support address and the exception's message.
            await screen.Command("answer Send");
            Assert.Empty(Directory.GetFiles(crashFolder));
            string[] mails = Directory.GetFiles(Path.Combine(data, "outbox"), "*", SearchOption.AllDirectories);
            Assert.Contains(mails.Select(File.ReadAllText), text => text.Contains("appsupport@support.example") && text.Contains("Crash test"));
        }

        /// <summary>
        /// Only the continuation is waited on, so the faulted task's exception is never observed;
        /// once the collector finalizes that task, the runtime raises
        /// TaskScheduler.UnobservedTaskException, and the three collect-and-finalize rounds make
        /// that happen before this returns.
        /// </summary>
        static void CauseUnobservedTaskException()
        {
            RunFaultedTask();
            for (int i = 0; i < 3; i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// NoInlining keeps the task reference in this frame only, so the task is unreachable as
        /// soon as the method returns and can be collected.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void RunFaultedTask()
        {
            Task.Run(() => throw new InvalidOperationException("Crash test")).ContinueWith(_ => { }).Wait();
        }
    }
}
