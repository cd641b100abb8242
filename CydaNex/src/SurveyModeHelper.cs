using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CydaNex.Helpers;
using CydaNex.Models;
using CydaNex.Resources;
using CydaNex.Services;
using CydaNex.ViewModels;
using Plugin.Geolocator.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CydaNex
{
    /// <summary>
    /// State of the running survey shared by Diag and the survey-mode pages, and the upload of
    /// stored survey measurements to DataGate.
    /// </summary>
    public class SurveyModeHelper
    {
        /// <summary>
        /// Firmware from which the unit runs survey mode (the version that also added gain to the
        /// measurement record that Diag.FetchMeasurement reads).
        /// </summary>
        const int SURVEY_FIRMWARE_MAJOR = 1;
        const int SURVEY_FIRMWARE_MINOR = 10;

        public static bool IsInProgress { get; set; }
        /// <summary>
        /// The phone's number for the running survey, kept with each stored measurement.
        /// </summary>
        public static int SurveyId { get; set; }
        public static bool HasUserTerminated { get; set; }
        public static bool AppIsInBackground { get; set; }
        /// <summary>
        /// The last position and its address text.
        /// </summary>
        public static (Position, string) Location { get; set; }
        public static int NewMeasurementCount { get; set; }
        /// <summary>
        /// Receives the unit's survey requests (request code, frame).
        /// </summary>
        public static Action<byte, byte[]> IncomingRequestHandler { get; set; }

        /// <summary>
        /// True when a unit is connected whose firmware is at least 1.10.
        /// </summary>
        public static bool IsSurveyModeSupported =>
            PelsaDex.IsConnected
            && (PelsaDex.vermaj > SURVEY_FIRMWARE_MAJOR || (PelsaDex.vermaj == SURVEY_FIRMWARE_MAJOR && PelsaDex.vermin >= SURVEY_FIRMWARE_MINOR));

        /// <summary>
        /// Starts the state of a new survey; the survey number is the start time in Unix seconds.
        /// </summary>
        internal static void BeginSurvey()
        {
            SurveyId = Utility.GetDateTimeNowUnix();
            NewMeasurementCount = 0;
            HasUserTerminated = false;
            IsInProgress = true;
        }

        /// <summary>
        /// Name offered for a survey: user name, the street of the measurement's address (the part
        /// before the first comma) and its time.
        /// </summary>
        public static string GetDefaultSurveyName(Measurement measurement)
        {
            string street = measurement.LocationAddress ?? string.Empty;
            int comma = street.IndexOf(',');
            if (comma >= 0)
            {
                street = street.Substring(0, comma);
            }
            return Utility.GenerateDefaultSurveyName(measurement.TimeUTC, street.Trim());
        }

        /// <summary>
        /// Upload needs internet access, and, unless the setting allows mobile data, a connection
        /// that is not mobile data only.
        /// </summary>
        public static bool IsDataUploadAllowed(bool showDialog)
        {
            string reason = null;
            if (!LibraryNetwork.IsConnected())
            {
                reason = AppResources.PleaseConn;
            }
            else if (!Settings.SettingsUploadByMobileData && IsOnMobileDataOnly())
            {
                reason = AppResources.SurveyModeUploadNoMobileData;
            }

            if (reason != null && showDialog)
            {
                LibraryDialog.InfoDialogShow(App.GeneralNavigation.CurrentPage, AppResources.Connection, reason);
            }
            return reason == null;
        }

        static bool IsOnMobileDataOnly()
        {
            var profiles = Connectivity.ConnectionProfiles;
            return profiles.Contains(ConnectionProfile.Cellular)
                && !profiles.Contains(ConnectionProfile.WiFi)
                && !profiles.Contains(ConnectionProfile.Ethernet);
        }

        /// <summary>
        /// Outside the progress page a lost unit is handled by the app: alert and stored device
        /// cleared.
        /// </summary>
        public static void SetDeviceDisconnectionHandlers()
        {
            ExternalDevice.OnDisconnect = App.OnDeviceDisconnected;
            ExternalDevice.SetDisconnectionHandlers(OnClassicDisconnected, App.OnDeviceDisconnected);
        }

        static void OnClassicDisconnected(object sender, EventArgs args)
        {
            App.OnDeviceDisconnected();
        }

        /// <summary>
        /// Uploads one stored survey: login, the survey (created once, its server id kept on the
        /// rows), the measurements and each recording. Rows that reached the server are deleted
        /// from the database; the others stay for a later attempt. On failure the upload-failure
        /// email is offered.
        /// </summary>
        public async Task UploadDataToDataGate(List<Measurement> measurements, string surveyName, string surveyLabel)
        {
            var rows = measurements.Where(x => x != null).ToList();
            if (rows.Count == 0)
            {
                return;
            }

            Page page = App.GeneralNavigation.CurrentPage;
            IDataGate dataGate = App.CreateDataGate();
            var rowOf = rows.ToDictionary(ToAudioMeasurement);
            var survey = new Survey(rowOf.Keys)
            {
                SurveyId = Math.Max(rows[0].DataGateSurveyId, 0),
                Name = surveyName,
                PelsaDexSerial = rows[0].PelsaDexSerial
            };
            var steps = new List<UploadInfo>();
            List<AudioMeasurement> sent;
            UserCredentials credentials;

            // A login that the server refused is asked for again, and the upload starts over.
            do
            {
                credentials = await new LoginPageViewModel(dataGate).GetCredentials(page);
                if (credentials == null || !credentials.IsLoggedIn)
                {
                    return;
                }
                dataGate.BaseUrl = credentials.FullServerUrl;
                steps.Clear();

                await LibraryDialog.LoadingShowAsync(surveyLabel, AppResources.DataGateUploading, null, null);
                try
                {
                    sent = await DataGateUploadViewModel.SendSurveyAsync(dataGate, credentials, survey, steps);
                }
                finally
                {
                    await LibraryDialog.LoadingDismissAsync();
                }
            }
            while (!credentials.IsLoggedIn);

            var database = PelsadexDatabase.Instance;
            foreach (var pair in rowOf)
            {
                if (sent.Contains(pair.Key))
                {
                    await database.DeleteMeasurementAsync(pair.Value);
                }
                else if (survey.SurveyId > 0 && pair.Value.DataGateSurveyId != survey.SurveyId)
                {
                    pair.Value.DataGateSurveyId = survey.SurveyId;
                    await database.SaveMeasurementAsync(pair.Value);
                }
            }

            if (steps.Any(x => !x.IsSuccess))
            {
                await DataGateUploadViewModel.OfferFailureEmail(page, surveyName, steps, dataGate);
            }
        }

        static AudioMeasurement ToAudioMeasurement(Measurement row)
        {
            return new AudioMeasurement
            {
                Min_m = row.Min_m,
                Max_m = row.Max_m,
                Mean_m = row.Mean_m,
                Gain_m = row.Gain_m,
                Hp_freq = row.Hp_freq,
                Lp_freq = row.Lp_freq,
                TimeUTC = row.TimeUTC,
                Latitude = row.Latitude,
                Longitude = row.Longitude,
                LocationAddress = row.LocationAddress,
                FileSize = row.FileSize,
                FileName = row.FileName
            };
        }
    }
}
