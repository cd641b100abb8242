/*
 * Shows grouped survey measurements one survey at a time and uploads each in turn. The constructor
 * keeps the grouped list items, PopulateList loads each item's full Measurement from the database
 * into measurementsToUpload, and UpdateUI rebuilds the bound collection, labels and counts from
 * it. UploadData sends the current survey, checks the database again to count what is still there,
 * shows a summary, then advances surveyIndex and either loads the next survey or leaves the page.
 * PopulateList must run before UploadData, because UploadData reads measurementsToUpload and the
 * recordings list that UpdateUI fills.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Input;
using CydaNex.Resources;
using CydaNex.Models;
using CydaNex.Bases;
using Xamarin.Forms;

namespace CydaNex.ViewModels.SurveyMode
{
    public class SurveyModeUploadViewModel : BindableObjectBase
    {
        #region Constants
        /// <summary>
        /// Both buttons start enabled; RefreshButtonStates turns them off for an upload and back on
        /// afterwards.
        /// </summary>
        bool _isExitButtonEnabled = true;
        bool _isUploadButtonEnabled = true;
        #endregion

        #region Fields
        /// <summary>
        /// Zero-based position in surveys of the survey on screen; labels show it as surveyIndex +
        /// 1.
        /// </summary>
        int surveyIndex;
        readonly List<SurveyMeasurementsList> surveys;
        /// <summary>
        /// Database copies of the current survey's measurements; PopulateList clears and refills
        /// this list for each survey.
        /// </summary>
        List<Measurement> measurementsToUpload;
        /// <summary>
        /// The measurements with a nonzero FileSize, set by UpdateUI; UploadData takes its count
        /// before uploading.
        /// </summary>
        List<Measurement> recordings;
        /// <summary>
        /// Chooses between PopToRootAsync and PopAsync in Exit.
        /// </summary>
        readonly bool shouldPopToRoot;
        readonly PelsadexDatabase database;

        string _surveyNumberLabel;
        bool _isBusy;

        string _surveyDate;
        string _surveyName;
        int _numberOfMeasurements; // Number of measurements in this survey
        int _numberOfRecordings;    // Number of recordings attached to measurements in this survey
        #endregion

        #region Properties
        public ObservableCollection<MeasurementListItem> SurveyMeasurements { get; private set; }

        public bool IsBusy
        {
            get { return _isBusy; }
            set { SetProperty(ref _isBusy, value); }
        }
        public bool IsExitButtonEnabled
        {
            get { return _isExitButtonEnabled; }
            private set { SetProperty(ref _isExitButtonEnabled, value); }
        }
        public bool IsUploadButtonEnabled
        {
            get { return _isUploadButtonEnabled; }
            private set { SetProperty(ref _isUploadButtonEnabled, value); }
        }

        public string SurveyNumberLabel
        {
            get { return _surveyNumberLabel; }
            private set { SetProperty(ref _surveyNumberLabel, value); }
        }

        public string SurveyDate
        {
            get { return _surveyDate; }
            private set { SetProperty(ref _surveyDate, value); }
        }
        public string SurveyName
        {
            get { return _surveyName; }
            private set { SetProperty(ref _surveyName, value); }
        }

        public string NumMeasurementsLabel => '#' + AppResources.GenericMeasurements;
        public int NumMeasurementsValue
        {
            get { return _numberOfMeasurements; }
            private set { SetProperty(ref _numberOfMeasurements, value); }
        }
        public string NumRecordingsLabel => '#' + AppResources.SurveyModeUploadRecordingsLabel;
        public int NumRecordingsValue
        {
            get { return _numberOfRecordings; }
            private set { SetProperty(ref _numberOfRecordings, value); }
        }
        #endregion

        #region Data binding
        /// <summary>
        /// The canExecute delegate reads the flag, so the button follows IsExitButtonEnabled after
        /// ChangeCanExecute is raised.
        /// </summary>
        internal ICommand ExitCommand => new Command(Exit, () => IsExitButtonEnabled);
        internal ICommand UploadCommand => new Command(UploadData, () => IsUploadButtonEnabled);
        internal ICommand SurveyNameCommand => new Command<object>(OnSurveyNameChanged);
        #endregion Data binding

        #region Methods
        public SurveyModeUploadViewModel(List<SurveyMeasurementsList> data, bool doPopToRoot)
        {
            shouldPopToRoot = doPopToRoot;
            SurveyMeasurements = new ObservableCollection<MeasurementListItem>();

            // Organize list into sections and sublists, to be placed into a hierarchical list view
            surveys = data;

            // First, get each survey's ID from its first measurement
            var measurementIDs = new List<int>();
            foreach (var survey in surveys)
            {
                measurementIDs.Add(survey.First().SurveyId);
            }

            // Initialize survey indices
            surveyIndex = 0;

            measurementsToUpload = new List<Measurement>();
            database = PelsadexDatabase.Instance;
        }

        /// <summary>
        /// Fetches the measurements one at a time in list order, each by its MeasurementId, and
        /// then calls UpdateUI, which sets IsBusy back to false.
        /// </summary>
        internal async Task PopulateList()
        {
            IsBusy = true;

            measurementsToUpload.Clear();

            // Get measurements in the ObservableCollection, and retrieve the database's copy of them
            var surveyMeasurements = surveys[surveyIndex];
            foreach (var item in surveyMeasurements)
            {
                var measurement = await database.GetMeasurementAsync(item.MeasurementId);
                measurementsToUpload.Add(measurement);
            }

            UpdateUI();
        }

        /// <summary>
        /// Leaves either by going back to the root page or by popping this page, as set in the
        /// constructor.
        /// </summary>
        void Exit()
        {
            if (shouldPopToRoot)
                App.GeneralNavigation.PopToRootAsync();
            else
                App.GeneralNavigation.PopAsync();
        }

        async void UploadData()
        {
            RefreshButtonStates(false);

            // Save SurveyId, because
            // measurementsToUpload.First().SurveyId will change as soon as 
            // first measurement is successfully deleted
            var surveyId = measurementsToUpload.First().SurveyId;

            // The totals are captured before the upload, so the summary can compare them with what
            // is left in the database afterwards.
            int totalMeasurements = measurementsToUpload.Count;
            int totalRecordings = recordings.Count;

            await new SurveyModeHelper().UploadDataToDataGate(measurementsToUpload, SurveyName, SurveyNumberLabel);

            // Count measurements that have been successfully uploaded
            var measurementsRemaining = new List<Measurement>();
            // A measurement counts as uploaded when its row is no longer found in the database,
            // e.g. 5 sent and 2 still found gives 3 uploaded.
            foreach (var measurement in measurementsToUpload)
            {
                var measurementInDatabase = await database.GetMeasurementAsync(measurement.ID);
                if (measurementInDatabase != null)
                {
                    measurementsRemaining.Add(measurement);
                }
            }

            int measurementsUploaded = totalMeasurements - measurementsRemaining.Count;

            // Count recordings that have been successfully uploaded
            var recordingsRemaining = measurementsRemaining.Where(x => x.FileSize != 0).ToList();
            // Remaining recordings are the remaining measurements with a nonzero FileSize, e.g. 3
            // recordings with 1 of them left gives 2 uploaded.
            int recordingsUploaded = totalRecordings - recordingsRemaining.Count;

            // Four lines separated by CRLF: a measurements heading, its X of Y count, a recordings
            // heading and its X of Y count.
            string uploadSummary = $"{AppResources.GenericMeasurements}\r\n" +
                $"{string.Format(AppResources.SurveyModeUploadedXofY, measurementsUploaded, totalMeasurements)}\r\n" +
                $"{AppResources.SurveyModeUploadRecordingsLabel}\r\n" +
                $"{string.Format(AppResources.SurveyModeUploadedXofY, recordingsUploaded, totalRecordings)}";
            await LibraryDialog.InfoDialogShowAsync(App.GeneralNavigation.CurrentPage, SurveyNumberLabel, uploadSummary);

            // Go to next survey
            ++surveyIndex;
            // With 2 surveys, the first upload moves the index to 1, which is not 2, so the next
            // survey loads; after the second upload the index is 2 and the page exits.
            if (surveyIndex != surveys.Count)
            {
                await PopulateList();
            }
            else // No more surveys to be shown
            {
                Exit();
            }

            // Buttons are re-enabled on both branches, including after Exit.
            RefreshButtonStates(true);
        }

        void UpdateUI()
        {
            IsBusy = true;
            SurveyMeasurements.Clear();

            // Arguments are the 1-based survey number and the total, e.g. index 0 of 3 surveys
            // passes 1 and 3.
            SurveyNumberLabel = string.Format(AppResources.SurveyModeUploadSurveyLabel, surveyIndex + 1, surveys.Count);
            foreach (Measurement measurement in measurementsToUpload)
            {
                // The last argument marks whether the measurement has a recording attached.
                SurveyMeasurements.Add(new MeasurementListItem(measurement.ID, measurement.SurveyId, measurement.LocationAddress, measurement.Min_m, measurement.LeakState, measurement.FileSize != 0));
            }

            // Set label to the first measurement's time
            SurveyName = SurveyModeHelper.GetDefaultSurveyName(measurementsToUpload.First());
            // The date heading comes from the grouped list's Title for this survey.
            SurveyDate = surveys[surveyIndex].Title;
            NumMeasurementsValue = SurveyMeasurements.Count;

            recordings = measurementsToUpload.Where(x => x.FileSize != 0).ToList();
            NumRecordingsValue = recordings.Count;

            IsBusy = false;
        }

        /// <summary>
        /// The edited name is stored in SurveyName, which UploadData passes to the upload.
        /// </summary>
        void OnSurveyNameChanged(object newName)
        {
            SurveyName = (string)newName;
        }

        void RefreshButtonStates(bool enabled)
        {
            // Sets both flags together, then raises ChangeCanExecute so bound buttons ask their
            // canExecute delegates again.
            IsExitButtonEnabled = IsUploadButtonEnabled = enabled;
            ((Command)ExitCommand).ChangeCanExecute();
            ((Command)UploadCommand).ChangeCanExecute();
        }
        #endregion Methods
    }
}
