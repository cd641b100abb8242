using System;
using CydaNex.Models;
using CydaNex.Helpers;
using CydaNex.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using System.IO;
using CydaNex.ViewModels;
using Command = Xamarin.Forms.Command;
using NavigationPage = Xamarin.Forms.NavigationPage;

namespace CydaNex
{
    /// <summary>
    /// The measurements page is displayed when
    /// the user successfully connects to a PelsaDex
    /// device. Contained in this page are the recent
    /// measurements captured by the device.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MeasurementsPage : ContentPage
    {
        private readonly ExternalDevice device;
        private readonly bool isSharingMode;
        private readonly MeasurementsViewModel viewModel;
        private readonly ToolbarItem toolbarRefresh;
        private readonly ToolbarItem toolbarManageFiles;
        private readonly ToolbarItem toolbarSelectAll;
        private readonly ToolbarItem toolbarSelectNone;
        private readonly EventHandler disconnectHandler;
        private readonly ToolbarManager _toolbarManager;
        
        private bool newPage = true;
        private bool playFile;

        public MeasurementsPage(ExternalDevice dev, bool isSharing = false)
        {
            InitializeComponent();
            viewModel = new MeasurementsViewModel(isSharing);
            BindingContext = viewModel;
            isSharingMode = isSharing;
            device = dev;

            // Toolbar items are created for both modes, but only the ones for the current mode are
            // added below: select all and none when sharing, manage files and refresh otherwise.
            toolbarRefresh = new ToolbarItem {Text = CydaNex.Resources.AppResources.Refresh, Command = new Command(ToolbarRefresh_Clicked), Order = ToolbarItemOrder.Primary};
            toolbarManageFiles = new ToolbarItem
            {
                Text = CydaNex.Resources.AppResources.ManageRecordings,
                Command = new Command(ToolbarManageFiles_Clicked), Order = ToolbarItemOrder.Secondary
            };
            toolbarSelectAll = new ToolbarItem
            {
                Text = CydaNex.Resources.AppResources.SelectAll,
                Command = new Command(ToolbarSelectAll_Clicked), Order = ToolbarItemOrder.Secondary
            };
            toolbarSelectNone = new ToolbarItem
            {
                Text = CydaNex.Resources.AppResources.SelectNone,
                Command = new Command(ToolbarSelectNone_Clicked), Order = ToolbarItemOrder.Secondary
            };
            _toolbarManager = new ToolbarManager(this);
            if (isSharingMode)
            {
                _toolbarManager.Add(toolbarSelectAll);
                _toolbarManager.Add(toolbarSelectNone);
            }
            else
                _toolbarManager.Add(toolbarManageFiles);

            if (App.Instance.IsOnAndroid)
            {
                // Android uses the Small named size for the playback time labels and other
                // platforms use Micro, presumably to keep both labels beside the progress bar.
                remainingLabel.FontSize = Device.GetNamedSize(NamedSize.Small, remainingLabel);
                elapsedLabel.FontSize = Device.GetNamedSize(NamedSize.Small, elapsedLabel);
            }
            else
            {
                remainingLabel.FontSize = Device.GetNamedSize(NamedSize.Micro, remainingLabel);
                elapsedLabel.FontSize = Device.GetNamedSize(NamedSize.Micro, elapsedLabel);
                NavigationPage.SetBackButtonTitle(this, string.Empty);
            }

            // Sharing mode hides the level, time, location and playback controls and shows the
            // upload buttons and instructions instead.
            if (isSharingMode)
            {
                Title = CydaNex.Resources.AppResources.ShareString;
                waveImg.IsVisible = false;
                measRecTime.IsVisible = false;
                pinLogo.IsVisible = false;
                measLocation.IsVisible = false;
                mapButton.IsVisible = false;
                PlaybackProgressGrid.IsVisible = false;
                measLevel.IsVisible = false;
                measDateTime.IsVisible = false;
                uploadButtons.IsVisible = true;
                instructionLB.IsVisible = true;
                shareButton.IsVisible = false;
            }
            else
            {
                Title = device.Name;
                _toolbarManager.Add(toolbarRefresh);
                // The first measurement is selected by default so the detail area and play button
                // have a selection; when the list is empty, nothing is selected.
                if (PelsaDex.measurements.Length != 0)
                {
                    viewModel.SelectElement(0);
                    viewModel.CheckForAssociatedFile(0);
                }   
            }

            AudioPlayer.ProgressBarSetup(PlaybackProg, elapsedLabel, remainingLabel, PlayPause);
            
            viewModel.FinalisePlotSetup();

            // The handler is kept in a field so the same delegate can be registered again each
            // time the page appears.
            disconnectHandler += OnDisconnect;
            
            // This ensures the natural style for navigation bar on iOS is maintained.
            On<iOS>().SetUseSafeArea(true);
        }

        /// <summary>
        /// Runs on every return to this page, not just the first show, so each step below has to
        /// tolerate repeated calls; the order matters because later steps read flags set by pages
        /// pushed from here.
        /// </summary>
        protected override async void OnAppearing()
        {
            viewModel.SetGraphVisibility();
            var skipGraphRefresh = false;

            // Re-registered on every appearance so disconnections reach this page's handler again
            // after another page has been shown.
            ExternalDevice.SetDisconnectionHandlers(disconnectHandler);

            if (viewModel.DownloadPage != null)
            {
                // Check for any partial downloads and delete them
                // These only occur with cancellations. We need to check
                // all downloads because there is no way of telling which
                // file was canceled.

                CheckFileIntegrity();
                
                // A reset means the device's measurement list no longer matches the chart series,
                // so this page is abandoned and the user is sent home instead of refreshing the
                // graph.
                if (viewModel.DownloadPage.Reset)
                {
                    PelsaDex.IsConnected = false;
                    skipGraphRefresh = true;   // As this point has a different number of measurements than the list used in the chart series

                    if (device.Type == ExternalDevice.DeviceType.BluetoothLE)
                    {
                        // Only a Bluetooth LE link is dropped explicitly here; other device types
                        // only get the IsConnected flag cleared.
                        device.Disconnect();
                    }

                    // Show the message proactively, the automated one will come up
                    // after it's too late to reset.
                    
                    Device.BeginInvokeOnMainThread( async () =>
                    {
                        await App.GotoHomePage();
                        await App.GeneralNavigation.DisplayAlert(CydaNex.Resources.AppResources.DeviceDisconnected, 
                            CydaNex.Resources.AppResources.DevDisconnectedStr, CydaNex.Resources.AppResources.OK);
                    });
                }

                // Cleared so the integrity check and reset handling run once per download, not on
                // every later appearance.
                viewModel.DownloadPage = null;
            }
            
            // Runs after the integrity check so files just deleted as partial are counted as
            // missing.
            PelsaDex.CheckMissingFiles();

            if (viewModel.MoveToDatagate)
            {
                // The flag is cleared before awaiting navigation so that coming back from the data
                // gate page does not push it again.
                viewModel.MoveToDatagate = false;
                await viewModel.GoToDataGatePage();
            }
            
            // newPage separates the first appearance after construction from later returns to this
            // page.
            if (newPage)
            {
                newPage = false;

                // Set the device date & time to the current.
                // This has to be done on a new instantiation to
                // avoid set commands being sent when the page restarts.
                if (!isSharingMode)
                {
                    // New files are only checked for when the clock sync succeeds.
                    if (await viewModel.SetTime())
                        viewModel.CheckForNewFiles(); 
                }
            }
            else
            {
                // It can happen that if there is a new recording made while
                // in another page, then the time tqken sync which occurs on every
                // page restart can mess around with the selections.
                // So each time there is a new page restart, the selected item
                // should be checked afterwards.
                if (viewModel.CurrentSelection != null)
                {
                    // Colours are reapplied because a recording made while another page was shown
                    // can shift the selection during the time sync.
                    viewModel.ResetColors(viewModel.CurrentSelection.Index, isSharingMode);
                }
            }

            if (viewModel.SendEmail)
            {
                viewModel.SendEmail = false;
                Device.BeginInvokeOnMainThread(
                    async () =>
                    {
                        await Navigation.PushAsync(new ReportSummaryPage());
                    });
            }

            if (viewModel.MapRequested)
            {
                // Reselecting the current element restores the selection after returning from the
                // map; CurrentSelection is assumed non-null whenever a map was requested.
                viewModel.SelectElement(viewModel.CurrentSelection.Index);
            }

            viewModel.ResetPlayer();

            // playFile is set when Play started a download. If that download finished while the
            // app was in the background, playback is not started automatically, and the pending
            // request is dropped.
            if (playFile)
            {
                playFile = false;
                if (!App.DownloadCompletedInBackground) PlayCurrentFile();
            }
            
            if (viewModel.CurrentSelection != null && !skipGraphRefresh)
            {
                Device.BeginInvokeOnMainThread(
                    () =>

                    {
                        // Force refresh the graph in case a download isn't completed
                        viewModel.ResetColors(viewModel.CurrentSelection.Index, isSharingMode);
                        viewModel.Plot.InvalidatePlot(true);
                    });
            }
            
            // Cleared last because the playback check above has to read it first.
            App.DownloadCompletedInBackground = false;
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Stop audio when the page disappears -- this applies when
            // the page isn't popped e.g., in the background
            if (AudioPlayer.CurrentPlaybackStatus())
                AudioPlayer.StopAudio();
        }

        /// <summary>
        /// A file counts as partial when its size on disk differs from the FileSize reported for
        /// the measurement. Only measurements that are downloaded or queued for download are
        /// checked, and missing files are left alone.
        /// </summary>
        private void CheckFileIntegrity()
        {
            foreach (var meas in PelsaDex.measurements)
            {
                if (meas.FileDownloaded || meas.SelectedForDownload)
                {
                    var filePath = Path.Combine(App.RecDir, meas.FileName);
                    
                    if (File.Exists(filePath))
                    {
                        // For example, a cancelled download of a 48000 byte recording that left
                        // 12000 bytes is deleted, while a file of exactly 48000 bytes is kept.
                        if (new FileInfo(filePath).Length != (long)meas.FileSize)
                        {
                            File.Delete(filePath);
                        }
                    }
                }
            }
        }

        private void OnDisconnect(object obj, EventArgs args)
        {
            App.OnDeviceDisconnected();
        }

        /// <summary>
        /// Called when the share button is tapped.
        /// </summary>
        private void OnShareClick(object obj, EventArgs args)
        {
            if (viewModel.ShareCommand.CanExecute(null))
                viewModel.ShareCommand.Execute(null);
        }

        /// <summary>
        /// Called when the email button on the bottom
        /// of the page is tapped. 
        /// </summary>
        private void OnEmailClicked(object sender, EventArgs args)
        {
            if (viewModel.EmailCommand.CanExecute(null))
                viewModel.EmailCommand.Execute(null);
        }

        /// <summary>
        /// Called when the data gate button on the bottom
        /// of the page is tapped.
        /// </summary>
        private void OnDatagateClicked(object sender, EventArgs args)
        {
            if (viewModel.DataGateCommand.CanExecute(null))
                viewModel.DataGateCommand.Execute(null);
        }

        /// <summary>
        /// Called when the playback button is tapped. Playback is
        /// either started or stopped, depending on the current status.
        /// If the file has not been downloaded yet, a download is
        /// started first.
        /// </summary>
        private async void OnPlayPauseClick(object obj, EventArgs args)
        {
            // Works as a toggle: a running playback is stopped, otherwise playback starts, with a
            // download first if needed.
            if (AudioPlayer.CurrentPlaybackStatus())
            {
                AudioPlayer.StopAudio();
                // The player state is reset on the main thread because it updates bound UI
                // properties.
                Device.BeginInvokeOnMainThread(
                    () =>
                    {
                        viewModel.ResetPlayer();
                    });
            }
            else
            {
                // Check that the WAV file exists
                var wavFile = Path.Combine(App.RecDir, viewModel.CurrentSelection.FileName);

                if (!File.Exists(wavFile))
                {
                    // If no file exists, prompt for a download
                    foreach (var measurement in PelsaDex.measurements)
                    {
                        // Only the current recording is marked, so the download fetches that
                        // single file and clears any earlier selections.
                        measurement.SelectedForDownload =
                            measurement.FileName == viewModel.CurrentSelection.FileName;
                    }

                    // Set before the download begins so that OnAppearing can start playback when
                    // the download page returns.
                    playFile = true;

                    await viewModel.StartDownload();
                }
                else
                {
                    PlayCurrentFile();
                }
            }
        }

        private async void PlayCurrentFile()
        {
            var wavFile = Path.Combine(App.RecDir, viewModel.CurrentSelection.FileName);

            // The existence check is repeated because the download may have been cancelled or the
            // partial file deleted by CheckFileIntegrity.
            if (File.Exists(wavFile))
            {
                // The progress bar is set up again before each playback so the player updates this
                // page's controls.
                AudioPlayer.ProgressBarSetup(PlaybackProg, elapsedLabel, remainingLabel, PlayPause);
                await AudioPlayer.PlayAudioFile(wavFile);
            }
        }

        /// <summary>
        /// Called when the map button is tapped.
        /// </summary>
        private void OnMapClick(object obj, EventArgs args)
        {
            if (viewModel.MapCommand.CanExecute(null))
                viewModel.MapCommand.Execute(null);
        }

        /// <summary>
        /// Called when the location label is tapped.
        /// </summary>
        private void OnLocationTap(object obj, EventArgs args)
        {
            if (viewModel.LocationCommand.CanExecute(null))
                viewModel.LocationCommand.Execute(null);
        }

        private async void ToolbarManageFiles_Clicked()
        {
            await Navigation.PushAsync(new FileManager());
        }


        private void ToolbarRefresh_Clicked()
        {
            if (viewModel.RefreshCommand.CanExecute(null))
                viewModel.RefreshCommand.Execute(null);
        }

        private void ToolbarSelectAll_Clicked()
        {
            if (viewModel.SelectAllCommand.CanExecute(null))
                viewModel.SelectAllCommand.Execute(null);
        }

        private void ToolbarSelectNone_Clicked()
        {
            if (viewModel.SelectNoneCommand.CanExecute(null))
                viewModel.SelectNoneCommand.Execute(null);
        }
        
        internal void ChangeSessionName(int index)
        {
            viewModel.ChangeSessionName(index);
        }
    }
}
