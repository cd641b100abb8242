/*
 * Checks the PDF report built from measurements picked on the share page. A helper connects and
 * opens sharing; a test then picks bars, answers the missing location and missing recordings
 * questions, fills the summary fields and sends. The emailing test puts a small local web app in
 * front of the map services to capture the marker list. It then opens the stored PDF with
 * iTextSharp and reads its page content as Latin-1 text. Sent mail appears as a folder under the
 * phone data's outbox.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace CydaNex.Tests
{
    /// <summary>
    /// J15: the PDF report of the measurements selected in sharing mode, and its email.
    /// </summary>
    public class ReportTests
    {
        [Fact]
        public async Task EmailingThreeMeasurementsStoresTheReportAndSendsItWithTheirRecordings()
        {
            await using var world = await World.Start(web: true);
            await OpenSharing(world);
            await world.Tap("toolbar: Select none");
            foreach (int bar in new[] { 1, 3, 5 })
            {
                await world.Tap("bar " + bar + ":");
            }
            await world.Tap("button: Email");
            // Measurement 3 has no position; 1 and 3 have recordings not downloaded yet.
            await world.Screen.WaitFor("-- alert: Missing location");
            await world.Screen.Command("answer Proceed");
            await world.Screen.WaitFor("-- alert: Missing recordings");
            await world.Screen.Command("answer Download");
            string summary = await world.Screen.WaitFor("== Measurement report ==", 30000);
            await Type(world, summary, "label: Site name", "Bute St / Dock Rd");
            await Type(world, summary, "label: Operator", "Jane Doe");
            await Type(world, summary, "label: Comments", "Leak near the valve");
            // The map's requests pass through here on their way to the web services.
            string[] markers = null;
            // Port 0 lets the system choose a free port; maps.Urls gives the actual address only
            // after StartAsync.
            await using var maps = WebApplication.Create(new[] { "--urls=http://127.0.0.1:0" });
            maps.Run(context =>
            {
                if (context.Request.Path == "/maps/api/staticmap")
                {
                    // Keeps the markers of the static map request for the check at the end; the
                    // array stays null if no such request came.
                    markers = context.Request.Query["markers"].ToArray();
                }
                // Every request, map or not, is redirected unchanged to World's web services, so
                // the report still gets their answers.
                context.Response.Redirect(world.WebAddress + context.Request.Path + context.Request.QueryString);
                return Task.CompletedTask;
            });
            await maps.StartAsync();
            // Set only now, before the second Email tap, which builds the report and its map.
            CydaNex.Helpers.Settings.MapServicesUrl = maps.Urls.First();
            await world.Tap("button: Email");
            await world.Screen.WaitFor("== Share ==", 30000);

            // The slash in the site name becomes an underscore in the file name.
            string report = Path.Combine(PhoneSession.StorageFolder, "Reports", "Bute St _ Dock Rd.pdf");
            Assert.True(File.Exists(report));
            string mail = Directory.GetDirectories(Path.Combine(PhoneSession.DataFolder, "outbox")).Single();
            // Ordinal order puts the names starting with upper-case letters before message.txt.
            Assert.Equal(new[] { "Bute St _ Dock Rd.pdf", "R0001.wav", "R0003.wav", "message.txt" },
                Directory.GetFiles(mail).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal));
            Assert.Contains("Subject: Bute St / Dock Rd", File.ReadAllText(Path.Combine(mail, "message.txt")));

            // The standard fonts leave the text readable in the pages' content streams.
            var reader = new PdfReader(report);
            string page1 = Encoding.Latin1.GetString(reader.GetPageContent(1));
            string page2 = Encoding.Latin1.GetString(reader.GetPageContent(2));
            Assert.Equal(2, reader.NumberOfPages);
            Assert.Contains("(Jane Doe)", page1);
            // The bar chart and the map are drawn on the first page.
            Assert.Equal(2, Regex.Matches(page1, @"/img\d+ Do").Count);
            Assert.Contains("(Leak near the valve)", page2);
            // Splitting on "(Measurement " and subtracting one counts the entries: three, one per
            // picked bar.
            Assert.Equal(3, page2.Split("(Measurement ").Length - 1);
            Assert.Contains("(Bute St / Dock Rd)", page2);
            Assert.Contains("(Page 2 of 2)", page2);
            reader.Close();
            // The map's letters are those of the entries: A for measurement 1, C for measurement 5.
            Assert.Equal(new[] { "color:blue|label:A|51.48306,-3.18603", "color:blue|label:C|51.47402,-3.17261" }, markers);
        }

        [Fact]
        public async Task CancelAtTheMissingLocationQuestionSendsNothing()
        {
            await using var world = await World.Start(web: true);
            // All measurements start selected; measurement 3 has no position.
            await OpenSharing(world);
            await world.Tap("button: Email");
            await world.Screen.WaitFor("-- alert: Missing location");
            await world.Screen.Command("answer Cancel");
            // Waits a second so any late dialog or page change shows before the screen is read.
            await Task.Delay(1000);
            string screen = await world.Screen.Render();
            Assert.StartsWith("== Share ==", screen);
            Assert.DoesNotContain("-- alert", screen);
            Assert.False(Directory.Exists(Path.Combine(PhoneSession.DataFolder, "outbox")));
            // The Reports folder must already exist, since GetFiles throws otherwise, and it must
            // hold no file.
            Assert.Empty(Directory.GetFiles(Path.Combine(PhoneSession.StorageFolder, "Reports")));
        }

        /// <summary>
        /// Connects, opens the measurements (skipping the download offer) and their share page.
        /// </summary>
        private static async Task OpenSharing(World world)
        {
            await world.Connect();
            await world.Tap("row: Measurements");
            await world.Screen.WaitFor("-- alert: New recordings");
            await world.Screen.Command("answer Skip");
            await world.Tap("button: [F16C]");
            await world.Screen.WaitFor("== Share ==");
        }

        private static async Task Type(World world, string screen, string label, string text)
        {
            // The entry field is the numbered line right below its label; the type command must
            // return null.
            Assert.Null(await world.Screen.Command("type " + (PhoneSession.LineNumber(screen, label) + 1) + " " + text));
        }
    }
}
