using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CydaNex.Bases;
using CydaNex.Interfaces;
using CydaNex.Models;
using CydaNex.Pages;
using CydaNex.Resources;
using CydaNex.ViewModels;
using LANLAVIO.DataCore.Client;
using Xamarin.Forms;

namespace CydaNex.Services
{
    /// <summary>
    /// Uploads a survey to DataGate on its own page: login, survey, measurements, then each
    /// recording, one step row each. On failure the upload-failure email is offered.
    /// </summary>
    internal class DataGateUploadViewModel : BindableObjectBase, IPageViewModel
    {
        private readonly IDataGate _dataGate;
        private readonly Survey _survey;
        private bool _isBusy;
        private bool _wasSuccess;
        private string _status;

        public DataGateUploadViewModel(IDataGate dataGate, INavigationService navigation, Survey survey)
        {
            _dataGate = dataGate;
            _survey = survey;
            Navigation = navigation;
            DoneCommand = new Command(OnDone, () => !IsBusy);
        }

        public INavigationService Navigation { get; }
        public string SurveyName => _survey.Name;
        public ObservableCollection<UploadInfo> Steps { get; } = new ObservableCollection<UploadInfo>();
        public ICommand DoneCommand { get; }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    ((Command)DoneCommand).ChangeCanExecute();
                }
            }
        }

        public string Status
        {
            get => _status;
            private set => SetProperty(ref _status, value);
        }

        public async Task NavigateToPage()
        {
            if (!SurveyModeHelper.IsDataUploadAllowed(true))
            {
                return;
            }
            await Navigation.NavigateTo(new DataGateUploadPage(this));
            await UploadAsync();
        }

        private async Task UploadAsync()
        {
            IsBusy = true;
            Status = AppResources.DataGateUploading;

            UserCredentials credentials;
            bool loggedIn;
            // A login that the server refused is asked for again, and the upload starts over.
            do
            {
                Steps.Clear();
                UploadInfo login = AddStep(Steps, AppResources.DataGateStepLogin);
                credentials = await new LoginPageViewModel(_dataGate).GetCredentials(Navigation.CurrentPage);
                loggedIn = credentials != null && credentials.IsLoggedIn;
                login.Complete(loggedIn, loggedIn ? credentials.Username : AppResources.DataGateNotLoggedIn);

                if (loggedIn)
                {
                    _dataGate.BaseUrl = credentials.FullServerUrl;
                    await SendSurveyAsync(_dataGate, credentials, _survey, Steps);
                }
            }
            while (loggedIn && !credentials.IsLoggedIn);

            _wasSuccess = Steps.All(x => x.IsSuccess);
            Status = _wasSuccess ? AppResources.DataGateUploadComplete : AppResources.DataGateUploadFailed;
            IsBusy = false;

            // A cancelled login is no server failure, so no report is offered for it.
            if (loggedIn && !_wasSuccess)
            {
                await OfferFailureEmail(Navigation.CurrentPage, _survey.Name, Steps, _dataGate);
            }
        }

        /// <summary>
        /// After a full upload back to the measurements page, otherwise back to the survey page.
        /// </summary>
        private async void OnDone()
        {
            if (!_wasSuccess || !await Navigation.NavigateBackTo<MeasurementsPage>())
            {
                await Navigation.NavigateBack();
            }
        }

        private static UploadInfo AddStep(ICollection<UploadInfo> steps, string action)
        {
            var step = new UploadInfo(action);
            steps.Add(step);
            return step;
        }

        /// <summary>
        /// Creates the survey on the server unless it has an id already, sends its measurements,
        /// then each recording found in the recordings folder; adds a step for each call.
        /// Returns the measurements that reached the server with their recording. A token that the
        /// server refuses is dropped from the credentials, so that the login is asked for again.
        /// </summary>
        internal static async Task<List<AudioMeasurement>> SendSurveyAsync(IDataGate dataGate, UserCredentials credentials, Survey survey, ICollection<UploadInfo> steps)
        {
            var sent = new List<AudioMeasurement>();
            string token = credentials.Token;
            bool Refused(int? errorCode)
            {
                bool refused = errorCode == (int)DataGateException.ErrorCode.TokenExpired || errorCode == (int)DataGateException.ErrorCode.TokenInvalid;
                if (refused)
                {
                    credentials.OnLoggedOut();
                }
                return refused;
            }

            if (survey.SurveyId <= 0)
            {
                UploadInfo create = AddStep(steps, AppResources.DataGateStepSurvey);
                DataGateResult<Survey> created = await dataGate.CreateSurveyAsync(token, survey);
                create.Complete(created.WasSuccess, created.WasSuccess ? survey.Name : created.ErrorMessage);
                if (!created.WasSuccess)
                {
                    Refused(created.ErrorCode);
                    return sent;
                }
            }

            UploadInfo values = AddStep(steps, AppResources.DataGateStepMeasurements);
            DataGateResult<bool> valuesResult = await dataGate.SendMeasurementsAsync(token, survey.SurveyId, survey.Measurements);
            values.Complete(valuesResult.WasSuccess, valuesResult.WasSuccess ? survey.Measurements.Count.ToString() : valuesResult.ErrorMessage);
            if (!valuesResult.WasSuccess)
            {
                Refused(valuesResult.ErrorCode);
                return sent;
            }

            foreach (AudioMeasurement measurement in survey.Measurements)
            {
                string path = measurement.FileSize == 0 || string.IsNullOrEmpty(measurement.FileName) ? null : Path.Combine(App.RecDir, measurement.FileName);
                // A recording that was never downloaded is not sent; the measurement itself is.
                if (path == null || !File.Exists(path))
                {
                    sent.Add(measurement);
                    continue;
                }

                UploadInfo recording = AddStep(steps, measurement.FileName);
                DataGateResult<bool> recordingResult = await dataGate.SendRecordingAsync(token, survey.SurveyId, measurement.TimeUTC, path);
                recording.Complete(recordingResult.WasSuccess, recordingResult.WasSuccess ? AppResources.DataGateStepDone : recordingResult.ErrorMessage);
                if (recordingResult.WasSuccess)
                {
                    sent.Add(measurement);
                }
                else if (Refused(recordingResult.ErrorCode))
                {
                    return sent;
                }
            }
            return sent;
        }

        /// <summary>
        /// Lists the failed steps and offers the upload-failure email with the HTTP log.
        /// </summary>
        internal static async Task OfferFailureEmail(Page page, string surveyName, IEnumerable<UploadInfo> steps, IDataGate dataGate)
        {
            string failures = string.Join("\n", steps.Where(x => !x.IsSuccess).Select(x => x.Action + ": " + x.Result));
            if (!await LibraryDialog.InfoDialogShow(page, AppResources.DataGateUploadFailed, failures + "\n\n" + AppResources.DataGateUploadSendReport, AppResources.Yes, AppResources.No))
            {
                return;
            }

            Email.ComposeEmailResult result = await Email.ComposeDataGateUploadFailureMail(surveyName, steps, dataGate);
            if (!result.WasComposed)
            {
                foreach (string file in result.TemporaryAttachments)
                {
                    File.Delete(file);
                }
                await LibraryDialog.InfoDialogShowAsync(page, AppResources.Error, AppResources.EmailError);
            }
        }
    }
}
