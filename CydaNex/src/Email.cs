/*
 * Builds outgoing emails and hands them to the device's mail composer, in two forms.
 * ComposeReportEmail has the platform IPDFGenerator render a report for a session. It then
 * attaches that PDF and the recording of each selected measurement in PelsaDex.measurements, and
 * opens the composer through EmailObject, which wraps Xamarin.Essentials.
 * ComposeDataGateUploadFailureMail writes an HTTP debug log and a JSON snapshot of Settings into
 * the temp directory, picks up any crash logs, and builds the message with the Plugin.Messaging
 * builder. Outcomes come back as ResultInfo or ComposeEmailResult values, and the failure mail
 * returns the paths of the temporary files it wrote.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using CydaNex.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;
using CydaNex.Services;
using CydaNex.Models;
using System.IO;
using CydaNex.Views;
using CydaNex.ViewModels;
using CydaNex.Helpers;
using System.Linq;
using LANLAVIO.MobileDialog;
using Plugin.Messaging;
using System.Collections;
using SkiaSharp;
using Newtonsoft.Json;

namespace CydaNex
{


    public static class Email
    {
        /// <summary>
        /// Appended after a UTC timestamp (yyyyMMddHHmmss) and the survey name to form the HTTP log
        /// file name.
        /// </summary>
        private const string HTTP_LOG_SUFFIX = "HttpLog.log";
        /// <summary>
        /// The name is fixed, so each failure mail overwrites the previous settings snapshot in the
        /// temp directory.
        /// </summary>
        private const string SETTINGS_FILENAME = "settings.txt";
        private const string SERVICE_EMAIL = "service@devicevendor.example";
        private const string APPS_EMAIL = "appsupport@devicevendor.example";
        private const string MIME_TEXT = "text/plain";
        private const string UPLOAD_FAIL_SUBJECT = "PelsaDex DataGate Upload Failure";
        /// <summary>
        /// {0} receives App.Instance.Version and {1} the tab-indented list of failed actions built
        /// in ComposeDataGateUploadFailureMail.
        /// </summary>
        private const string UPLOAD_FAIL_BODY_FORMAT = "Hi\n\nPelsaDex Pro App Version: {0}\n\nUploading of Survey data to DataGate has failed for the following reasons:\n\n{1}\n\nAvailable log files are attached.\n\n";


        /// <summary>
        /// Shows a loading dialog, generates the PDF at a free path under App.RepDir, and opens the
        /// composer with the PDF and any selected recordings attached. If the PDF fails, no email
        /// is composed and the result is false with ReportFailedGeneratePdf as its message. The
        /// dialog dismissal is queued after either branch.
        /// </summary>
        public static async Task<ResultInfo> ComposeReportEmail(string sessionName, string comment)
        {
            // Starts as a failure so that only a successful SendEmail turns it true.
            ResultInfo result = new ResultInfo(false);

            // BeginInvokeOnMainThread queues the dialog and does not wait for it, so file name
            // selection and PDF generation start at once.
            Device.BeginInvokeOnMainThread(() =>
            {
                LibraryDialog.LoadingDialogShow(AppResources.RepTitle, AppResources.RepGenerating);
            });

            // Existing reports are not overwritten: "Site.pdf" becomes "Site(1).pdf",
            // "Site(2).pdf" and so on until a free name is found. Characters that a file name
            // cannot hold become '_' in the file name only.
            string fileName = string.Concat(sessionName.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            string filePath = System.IO.Path.Combine(App.RepDir, fileName + ".pdf");
            int i = 0;
            while (System.IO.File.Exists(filePath))
            {
                ++i;
                filePath = System.IO.Path.Combine(App.RepDir, string.Format("{0}({1}).pdf", fileName, i));
            }


            // Collects the localized label strings as fields, read from AppResources when this
            // instance is created, and passes them to the PDF generator.
            PdfStrings pdfStrings = new PdfStrings();


            // The generator is resolved through DependencyService, so a platform implementation
            // must be registered; it writes to filePath and reports success as a bool.
            bool pdfSuccess = await Xamarin.Forms.DependencyService.Get<IPDFGenerator>().GeneratePdf(filePath, sessionName, comment, pdfStrings);
            // The subject is the session name; the body is the session name, a blank line, then
            // the comment. Recipients stay empty, so the user fills them in the composer.
            EmailObject email = new EmailObject()
            {
                Subject = sessionName,
                Body = sessionName + "\n\n" + comment
            };


            if (pdfSuccess)
            {
                // The PDF is added first, so it is the first attachment in the dictionary.
                email.AddAttachment(filePath);
                // PelsaDex.measurements must already be filled by ReadDevice or CreateDXmock
                // before a report is composed.
                foreach (AudioMeasurement m in PelsaDex.measurements)
                {
                    if (m.Selected)
                    {
                        // Measurements with a zero FileSize have no recording, and a recording
                        // missing from App.RecDir is skipped without notice.
                        if (m.FileSize != 0)
                        {

                            string recSaveFilePath = System.IO.Path.Combine(App.RecDir, m.FileName);
                            if (System.IO.File.Exists(recSaveFilePath))
                            {
                                // AddAttachment keys by path, so two selected measurements sharing
                                // a FileName make Dictionary.Add throw here, outside the try
                                // below.
                                email.AddAttachment(recSaveFilePath);
                            }
                        }
                    }
                }

                try
                {

                    // SendEmail already converts its own failures into a ResultInfo; this catch
                    // only covers anything escaping it, and that gives a failure with no message.
                    result = await email.SendEmail();

                }
                catch (Exception ex)
                {
                    result = new ResultInfo(false);
                }
            }
            else
            {
                result.Message = AppResources.ReportFailedGeneratePdf;
            }

            // Passed as a method group; the dismissal is queued on the main thread whether or not
            // the PDF succeeded.
            Device.BeginInvokeOnMainThread(LibraryDialog.DismissLoadingDialog);

            return result;
        }


        /// <summary>
        /// Creates emails containing log information of the not successfully upload surveys.
        /// </summary>
        internal static async Task<ComposeEmailResult> ComposeDataGateUploadFailureMail(string surveyName, IEnumerable< UploadInfo> failedItems, IDataGate dataGateSession)
        {
            // Only items with IsSuccess false are reported. If none failed, nothing is written and
            // an empty attachment list is returned with WasComposed false.
            if (!failedItems.Any(x => !x.IsSuccess))
            {
                return new ComposeEmailResult(false, Array.Empty<string>());
            }

            // tempAttachments holds only files this method creates, and it is returned in every
            // later result, including failures.
            var dir = App.TempDir;
            var tempAttachments = new List<string>(5);

            // Create HTTP log file.
            var httpLogFilename = $"{DateTime.UtcNow:yyyyMMddHHmmss}_{surveyName.Replace(" ", "_")}_{HTTP_LOG_SUFFIX}";
            // The survey name only has spaces turned into underscores, e.g. "Main St" gives
            // <timestamp>_Main_St_HttpLog.log.
            var httpLogPath = Path.Combine(dir, httpLogFilename);
            // Each DebugLog entry becomes one line: its Key in round-trip "O" format, " --> ",
            // then its Value.
            var httpLogRows = dataGateSession.DebugLog.Select(x => $"{x.Key:O} --> {x.Value}");
            // A failed write only drops this attachment; the email is still built.
            var httpLogSuccess = await CreateFile(httpLogPath, httpLogRows);
            if (httpLogSuccess)
            {
                tempAttachments.Add(httpLogPath);
            }

            // Create current PelsaDex settings file.
            var settingsFilePath = Path.Combine(dir, SETTINGS_FILENAME);
            // The whole settings JSON is a single line, written as a one-row file.
            var settingsLogRows = new[] { SerialiseSettings() };
            var settingsSuccess = await CreateFile(settingsFilePath, settingsLogRows);
            if (settingsSuccess)
            {
                tempAttachments.Add(settingsFilePath);
            }

            var crashLogPaths = new List<string>();
            try
            {
                // Crash files are attached in place rather than written here, so they never enter
                // tempAttachments. The value is null when the directory is absent, and an
                // exception leaves the empty list.
                crashLogPaths = Directory.Exists(App.CrashDir) ? Directory.GetFiles(App.CrashDir).ToList() : null;
            }
            catch (Exception)
            {
                //Do Nothing
            }

            // Create email.
            var emailMessenger = CreateEmailMessenger();
            // When the device cannot send email, the files already written are still listed in the
            // result.
            if (emailMessenger == null)
            {
                return new ComposeEmailResult(false, tempAttachments);
            }

            // Each failure becomes a tab-indented "Action: Result" line, e.g. two failures give
            // "\tUpload: 500\n\tFinish: timeout".
            var uploadFailuresText = "\t" +
                                     string.Join("\n\t", failedItems.Where(x => !x.IsSuccess).Select(x => x.Action + ": " + x.Result));
            // Sent to the service address with the apps support address in copy; the subject ends
            // with " - " and the survey name.
            var emailBuilder = new EmailMessageBuilder()
                .To(SERVICE_EMAIL)
                .Cc(APPS_EMAIL)
                .Subject(UPLOAD_FAIL_SUBJECT + " - " + surveyName)
                .Body(string.Format(UPLOAD_FAIL_BODY_FORMAT, App.Instance.Version, uploadFailuresText));

            // Every attachment, crash logs included, is declared as text/plain.
            if (tempAttachments.Any())
            {
                foreach (var item in tempAttachments)
                {
                    emailBuilder = emailBuilder.WithAttachment(item, MIME_TEXT);
                }
            }

            if (crashLogPaths != null && crashLogPaths.Any())
            {
                foreach (var item in crashLogPaths)
                {
                    emailBuilder = emailBuilder.WithAttachment(item, MIME_TEXT);
                }
            }

            var email = emailBuilder.Build();

            try
            {
                // An exception from the messenger is reported as not composed, with the temp files
                // still listed.
                emailMessenger.SendEmail(email);
            }
            catch (Exception)
            {
                return new ComposeEmailResult(false, tempAttachments);
            }

            // WasComposed true here means SendEmail returned without throwing.
            return new ComposeEmailResult(true, tempAttachments);
        }

        /// <summary>
        /// Creates an email messenger if it is possible.
        /// </summary>
        internal static IEmailTask CreateEmailMessenger()
        {
            // Returns null instead of a messenger whose CanSendEmail is false, so callers must
            // test for null.
            var emailMessenger = CrossMessaging.Current.EmailMessenger;
            if (!emailMessenger.CanSendEmail)
            {
                return null;
            }

            return emailMessenger;
        }

        /// <summary>
        /// Attempts to create a file with the given <paramref name="filePath"/> and <paramref name="content"/>.
        /// Any exceptions will lead to <c>false</c> being returned.
        /// </summary>
        private static async Task<bool> CreateFile(string filePath, IEnumerable<string> content)
        {
            try
            {
                // WriteAllLinesAsync replaces any existing file at the path and writes UTF-8.
                await File.WriteAllLinesAsync(filePath, content, Encoding.UTF8);
            }
            catch (Exception)
            {
                return false;
            }

            // The existence check after the write is a second guard before the path is reported as
            // created.
            if (!File.Exists(filePath))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Produces a string that represents the current <see cref="Settings"/> values.
        /// </summary>
        private static string SerialiseSettings()
        {
            // The anonymous object's property names become the JSON keys, e.g.
            // {"ServerUrl":…,"CrashReport":…}, with values read at call time.
            return JsonConvert.SerializeObject(new
            {
                Settings.ServerUrl,
                Settings.ServerVersion,
                Settings.AuthenticationExpiry,
                Settings.LastAuthenticationError,
                Settings.Username,
                Settings.ParentAccountId,
                Settings.ConfigLastDeviceID,
                Settings.ConfigLastDeviceName,
                Settings.ConfigLastDeviceType,
                Settings.AppLanguageSettings,
                Settings.SettingsStartUpSettings,
                Settings.SettingsUploadByMobileData,
                Settings.CrashReport
            });
        }

        /// <summary>
        /// Result of ComposeDataGateUploadFailureMail: whether a message was handed off, plus the
        /// temporary files written, which is never null.
        /// </summary>
        internal class ComposeEmailResult
        {
            public ComposeEmailResult(bool wasComposed, IEnumerable<string> temporaryAttachments)
            {
                WasComposed = wasComposed;
                // A null list is rejected, so TemporaryAttachments can always be enumerated
                // without a check.
                TemporaryAttachments = temporaryAttachments ?? throw new ArgumentNullException(nameof(temporaryAttachments));
            }

            public bool WasComposed { get; }

            public IEnumerable<string> TemporaryAttachments { get; }
        }
    }



    /// <summary>
    /// Collects subject, body, recipients and attachments, then opens the platform composer through
    /// Xamarin.Essentials.
    /// </summary>
    public class EmailObject
    {
        public List<string> Recipients { get; set; } = new List<string>();
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
        /// <summary>
        /// Maps each attachment path to its MIME type, or to null to leave the type to
        /// EmailAttachment; each path can be added only once.
        /// </summary>
        private readonly Dictionary<string, string> _fileMimes;

        public EmailObject()
        {
            _fileMimes = new Dictionary<string, string>();
        }

        /// <summary>
        /// Builds an EmailMessage and awaits ComposeAsync. FeatureNotSupportedException gives
        /// EmailError as the message, any other exception gives Error, and otherwise the result is
        /// true.
        /// </summary>
        public async Task<ResultInfo> SendEmail()
        {
            try
            {
                // Create the message
                var message = new Xamarin.Essentials.EmailMessage
                {
                    Subject = Subject,
                    Body = Body,
                    To = Recipients,
                };
                if (_fileMimes.Count > 0)
                {
                    foreach (var fullFilePath in _fileMimes.Keys)
                    {
                        var mime = _fileMimes[fullFilePath];
                        // A null MIME type uses the single-argument EmailAttachment constructor.
                        message.Attachments.Add
                        (
                            mime == null ?
                            new Xamarin.Essentials.EmailAttachment(fullFilePath) :
                            new Xamarin.Essentials.EmailAttachment(fullFilePath, mime)
                        );
                    }
                }

                // Send it
                await Xamarin.Essentials.Email.ComposeAsync(message);

            }
            catch (FeatureNotSupportedException ex)
            {
                return new ResultInfo(false) { Message = AppResources.EmailError };
                // Email is not supported on this device
            } 
            catch (Exception ex)
            {
                return new ResultInfo(false) { Message = AppResources.Error };
                // Some other exception occurred
            }

            return new ResultInfo(true);
        }

        /// <summary>
        /// Add a file attachment by full file path
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="contentType"></param>
        public void AddAttachment(string fileName, string contentType = null)
        {
            // Dictionary.Add throws ArgumentException if the same path is added twice.
            _fileMimes.Add(fileName, contentType);
        }

        /// <summary>
        /// Add a stream of data as an attachment.
        /// Internally this is saved as a temp file before composing the email.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="fileName"></param>
        /// <param name="contentType"></param>
        public void AddAttachment(byte[] data, string fileName, string contentType = null)
        {
            // The bytes go into the cache directory under fileName, replacing any file already
            // there, and are then attached by path.
            var tempDir = FileSystem.CacheDirectory;
            var fullFilePath = Path.Combine(tempDir, fileName);
            File.WriteAllBytes(fullFilePath, data);
            AddAttachment(fullFilePath, contentType);
        }
    }

    /// <summary>
    /// Carries success in Bool plus an optional title and message.
    /// </summary>
    public class ResultInfo
    {
        public bool Bool { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }

        public ResultInfo(bool value, string title = null, string message = null)
        {
            Bool = value;
            Title = title;
            Message = message;
        }
    }

    /// <summary>
    /// Each field is a snapshot of an AppResources string, taken when an instance is created.
    /// </summary>
    public class PdfStrings
    {

        public string RepTitle = AppResources.RepTitle;
        public string RepSiteName = AppResources.RepSiteName;
        public string RepAddress = AppResources.RepAddress;
        public string RepDate = AppResources.RepDate;
        public string RepTime = AppResources.RepTime;
        public string RepDevice = AppResources.RepDevice;
        public string RepOperator = AppResources.RepOperator;
        public string Comments = AppResources.Comments;
        public string RepPage = AppResources.RepPage;
        public string RepMeas = AppResources.RepMeas;
        public string Level = AppResources.Level;
        public string DateTime = AppResources.DateTime;
        public string AddressStr = AppResources.AddressStr;
        public string Latitude = AppResources.Latitude;
        public string Longitude = AppResources.Longitude;
        public string FileName = AppResources.FileName;
    }
}
