/*
 * Shows the measurements held in the shared PelsaDex.measurements array as an OxyPlot column
 * chart, one bar per measurement, and tracks which ones are selected. In single-select mode one
 * measurement at a time is shown with its level, time and location; in sharing mode taps toggle
 * several selections that drive the email and survey buttons and a session name. InitialisePlot
 * builds the axes, the bars and a dot for each measurement that has a recording, and
 * FinalisePlotSetup then recolours the bars and attaches the touch handlers. A tap runs through
 * SelectElement, UpdateShareButtons, CheckForAssociatedFile and ChangeSessionName in that order.
 * Refresh re-reads the device, rebuilds the chart, syncs the device clock and offers to download
 * recordings that are not yet on disk.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using OxyPlot.Annotations;
using MobileDialogs;
using CydaNex.Resources;

namespace CydaNex.ViewModels
{
    /// <summary>
    /// Chart state sits in the dataSeries, xAxis and yAxis fields, which are rebuilt together on
    /// refresh; the selection flags live on the shared measurement objects, not in this class.
    /// </summary>
    public class MeasurementsViewModel : CydaNex.Bases.BindableObjectBase
    {
        #region Constants
        /// <summary>
        /// Selected bars use SELECTED_BAR and all others NORMAL_BAR; GREEN and RED colour the
        /// recording dots by whether the file exists locally.
        /// </summary>
        private static readonly OxyColor SELECTED_BAR = OxyColor.FromRgb(128, 239, 122);
        private static readonly OxyColor GREEN = OxyColor.FromRgb(0, 145, 0);
        private static readonly OxyColor NORMAL_BAR = OxyColor.FromRgb(77, 164, 249);
        private static readonly OxyColor RED = OxyColor.FromRgb(255, 0, 0);
        private static readonly OxyColor TRANSPARENT = OxyColor.FromArgb(0, 0, 0, 0);
        /// <summary>
        /// Moves each dot slightly to the right in screen units from its data position, which is
        /// the bar's category at level zero.
        /// </summary>
        private static readonly ScreenVector DOT_OFFSET = new ScreenVector(0.6, 0);
        private static readonly double FONT_SIZE = Device.GetNamedSize(NamedSize.Small, typeof(Label));
        /// <summary>
        /// Upper end of the first visible x range, so at most six categories show before panning;
        /// with 3 measurements Maximum becomes 3, and with 10 it becomes 6.
        /// </summary>
        private const int DEFAULT_MAX = 6;
        /// <summary>
        /// Used as xAxis.MaximumRange, so zooming out never shows more than 21 category units at
        /// once.
        /// </summary>
        private const int MAXIMUM_MAX = 21;
        /// <summary>
        /// Largest movement on either axis between touch start and touch end that still counts as a
        /// tap.
        /// </summary>
        private const double TOLERANCE = 5;    // pixels
        #endregion

        #region Fields
        private PlotModel _plot;
        private string _playButtonText;
        private int _playbackProgress;
        private string _timeRemaining;
        private string _timeElapsed;
        private string _sessionName = string.Empty;
        private bool _isPlaybackGridEnabled;
        private bool _isPlayButtonEnabled;
        private bool _isEmailButtonEnabled = true;
        private bool _isDataGateButtonEnabled = true;
        private bool _isWaveImageVisible;
        private Label _recordingDurationLabel = new Label();
        private string _measurementLevel;
        private string _measurementDateTime;
        private string _measurementLocation;
        private string _mapButtonLabel;
        private bool _isEmptyLabelVisible;
        private bool _isGraphViewVisible;
        /// <summary>
        /// InitialisePlot appends items to this series, so OnRefresh creates a new series before
        /// rebuilding; reusing the old one would stack new bars after the old ones.
        /// </summary>
        private ColumnSeries dataSeries;
        private CategoryAxis xAxis;
        private LinearAxis yAxis;
        /// <summary>
        /// Fixed at construction; true means taps toggle many selections, false means each tap
        /// replaces the single selection.
        /// </summary>
        private readonly bool isSharingMode;
        /// <summary>
        /// Touch start position, compared with tapout when the touch completes.
        /// </summary>
        private ScreenPoint tapin;
        private ScreenPoint tapout;
        /// <summary>
        /// True while MeasurementLocation shows coordinates rather than an address; DisplayAddress
        /// sets it and OnLocationClicked toggles it.
        /// </summary>
        private bool showLatLong;
        #endregion

        #region Properties
        public PlotModel Plot
        {
            get { return _plot; }
            set { SetProperty(ref _plot, value); }
        }

        public string PlayButtonText
        {
            get { return _playButtonText; }
            set { SetProperty(ref _playButtonText, value); }
        }

        public int PlaybackProgress
        {
            get { return _playbackProgress; }
            set { SetProperty(ref _playbackProgress, value); }
        }

        public string TimeRemaining
        {
            get { return _timeRemaining; }
            set { SetProperty(ref _timeRemaining, value); }
        }

        public string TimeElapsed
        {
            get { return _timeElapsed; }
            set { SetProperty(ref _timeElapsed, value); }
        }

        public string SessionName
        {
            get { return _sessionName; }
            set { SetProperty(ref _sessionName, value); }
        }

        public bool IsPlaybackGridEnabled
        {
            get { return _isPlaybackGridEnabled; }
            set { SetProperty(ref _isPlaybackGridEnabled, value); }
        }

        public bool IsPlayButtonEnabled
        {
            get { return _isPlayButtonEnabled; }
            set { SetProperty(ref _isPlayButtonEnabled, value); }
        }

        public bool IsEmailButtonEnabled
        {
            get { return _isEmailButtonEnabled; }
            set { SetProperty(ref _isEmailButtonEnabled, value); }
        }

        public bool IsDataGateButtonEnabled
        {
            get { return _isDataGateButtonEnabled; }
            set { SetProperty(ref _isDataGateButtonEnabled, value); }
        }

        public bool IsWaveImageVisible
        {
            get { return _isWaveImageVisible; }
            set { SetProperty(ref _isWaveImageVisible, value); }
        }

        /// <summary>
        /// SelectElement sets this label's IsVisible and Text directly on the instance instead of
        /// through separate bound properties.
        /// </summary>
        public Label RecordingDurationLabel
        {
            get { return _recordingDurationLabel; }
            set { SetProperty(ref _recordingDurationLabel, value); }
        }

        public string MeasurementLevel
        {
            get { return _measurementLevel; }
            set { SetProperty(ref _measurementLevel, value); }
        }

        public string MeasurementDateTime
        {
            get { return _measurementDateTime; }
            set { SetProperty(ref _measurementDateTime, value); }
        }

        public string MeasurementLocation
        {
            get { return _measurementLocation; }
            set { SetProperty(ref _measurementLocation, value); }
        }

        public string MapButtonLabel
        {
            get { return _mapButtonLabel; }
            set { SetProperty(ref _mapButtonLabel, value); }
        }

        public bool IsEmptyLabelVisible
        {
            get { return _isEmptyLabelVisible; }
            set { SetProperty(ref _isEmptyLabelVisible, value); }
        }

        public bool IsGraphViewVisible
        {
            get { return _isGraphViewVisible; }
            set { SetProperty(ref _isGraphViewVisible, value); }
        }

        /// <summary>
        /// Set once in the constructor from PelsaDex.lastSync and not refreshed afterwards.
        /// </summary>
        public string LastSyncLabel { get; private set; }
        /// <summary>
        /// SendEmail and MoveToDatagate are set to true just before StartDownload, when the user
        /// chooses to download missing recordings first; nothing here sets them back to false.
        /// </summary>
        internal bool SendEmail { get; set; }
        internal bool MoveToDatagate { get; set; }
        /// <summary>
        /// Holds the DownloadWait page most recently pushed by StartDownload.
        /// </summary>
        internal DownloadWait DownloadPage { get; set; }

        /// <summary>
        /// The measurement last passed to SelectElement; it is null until the first selection, and
        /// the share, map and location handlers read its fields.
        /// </summary>
        internal Models.AudioMeasurement CurrentSelection { get; set; }

        /// <summary>
        /// Set when the map page is pushed and cleared by every SelectElement call.
        /// </summary>
        internal bool MapRequested { get; private set; }
        #endregion

        #region Commands
        /// <summary>
        /// Each getter returns a new Command instance on every access rather than a cached one.
        /// </summary>
        internal ICommand RefreshCommand => new Command(OnRefresh);

        internal ICommand SelectAllCommand => new Command(OnSelectAll);

        internal ICommand SelectNoneCommand => new Command(OnSelectNone);

        internal ICommand ShareCommand => new Command(OnShareClicked);

        internal ICommand EmailCommand => new Command(OnEmailClicked);

        internal ICommand DataGateCommand => new Command(OnDataGateClicked);

        /// <summary>
        /// OnMapClicked returns a Task, so it is wrapped in an async lambda, unlike the other
        /// handlers, which are async void.
        /// </summary>
        internal ICommand MapCommand => new Command(async () => await OnMapClicked());

        internal ICommand LocationCommand => new Command(OnLocationClicked);
        #endregion

        #region Constructor
        public MeasurementsViewModel(bool isSharing)
        {
            isSharingMode = isSharing;
            dataSeries = new ColumnSeries();
            Plot = new PlotModel();
            // InitialisePlot colours bar 0 as selected before the selection flags below are set;
            // FinalisePlotSetup later recolours according to the mode.
            InitialisePlot();

            showLatLong = false;
            LastSyncLabel = string.Format("{0} {1}", AppResources.LastSync, PelsaDex.lastSync);

            if (PelsaDex.measurements != null && PelsaDex.measurements.Length > 0)
            {
                // Sharing mode starts with every measurement selected.
                if (isSharing)
                    foreach (var x in PelsaDex.measurements)
                        x.Selected = true;
                else
                {
                    foreach (var x in PelsaDex.measurements)
                        x.Selected = false;
                    // Single-select mode starts on the first measurement, matching the bar that
                    // InitialisePlot colours.
                    PelsaDex.measurements[0].Selected = true;
                }
            }
        }
        #endregion

        #region Data Series
        internal void SetGraphVisibility()
        {
            // In sharing mode the graph stays visible even with zero measurements, and in that
            // case the empty label is visible too.
            IsGraphViewVisible = isSharingMode || (PelsaDex.measurements.Length > 0);
            IsEmptyLabelVisible = PelsaDex.measurements.Length == 0;
        }

        /// <summary>
        /// Builds a new PlotModel from the current measurements; touch handlers belong to the old
        /// model, so FinalisePlotSetup must be run again afterwards.
        /// </summary>
        private void InitialisePlot()
        {
            // X and Y axis initializations
            xAxis = new CategoryAxis();
            yAxis = new LinearAxis();
            xAxis.Position = AxisPosition.Bottom;
            xAxis.MajorGridlineStyle = LineStyle.None;
            xAxis.MinorGridlineStyle = LineStyle.Solid;
            // Minimum and AbsoluteMinimum of -1 leave one empty category to the left of bar 0 and
            // stop panning beyond it.
            xAxis.AbsoluteMinimum = -1;
            xAxis.Minimum = -1;
            xAxis.MaximumRange = MAXIMUM_MAX;
            xAxis.IsPanEnabled = true;
            yAxis.Position = AxisPosition.Left;
            yAxis.MajorGridlineStyle = LineStyle.Solid;
            yAxis.MinorGridlineStyle = LineStyle.Solid;
            // The y axis is fixed, so pinch and pan act only horizontally.
            yAxis.IsZoomEnabled = false;
            yAxis.IsPanEnabled = false;

            //Create new plot
            Plot = new PlotModel();

            //Data Series
            dataSeries.IsStacked = true;
            dataSeries.FillColor = NORMAL_BAR;

            int totalMeasurements = PelsaDex.measurements.Length;
            // Panning stops at category count, one past the last bar index of count minus 1.
            xAxis.AbsoluteMaximum = totalMeasurements;
            xAxis.Maximum = totalMeasurements < DEFAULT_MAX ? totalMeasurements : DEFAULT_MAX;
            Plot.Axes.Add(xAxis);
            Plot.Axes.Add(yAxis);

            // Series
            for (int i = 0; i < totalMeasurements; i++)
            {
                // Labels are 1-based while bars and measurements are 0-based, so label "1" belongs
                // to measurements[0].
                xAxis.Labels.Add((i + 1).ToString());
                // Bar heights are clamped to the range 5 to 99: a Min_m of 3 is drawn as 5, 120 as
                // 99, and 42 as 42. Category -1 lets OxyPlot place each item by its position in
                // Items, so item i sits at category i.
                if (PelsaDex.measurements[i].Min_m < 5)
                    dataSeries.Items.Add(new ColumnItem(5, -1));
                else if (PelsaDex.measurements[i].Min_m > 99)
                    dataSeries.Items.Add(new ColumnItem(99, -1));
                else
                    dataSeries.Items.Add(new ColumnItem(PelsaDex.measurements[i].Min_m, -1));
            }
            // No annotations exist yet, so only the bar colours are set here; the dot colours are
            // set by a later ResetColors call.
            ResetColors(0, false);

            Plot.Series.Add(dataSeries);

            //add the annotations
            for (int i = 0; i < totalMeasurements; i++)
            {
                // A dot is added only for measurements that report a recording (FileSize above
                // zero); its X position stores the measurement index for ResetColors to read back.
                if (PelsaDex.measurements[i].FileSize > 0)
                {
                    var ann = new TextAnnotation();
                    ann.TextPosition = new DataPoint(i, 0);
                    ann.FontSize = FONT_SIZE;
                    ann.Text = "●";
                    // A transparent stroke leaves only the coloured character visible, with no
                    // outline.
                    ann.Stroke = TRANSPARENT;
                    ann.TextColor = RED;
                    ann.Offset = DOT_OFFSET;
                    Plot.Annotations.Add(ann);
                }
            }
        }

        /// <summary>
        /// Each call adds another pair of handlers to the current Plot, so calling it twice on the
        /// same Plot would process every tap twice.
        /// </summary>
        internal void FinalisePlotSetup()
        {
            ResetColors(0, isSharingMode);

            Plot.TouchStarted += (object sender, OxyTouchEventArgs args) =>
            {
                // Stored so that TouchCompleted can tell a tap from a pan.
                tapin = args.Position;
            };

            Plot.TouchCompleted += (object sender, OxyTouchEventArgs args) =>
            {
                tapout = args.Position;
                // Only a touch that moves less than TOLERANCE pixels on both axes counts as a
                // tap, so panning the chart does not change the selection.
                if ((Math.Abs(tapout.X - tapin.X) < TOLERANCE) && (Math.Abs(tapout.Y - tapin.Y) < TOLERANCE))
                {
                    // The hit-test tolerance of 10 is separate from TOLERANCE; a touch near a bar
                    // still selects it.
                    var result = dataSeries.HitTest(new HitTestArguments(args.Position, 10));

                    // HitTest returns null when no bar lies within the hit tolerance, and the tap
                    // is then ignored.
                    if (result != null)
                    {
                        // The hit index equals the measurement index, because the items were added
                        // in array order.
                        var index = (int)result.Index;

                        // if the selected index is playing sound, stop it.
                        if (AudioPlayer.CurrentPlaybackStatus())
                        {
                            AudioPlayer.StopAudio();
                            // ResetPlayer posts its own work to the main thread as well, so the
                            // player fields are cleared after the stop.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                ResetPlayer();
                            });
                        }
                        // Sharing mode flips the flag before SelectElement so that ResetColors
                        // paints by the new flags; in single mode SelectElement sets the flags
                        // itself.
                        if (isSharingMode)
                            PelsaDex.measurements[index].Selected = !PelsaDex.measurements[index].Selected;

                        SelectElement(index);
                        // Runs after the flags change, so the buttons reflect the selection that
                        // includes this tap.
                        UpdateShareButtons();
                        CheckForAssociatedFile(index);
                        ChangeSessionName(index);
                    }
                }
            };
        }
        #endregion

        #region Helper Functions
        //change the session label if applicable
        internal void ChangeSessionName(int index)
        {
            // Session names are only used in sharing mode.
            if (!isSharingMode) return;

            if (PelsaDex.measurements.Any(m => m.Selected))    //change session name where appropriate
            {
                if (string.IsNullOrEmpty(SessionName))  //only set if not already set, no overwrite
                {
                    // TimeUTC is read as Unix seconds and converted to the phone's local date,
                    // which is formatted as year, month and day joined by underscores.
                    var dateTime = DateTimeOffset.FromUnixTimeSeconds(PelsaDex.measurements[index].TimeUTC).LocalDateTime;
                    SessionName = dateTime.ToString("yyyy_MM_dd");
                    // The street name is appended only when the measurement has an address string;
                    // the name comes from whichever bar was tapped when it was first set.
                    if (PelsaDex.measurements[index].LocationAddress != null) { SessionName += " " + PelsaDex.measurements[index].Address.Thoroughfare; }
                }
            }
            else //if no radiobuttons set, reset session name
                SessionName = string.Empty;
        }

        //check for sound file
        internal void CheckForAssociatedFile(int index)
        {
            // The check looks at the device-reported FileSize, not at whether the file has been
            // downloaded, so playback controls are enabled for any measurement with a recording.
            var hasRecording = PelsaDex.measurements[index].FileSize > 0;
            IsPlaybackGridEnabled = hasRecording;
            IsPlayButtonEnabled = hasRecording;
            // The player display is cleared on every tap, even on bars without a recording.
            ResetPlayer();
        }

        //change email button visibility
        internal void UpdateShareButtons()
        {
            var anySelected = PelsaDex.measurements.Any(m => m.Selected);
            IsEmailButtonEnabled = anySelected;
            IsDataGateButtonEnabled = anySelected;
        }

        //change color of the bars depending on sharing mode
        internal void ResetColors(int index, bool isSharing)
        {
            // In sharing mode bars are coloured by their Selected flags and index is ignored;
            // otherwise only bar index is highlighted.
            if (isSharing)
            {
                for (int i = 0; i < PelsaDex.measurements.Length; i++)
                    dataSeries.Items[i].Color = PelsaDex.measurements[i].Selected ? SELECTED_BAR : NORMAL_BAR;
            }
            else
            {
                for (int i = 0; i < PelsaDex.measurements.Length; i++)
                    dataSeries.Items[i].Color = ((i == index) ? SELECTED_BAR : NORMAL_BAR);
            }
            // Example: a dot at X 4 checks measurements[4].FileName under App.RecDir and turns
            // GREEN if that file exists, RED if it does not.
            for (int i = 0; i < Plot.Annotations.Count; i++)
            {
                var measurementIndex = (int)((TextAnnotation)Plot.Annotations[i]).TextPosition.X; //get actual index from the text position
                var pathToFile = Path.Combine(App.RecDir, PelsaDex.measurements[measurementIndex].FileName);
                Plot.Annotations[i].TextColor = File.Exists(pathToFile) ? GREEN : RED;
            }
        }

        internal void ResetPlayer()
        {
            // Posted to the main thread because it is reached from touch handlers and async flows.
            Device.BeginInvokeOnMainThread(() =>
            {
                PlayButtonText = "\uF184";
                PlaybackProgress = 0;
                TimeRemaining = "";
                TimeElapsed = "";
            });
        }

        internal void SelectElement(int index)
        {
            MapRequested = false;

            // In single-select mode the wave image and duration label appear only for measurements
            // with a recording, and the flags are matched on x.Index, which has to equal the array
            // position.
            if (!isSharingMode)
            {
                var fileAvailable = (PelsaDex.measurements[index].FileSize > 0);
                IsWaveImageVisible = fileAvailable;
                RecordingDurationLabel.IsVisible = fileAvailable;
                foreach (var x in PelsaDex.measurements)
                    x.Selected = (x.Index == index);
            }
            ResetColors(index, isSharingMode);
            // Passing true makes OxyPlot re-read the item colours changed above.
            Plot.InvalidatePlot(true);

            MeasurementLevel = PelsaDex.measurements[index].Min_m.ToString();
            // Only the upper clamp is applied here, so a Min_m of 3 is shown as 3 although its bar
            // is drawn at 5.
            if (PelsaDex.measurements[index].Min_m > 99)
                MeasurementLevel = "99";
            MeasurementDateTime = DateTimeOffset.FromUnixTimeSeconds(PelsaDex.measurements[index].TimeUTC).LocalDateTime.ToString();
            RecordingDurationLabel.Text = PelsaDex.measurements[index].FileDuration.ToString();
            CurrentSelection = PelsaDex.measurements[index];

            // Must follow the CurrentSelection assignment, because DisplayAddress reads it.
            DisplayAddress();
        }

        /// <summary>
        /// Shows the address if there is one, otherwise the coordinates; a latitude and longitude
        /// both equal to 0 count as no location, and a different map label and a tap hint are shown
        /// instead.
        /// </summary>
        private void DisplayAddress()
        {
            MeasurementLocation = CurrentSelection.LocationAddress;
            MapButtonLabel = "\uF209";

            if (string.IsNullOrEmpty(MeasurementLocation))
            {
                if (CurrentSelection.Latitude == 0 && CurrentSelection.Longitude == 0)
                {
                    MapButtonLabel = "\uF221";
                    MeasurementLocation = string.Format("{0}\n{1}", AppResources.NoLocAvailable, AppResources.TapToLoc);
                    return;
                }
                MeasurementLocation = string.Format("{0}: {1}\n", AppResources.Latitude, CurrentSelection.Latitude) +
                                      string.Format("{0}: {1}", AppResources.Longitude, CurrentSelection.Longitude);
                // The location tap can now switch back to the address if one appears later.
                showLatLong = true;
            }
        }
        #endregion

        #region OnSelection Changes
        //refresh command executed
        private async void OnRefresh()
        {
            // Nothing happens, apart from the alert in CheckPelsadexConnected, unless the device
            // reports a Bluetooth connection.
            if (await CheckPelsadexConnected())
            {
                LibraryDialog.LoadingDialogShow(AppResources.DwnTitle, AppResources.PleaseWait);

                bool connected = true;

                // If the first read fails, the device is reconnected and read once more; connected
                // ends true only if that second read succeeds.
                if (!await PelsaDex.ReadDevice())
                {
                    connected = false;
                    if (await App.Instance.ConnectedDevice?.Connect())
                        connected = await PelsaDex.ReadDevice();
                }

                PelsaDex.IsConnected = connected;

                if (!PelsaDex.IsConnected)
                {
                    LibraryDialog.DismissLoadingDialog();
                    return;
                }

                // A new series is needed because InitialisePlot appends items rather than clearing
                // them.
                dataSeries = new ColumnSeries();
                InitialisePlot();

                FinalisePlotSetup();
                Plot.InvalidatePlot(true);
                SetGraphVisibility();

                // The first measurement is selected only when nothing was selected before, so an
                // existing CurrentSelection object is kept across refreshes.
                if (CurrentSelection == null && PelsaDex.measurements.Length != 0)
                    SelectElement(0);

                LibraryDialog.DismissLoadingDialog();

                PelsaDex.CheckMissingFiles();

                // SetTime returns false only when setting the device clock fails; a declined
                // prompt or matching clocks still lead on to the new-file check.
                if (await SetTime())
                {
                    CheckForNewFiles();
                }
            }
        }

        //select all command executed
        private void OnSelectAll()
        {
            // Each SelectElement call recolours and redraws, and CurrentSelection ends as the last
            // measurement.
            foreach (var x in PelsaDex.measurements)
            {
                x.Selected = true;
                SelectElement(x.Index);
            }
            UpdateShareButtons();
        }

        //select none executed
        private void OnSelectNone()
        {
            foreach (var x in PelsaDex.measurements)
            {
                x.Selected = false;
                SelectElement(x.Index);
            }
            UpdateShareButtons();
        }

        //share command executed
        private async void OnShareClicked()
        {
            // All flags are cleared before the sharing-mode page is pushed, and that page is given
            // the current index for its session name.
            foreach (var x in PelsaDex.measurements)
                x.Selected = false;

            var measurementsPage = new MeasurementsPage(App.Instance.ConnectedDevice, true);
            measurementsPage.ChangeSessionName(CurrentSelection.Index);

            await App.GeneralNavigation.PushAsync(measurementsPage);
        }

        //email command executed
        private async void OnEmailClicked()
        {
            PelsaDex.CheckMissingFiles();
            bool proceed = true;
            // Any measurement without a location triggers the warning here, selected or not, and
            // the user may continue or cancel.
            if (PelsaDex.measurements.Any(m => m.Latitude == 0 && m.Longitude == 0))
                proceed = await App.GeneralNavigation.DisplayAlert(AppResources.MissingLocationTitle, AppResources.MissingLocationString,
                AppResources.Proceed, AppResources.Cancel);
            if (proceed)
            {
                // When selected recordings are not yet downloaded, choosing Download starts the
                // download and skips the report page here; choosing Skip continues to the report
                // page.
                if (PelsaDex.measurements.Any(m => m.Selected && m.FileSize > 0 && !m.FileDownloaded))
                {
                    if (await App.GeneralNavigation.DisplayAlert(AppResources.DownloadMissing, AppResources.DownloadMissingString,
                        AppResources.Download, AppResources.Skip))
                    {
                        SendEmail = true;
                        foreach (var x in PelsaDex.measurements)
                            x.SelectedForDownload = x.Selected;
                        proceed = false;
                        await StartDownload();
                    }
                }
            }
            if (proceed)
            {
                // The page push is posted to the main thread after the awaited dialogs.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await App.GeneralNavigation.PushAsync(new ReportSummaryPage());
                });
            }
        }

        //go to data gate
        private async void OnDataGateClicked()
        {
            PelsaDex.CheckMissingFiles();
            bool proceed = true;
            // Unlike email, only selected measurements are checked, and a missing location blocks
            // navigation with an OK-only alert.
            if (PelsaDex.measurements.Any(m => m.Selected && m.Latitude == 0 && m.Longitude == 0))
            {
                proceed = false;
                await App.GeneralNavigation.DisplayAlert(AppResources.MissingLocationTitle, AppResources.MissingLocationString,
                    AppResources.OK);
            }
            else if (PelsaDex.measurements.Any(m => m.Selected && m.FileSize > 0 && !m.FileDownloaded))
            {
                if (await App.GeneralNavigation.DisplayAlert(AppResources.DownloadMissing, AppResources.DownloadMissingString,
                AppResources.Download, AppResources.Skip))
                {
                    // Marks this as the survey path, then copies the selection into the download
                    // flags before starting the download.
                    MoveToDatagate = true;
                    foreach (var x in PelsaDex.measurements)
                        x.SelectedForDownload = x.Selected;
                    proceed = false;
                    await StartDownload();
                }
            }
            if (proceed)
                await GoToDataGatePage();
        }

        private async Task OnMapClicked()
        {
            MapRequested = true;
            await App.GeneralNavigation.PushAsync(new MapPage(CurrentSelection));
        }

        private async void OnLocationClicked()
        {
            // With coordinates present, a tap switches between the address and the coordinates;
            // with none, the map opens instead.
            if (CurrentSelection.Latitude != 0 || CurrentSelection.Longitude != 0)
            {
                if (showLatLong)
                {
                    // The view switches back to the address only when one exists, so a measurement
                    // with only coordinates keeps showing them.
                    if (!string.IsNullOrEmpty(CurrentSelection.LocationAddress))
                    {
                        MeasurementLocation = CurrentSelection.LocationAddress;
                        showLatLong = false;
                    }
                }
                else
                {
                    MeasurementLocation = AppResources.Latitude + ": " + CurrentSelection.Latitude.ToString() + "\n" + AppResources.Longitude + ": " + CurrentSelection.Longitude;
                    showLatLong = true;
                }
            }
            else
                await OnMapClicked();
        }
        #endregion

        #region Async Tasks
        internal async Task GoToDataGatePage()
        {
            var navigation = DependencyService.Get<Services.INavigationService>();

            // Where is deferred, so the selection is read when the survey view model enumerates
            // it, not at this line.
            var models = PelsaDex.measurements.Where(x => x.Selected);
            var surveyViewModel = new SurveyViewModel(navigation, models, SessionName);
            await surveyViewModel.NavigateToPage();
        }

        internal async Task<bool> CheckPelsadexConnected()
        {
            // When not connected, an alert is shown and false is returned.
            if (await PelsaDex.IsBluetoothConnected())
                return true;
            else
                await App.GeneralNavigation.DisplayAlert(AppResources.Connection, AppResources.NoDeviceConected, AppResources.OK);
            return false;
        }

        internal async Task<bool> SetTime()
        {
            var result = true;

            var phonetime = Utility.GetPhoneLocalTimestamp();
            if (PelsaDex.UnitTimestamp != phonetime)
            {
                // The ±180 window is in the same units as the timestamps; the comment on this line
                // reads them as seconds. With a phone time of 1000, a unit time of 1100 is
                // corrected silently, while 1300 prompts the user first.
                if ((PelsaDex.UnitTimestamp <= phonetime + 180) && (PelsaDex.UnitTimestamp >= phonetime - 180)) //If it is within 3 minutes off, fix without question.
                {
                    // The clock is set off the main thread; the dialog path below runs on the main
                    // thread because it shows UI.
                    await Task.Run(
                        async () => result = await Diag.SetDeviceDateTime()
                       );
                }
                else
                    await Device.InvokeOnMainThreadAsync(
                        async () =>
                        {
                            if (await App.GeneralNavigation.DisplayAlert(AppResources.SetTime, AppResources.SetTimeString + " " + App.Instance.ConnectedDevice.Name,
                            AppResources.Yes, AppResources.No))
                                await Task.Run(
                                    async () => result = await Diag.SetDeviceDateTime()
                                   );
                        }
                   );
            }

            // Stays true when the clocks already match or the user declines, and is false only if
            // SetDeviceDateTime returned false.
            return result;
        }

        internal async void CheckForNewFiles()
        {
            var directory = App.RecDir;

            var newFiles = false;

            foreach (var x in PelsaDex.measurements)
            {
                // Marks exactly the recordings that exist on the device but are missing in
                // App.RecDir, and clears the flag on all others, so the download list matches this
                // check.
                if (x.FileSize != 0 && !File.Exists(Path.Combine(directory, x.FileName)))
                {
                    x.SelectedForDownload = true;
                    newFiles = true;
                }

                else
                    x.SelectedForDownload = false;
            }

            //now run a query.
            if (newFiles)
                if (await App.GeneralNavigation.DisplayAlert(AppResources.DownloadNew, AppResources.DownloadNewString, AppResources.Download, AppResources.Skip))
                    await StartDownload();
        }

        internal async Task StartDownload()
        {
            // The download page is pushed only after the connection check passes; otherwise
            // DownloadPage keeps its earlier value.
            if (await CheckPelsadexConnected())
            {
                DownloadPage = new DownloadWait();

                await App.GeneralNavigation.Navigation.PushAsync(DownloadPage);
            }
        }
        #endregion
    }
}
