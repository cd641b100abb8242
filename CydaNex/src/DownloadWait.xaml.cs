/*
 * Shows a progress page that copies the measurement files selected for download from a connected
 * device into the local recording directory. On the first appearance it starts a background task.
 * For a classic Bluetooth link that task first calls SetFork(true), then enables transfer mode and
 * downloads each selected file in chunks. A finally block turns transfer mode, and the fork if it
 * was set, back off. The outcome reaches App.DownloadComplete through TrySetResult from the cancel
 * path, the failure path and the task continuation, so the first caller decides it. WaveFile holds
 * the sizes MonoToStereo uses to rebuild a mono recording as a two-channel file.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CydaNex.Communications;
using CydaNex.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.IO;

namespace CydaNex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DownloadWait : ContentPage
    {
        /// <summary>
        /// Shared between the download task and CancelDownload; cancelling it stops the chunk loop
        /// at its next check and keeps the continuation from popping the page a second time.
        /// </summary>
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// Created once in the constructor, so every appearance passes the same delegate instance
        /// to SetDisconnectionHandlers.
        /// </summary>
        private readonly EventHandler DisconnectHandler;
        /// <summary>
        /// True only until the first OnAppearing starts the download, so coming back to this page
        /// from another one does not start a second download.
        /// </summary>
        private bool NewPage { get; set; }

        /// <summary>
        /// Set to true when the device disconnects, a file cannot be opened or closing a file
        /// fails; nothing in this class clears it.
        /// </summary>
        public bool Reset { get; set; }

        /// <summary>
        /// initializes the page to get called. 
        /// </summary>
        public DownloadWait()
        {
            InitializeComponent();
            NewPage = true;
            Reset = false;
            Title = AppResources.DwnTitle;

            // With the back arrow hidden, leaving goes through the Cancel item or
            // OnBackButtonPressed, and both cancel the download first.
            NavigationPage.SetHasBackButton(this, false);

            var cancel = new ToolbarItem
            {
                Text = AppResources.Cancel,
                Command = new Command(() => { CancelDownload(); }),
                Order = ToolbarItemOrder.Secondary
            };
            DisconnectHandler = OnDisconnect;

            ToolbarItems.Add(cancel);
        }

        /// <summary>
        /// On appearing the page is redrawn and the file download thread commences.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Turned off again in OnDisappearing, so the screen stays on only while this page is
            // shown.
            if (App.Instance.IsOnIOS) DeviceDisplay.KeepScreenOn = true;
            // Registered on every appearance, before the NewPage check, so disconnection is still
            // handled when the page reappears during a running download.
            ExternalDevice.SetDisconnectionHandlers(DisconnectHandler, () => { DeviceDisconnected(); });
            if (!NewPage) return;

            //set up the cancellation token
            tokenSource = new CancellationTokenSource();
            var cancellationToken = tokenSource.Token;
            Diag.Reset();

            //create the task to download the file
            Task.Run(async () =>
            {
                var ok = false;

                if (PelsaDex.ConnectionType == ExternalDevice.DeviceType.BluetoothClassic)
                {
                    // The loop below stops once SetFork returns true, the device drops or five
                    // attempts are used; the assignment in the condition leaves ok holding the
                    // last attempt's result, and ok stays false if the link was already down.
                    var retry = 5;

                    while (retry-- > 0 && PelsaDex.IsConnected && (ok = await Diag.SetFork(true)) == false) ;
                }
                else ok = true;

                if (ok)
                {
                    try
                    {
                        // ok is reassigned so that a refused SetTransferMode falls through to the
                        // failure branch below; the finally block also runs when DownloadFiles
                        // throws, including on cancellation.
                        if (ok = await Diag.SetTransferMode(true)) await DownloadFiles(cancellationToken);
                    }
                    finally
                    {
                        await Diag.SetTransferMode(false);

                        if (PelsaDex.ConnectionType == ExternalDevice.DeviceType.BluetoothClassic) await Diag.SetFork(false);
                    }

                } //so if its still not ok it's a problem with the initial setup

                if (!ok)
                {
                    // Reports failure before the continuation runs, so the continuation's later
                    // TrySetResult has no effect for this run.
                    App.DownloadComplete?.TrySetResult(false);

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        PelsaDex.IsConnected = false;
                        await DisplayAlert(AppResources.DeviceDisconnected, AppResources.DevDisconnectedStr, AppResources.OK);
                        await App.GotoHomePage();
                    });
                }
            }, cancellationToken).ContinueWith(task =>
            {
                // Runs on the context captured in OnAppearing, the UI thread. A cancelled run is
                // skipped because CancelDownload has already reported false and handled
                // navigation.
                if (!cancellationToken.IsCancellationRequested)
                {
                    //return back to the main page after downloading is complete; a faulted run reports failure
                    App.DownloadComplete?.TrySetResult(!task.IsFaulted);
                    Device.BeginInvokeOnMainThread(async () => { await Navigation.PopAsync(); });
                }

                // Page will appear again in future, thus it should not be new.
            }, TaskScheduler.FromCurrentSynchronizationContext());

            // Set after the task is only started, not finished, so any later appearance returns
            // early at the check above.
            NewPage = false;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (App.Instance.IsOnIOS) DeviceDisplay.KeepScreenOn = false;
        }

        private void OnDisconnect(object sender, EventArgs args)
        {
            DeviceDisconnected();
        }

        private void DeviceDisconnected()
        {
            // Only the home page navigation happens here; CancelDownload is told not to pop, so
            // the two navigations do not compete.
            Reset = true;

            CancelDownload(true);

            Device.BeginInvokeOnMainThread(async () => { await App.GotoHomePage(); });
        }

        /// <summary>
        /// Download all the files sequentially
        /// </summary>
        private async Task DownloadFiles(CancellationToken cancellationToken)
        {
            uint data_count = 0;
            uint total_data = 0;
            // Bytes received across all files, the numerator of the total progress bar.
            uint progress = 0;
            var filePath = "";
            var download = false;

            // Each ReadFile request asks for 8192 bytes; a 20000-byte file takes three reads
            // (8192, 8192, 3616) if each read returns all that remains up to that size.
            const UInt32 fileChunkSize = 1024 * 8;

            Device.BeginInvokeOnMainThread(() =>
            {
                totalProgressBar.Progress = 0; //setting the progess bar to 0 at the start
                currentProgressBar.Progress = 0;
            });
            if (cancellationToken.IsCancellationRequested) cancellationToken.ThrowIfCancellationRequested();

            System.IO.FileStream file;

            //calculate total data required to be transferred
            if (PelsaDex.measurements.Length > 0)
            {
                // Sums every selected file, including zero-size ones that the next loop skips.
                // With files of 10000 and 6000 bytes, total_data is 16000, and after the first
                // file the total bar shows 0.625.
                for (var i = 0; i < PelsaDex.measurements.Length; i++)
                    if (PelsaDex.measurements[i].SelectedForDownload)
                        total_data += PelsaDex.measurements[i].FileSize;

                for (var i = 0; i < PelsaDex.measurements.Length; i++)
                    if (PelsaDex.measurements[i].SelectedForDownload && PelsaDex.measurements[i].FileSize > 0)
                    {
                        //first check if the file exists locally. Check that the size is the correct size and skip the download if correct
                        filePath = Path.Combine(App.RecDir, PelsaDex.measurements[i].FileName);
                        download = false;

                        // A name that resolves outside RecDir is never written, and an existing
                        // file of the right size is kept; Diag.CloseFile is still called for both.
                        if (!IsInsideRecDir(filePath)) download = false;
                        else if (!File.Exists(filePath)) download = true;
                        else if (new FileInfo(filePath).Length != PelsaDex.measurements[i].FileSize) download = true;

                        if (download)
                        {
                            // Copied into a local so the UI lambda reads this file's name and not
                            // a later value.
                            var fileName = PelsaDex.measurements[i].FileName;
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                //setup screen to show which file is being downloaded
                                fileProgressLabel.Text = fileName;
                            });

                            // The stream is closed when the transfer below ends, also by an exception.
                            using (file = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
                            if (await Diag.OpenFile((ushort)i))
                                //download the whole file
                                for (data_count = 0; data_count != PelsaDex.measurements[i].FileSize;)
                                {
                                    Diag.Reset();
                                    byte[] data = await Diag.ReadFile(data_count, fileChunkSize);
                                    if ((data != null) && (data.Length > 0))
                                        //write the bytes to the file
                                    {
                                        file.Write(data, 0, data.Length);
                                        data_count += (uint)data.Length;
                                        progress += (uint)data.Length;
                                        // Both ratios are computed here and captured by value, so
                                        // the UI update shows this chunk's numbers even if the
                                        // loop has moved on.
                                        var currentProgress = data_count / (double)PelsaDex.measurements[i].FileSize;
                                        var totalProgress = progress / (double)total_data;
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            //increase progress bar
                                            currentProgressBar.Progress = currentProgress;
                                            totalProgressBar.Progress = totalProgress;
                                        });

                                        // Throwing inside the using disposes the stream and skips
                                        // CloseFile; the caller's finally still switches transfer
                                        // mode off.
                                        if (cancellationToken.IsCancellationRequested) cancellationToken.ThrowIfCancellationRequested();
                                    }
                                    // No data for a chunk ends this file's transfer; it stays
                                    // selected, so the partial file is deleted on return.
                                    else break;
                                }
                            else Reset = true;

                            file.Close();

                            // Only a complete file is marked downloaded; clearing the selection
                            // stops a later run from picking this file again.
                            if (new FileInfo(filePath).Length == PelsaDex.measurements[i].FileSize)
                            {
                                // SelectedForDownload is cleared only here, so a file that failed
                                // to finish stays selected.
                                PelsaDex.measurements[i].FileDownloaded = true;
                                PelsaDex.measurements[i].SelectedForDownload = false;
                            }
                        }

                        //close the file
                        if (!await Diag.CloseFile()) Reset = true;
                    }
            }
        }


        /// <summary>
        /// Appends a separator to the base so that a sibling such as RecDir2 does not match by
        /// prefix. An empty RecDir means the current directory. The comparison is ordinal and
        /// case-sensitive. Example: with a base of /data/rec/, the name ../x.wav resolves to
        /// /data/x.wav and is rejected.
        /// </summary>
        private static bool IsInsideRecDir(string path)
        {
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(App.RecDir) ? "." : App.RecDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseDir, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads the whole file and takes the data byte count from the 32-bit value at offset 40.
        /// It duplicates each 2-byte sample into two channels and writes the result to temp.wav in
        /// RecDir, leaving the source file unchanged. Example: a dataSize of 1000 bytes gives 500
        /// samples and 2000 bytes of stereo data.
        /// </summary>
        private void MonoToStereo(string filePath)
        {
            var tempName = "temp.wav";
            var tempFile = Path.Combine(App.RecDir, tempName);
            var file = new FileStream(filePath, FileMode.Open);
            WaveFile stereo;
            const int HEADER_SIZE = 44;
            var fileBytes = new byte[file.Length];

            file.Read(fileBytes, 0, fileBytes.Length); // read the file into the byte array
            file.Close();
            file.Dispose();

            var dataSize = BitConverter.ToInt32(fileBytes, 40); // the data size is stored at 40 - 44
            var data = new byte[dataSize];

            Array.Copy(fileBytes, HEADER_SIZE, data, 0, fileBytes.Length - HEADER_SIZE); // copy the pico's data into the two byte arrays   
            stereo = new WaveFile((uint)(dataSize / 2));
            for (uint i = 0; i < (dataSize / 2); i++) // now convert from mono to stereo
            {
                // Sample i is read from bytes 2i to 2i+1 and written twice, once at 4i and once at
                // 4i+2; sample 3 comes from bytes 6–7 and goes to 12–13 and 14–15.
                Array.Copy(data, i * 2, stereo.data, i * 4, 2);
                Array.Copy(data, i * 2, stereo.data, i * 4 + 2, 2);
            }

            // OpenOrCreate does not truncate, so deleting first keeps an older, longer temp file
            // from leaving trailing bytes after the new data.
            if (File.Exists(tempFile)) File.Delete(tempFile);
            file = new FileStream(tempFile, FileMode.OpenOrCreate);
            // Writes the header fields in this fixed order, with sizes 4+4+8+4+2+2+4+4+2+2+4+4,
            // which total 44 bytes and match HEADER_SIZE.
            file.Write(WaveFile.PREFIX, 0, WaveFile.PREFIX.Length);
            file.Write(BitConverter.GetBytes(stereo.headerSize), 0, 4);
            file.Write(WaveFile.FILE_FORMAT, 0, WaveFile.FILE_FORMAT.Length);
            file.Write(BitConverter.GetBytes(WaveFile.FORMAT_SIZE), 0, 4);
            file.Write(BitConverter.GetBytes(WaveFile.FORMAT_TAG), 0, 2);
            file.Write(BitConverter.GetBytes(WaveFile.NUM_CHANNELS), 0, 2);
            file.Write(BitConverter.GetBytes(WaveFile.NUM_SAMPLES_PER_SEC), 0, 4);
            file.Write(BitConverter.GetBytes(stereo.nAvgBytesPerSecond), 0, 4);
            file.Write(BitConverter.GetBytes(stereo.nBlockAlign), 0, 2);
            file.Write(BitConverter.GetBytes(WaveFile.NUM_BITS_PER_SAMPLE), 0, 2);
            file.Write(WaveFile.DATA, 0, WaveFile.DATA.Length);
            file.Write(BitConverter.GetBytes(stereo.dataSize), 0, 4);
            file.Write(stereo.data, 0, stereo.data.Length);
            file.Close();
        }

        /// <summary>
        /// Clicking on the cancel button or the device's back button stops the current download and returns to the previous page
        /// </summary>
        public void CancelDownload(bool deviceDisconnected = false)
        {
            // The token makes the task stop at its next check and makes the continuation skip its
            // own result and navigation.
            tokenSource.Cancel();

            App.DownloadComplete?.TrySetResult(false);

            if (!deviceDisconnected) Device.BeginInvokeOnMainThread(async () => { await Navigation.PopAsync(); });
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true stops the platform's own back navigation; CancelDownload pops the
            // page instead.
            CancelDownload();
            return true;
        }
    }

    /// <summary>
    /// Holds the format values for a 16-bit, two-channel file; the constructor derives the sizes
    /// from a sample count.
    /// </summary>
    internal class WaveFile
    {
        internal const uint FORMAT_SIZE = 16;
        internal const short FORMAT_TAG = 1;
        internal const ushort NUM_CHANNELS = 2;
        internal const uint NUM_SAMPLES_PER_SEC = 11029;
        internal const ushort NUM_BITS_PER_SAMPLE = 16;
        internal uint headerSize;
        internal uint nAvgBytesPerSecond;
        internal ushort nBlockAlign;
        internal uint dataSize;
        internal byte[] data;

        internal WaveFile(uint numberOfSamples)
        {
            // With 16 and 2, nBlockAlign is 4 and nAvgBytesPerSecond is 11029 × 4 = 44116.
            nBlockAlign = NUM_BITS_PER_SAMPLE / 8 * NUM_CHANNELS;
            nAvgBytesPerSecond = NUM_SAMPLES_PER_SEC * nBlockAlign;
            dataSize = numberOfSamples * nBlockAlign;
            // For 1000 samples, dataSize is 4000 and headerSize is 4036, which is the file length
            // minus its first 8 bytes.
            headerSize = 36 + dataSize;
            data = new byte[dataSize];
        }

        /// <summary>
        /// These byte sequences are written to the output verbatim, at the header positions
        /// MonoToStereo gives them.
        /// </summary>
        internal static readonly byte[] PREFIX = {0x52, 0x49, 0x46, 0x46};
        internal static readonly byte[] FILE_FORMAT = {0x57, 0x41, 0x56, 0x45, 0x66, 0x6D, 0x74, 0x20};
        internal static readonly byte[] DATA = {0x64, 0x61, 0x74, 0x61};
    }
}
