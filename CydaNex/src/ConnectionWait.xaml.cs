/*
 * Shows a wait page while a link to an external device is opened or refreshed, then moves on to
 * the next page. Each time the page appears, OnAppearing starts a background task. On the first
 * appearance it connects, or skips connecting. When the page shows again after the measurements
 * page, it either reads the device again or pops. Connect and Refresh both lead to ReadDevice,
 * which runs a fixed chain of Diag and PelsaDex calls with up to three attempts and stores the
 * result in PelsaDex.connected. The Cancel button and the back button cancel the token source made
 * in OnAppearing.
 */
using System;

using System.Threading.Tasks;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectionWait : ContentPage
    {
        ExternalDevice device;
        CancellationTokenSource tokenSource;
        CancellationToken cancelToken;
        /// <summary>
        /// True only until the first appearance, which clears it; later appearances take the
        /// refresh-or-pop path instead of connecting again.
        /// </summary>
        bool newPage { get; set; }
        /// <summary>
        /// Set only after a successful read; on return its refresh flag decides whether to read the
        /// device again or leave.
        /// </summary>
        MeasurementsPage measPage;
        private ToolbarItem toolbarCancel;
        bool skipConnection;

        EventHandler DisconnectHandler;
        public ConnectionWait(ExternalDevice deviceToConnect, bool skipConn = false)
        {
            InitializeComponent();
            newPage = true;
            device = deviceToConnect;
            skipConnection = skipConn;
            // Starts as true only when connecting is skipped, since then no connect step will set
            // it.
            PelsaDex.connected = skipConn;
            Title = Resources.AppResources.ConnTitle;
            VersionLB.Text = "V" + App.Instance.Version;
            waitLB.Text = Resources.AppResources.PleaseWait;
            NavigationPage.SetHasBackButton(this, false);
            toolbarCancel = new ToolbarItem
            {
                Text = Resources.AppResources.Cancel,
                Command = new Command(toolbarCancel_Clicked),
                Order = ToolbarItemOrder.Primary,
            };
            DisconnectHandler += OnDisconnect;
            ToolbarItems.Add(toolbarCancel);
            if (App.Instance.IPhoneX) PageStack.Margin = new Thickness(0, 0, 0, 20);
        }
        protected override void OnAppearing()
        {
            // A new source on each appearance, so a cancel from an earlier visit does not carry
            // over; cancelConnection cancels only the newest one.
            tokenSource = new CancellationTokenSource();
            cancelToken = tokenSource.Token;
            bool res = false; bool end = false;
            base.OnAppearing();
            InterfaceBluetooth.SetDisconnectionEvent(DisconnectHandler);
            LANLAVIO.TIO.TelitProtocol.SetOnSuddenDisconnectHandler(ResetAfterDisconnection);
            Task.Run(async () =>
            {
                // Copied into a local so the checks below stay tied to this appearance's source,
                // even if a later OnAppearing replaces the field.
                var capturedToken = this.cancelToken;
                if (this.newPage)
                {
                    this.newPage = false;
                    if (skipConnection)
                        res = true;
                    else
                        res = await Connect(capturedToken);
                }
                else if (this.measPage != null)
                {
                    if (measPage.refresh)
                    {
                        res = await Refresh(capturedToken);
                    }
                    else
                    {
                        end = true;
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await this.Navigation.PopAsync();
                        });
                    }
                }

                // end is set only on the pop-without-refresh path, which needs no result handling.
                if (!end)
                {
                    if (res && !capturedToken.IsCancellationRequested)
                    {
                        // After a good read, only typemaj 0x96 goes on to the measurements page;
                        // any other value just pops back.
                        if (PelsaDex.typemaj != 0x96)
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await this.Navigation.PopAsync();
                            });
                        }
                        else
                        {
                            this.measPage = new MeasurementsPage(device);
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await this.Navigation.PushAsync(this.measPage);
                            });
                            PelsaDex.reconnect = true;
                        }
                    }
                    else
                    {
                        // Both a failed read and a cancel land here. For example, Cancel pressed
                        // during Connect sets IsCancellationRequested, so the alert shows and then
                        // the page pops.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await DisplayAlert(Resources.AppResources.ConnErr, Resources.AppResources.ConnErrString, Resources.AppResources.OK);
                            await this.Navigation.PopAsync();
                        });
                    }

                }
                return;
            }, cancelToken);
        }
        /// <summary>
        /// Registered as the sudden-disconnect handler and also called by OnDisconnect. It runs on
        /// the main thread, clears the connected flag, pops to the root page, and shows the alert
        /// only while App.active is true.
        /// </summary>
        public void ResetAfterDisconnection()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                PelsaDex.connected = false;
                await App.generalNavigation.PopToRootAsync();
                if (App.active)
                    await App.generalNavigation.DisplayAlert(CydaNex.Resources.AppResources.DevDisconnected, CydaNex.Resources.AppResources.DevDisconnectedStr, CydaNex.Resources.AppResources.OK);
            });
        }
        private void OnDisconnect(Object o, EventArgs e)
        {
            ResetAfterDisconnection();
        }
        public async Task<bool> ReadDevice(CancellationToken ct)
        {
            bool res = false;
            int retry = 3;
            Diag.Reset();
            // Fails only if cancelled before the first attempt, so the caller shows the error and
            // pops; later cancellation is left to the called steps.
            if (ct.IsCancellationRequested) return false;
            // The post-decrement allows three passes. A full success sets retry to 0 to stop the
            // loop, and any failed step falls through to a new pass that starts again at the fork
            // step. For example, if the first pass fails and the second succeeds, the loop runs
            // twice.
            while (retry-- > 0)
            {
                // Defaults to true so that connections other than MovingC skip the fork step.
                bool fork_result = true;
                if (PelsaDex.ConnectionType == ConnectionMode.MovingC)
                {
                    fork_result = await Diag.setFork(ct, true);
                }
                if (fork_result)
                {
                    // The chain is transfer mode on, device info, measurement list, voltages,
                    // transfer mode off; each step runs only if the one before it succeeded.
                    res = await Diag.setTransferMode(true);
                    if (res)
                        res = await Diag.getDeviceInfo(ct);
                    if (res)
                        res = await PelsaDex.getMeasurementList(ct);
                    if (res)
                        res = await Diag.getVoltages(ct);
                    if (res)
                        res = await Diag.setTransferMode(false);
                    if (res)
                    {
                        PelsaDex.lastSync = DateTime.Now;
                        if (PelsaDex.ConnectionType == ConnectionMode.MovingC)
                        {
                        // This call's result becomes the final result, but the loop still ends
                        // because retry is set to 0 next.
                        res = await Diag.setFork(ct, false);
                        }
                        retry = 0;
                    }
                }
            }
            PelsaDex.connected = res;
            return res;

        }
        private async Task<bool> Connect(CancellationToken ct)
        {
            bool res = false;
            if (await device.Connect(ct))
            {
                res = await ReadDevice(ct);
            }
            PelsaDex.connected = res;
            return res;
        }

        /// <summary>
        /// Tries a plain read first and falls back to a full Connect, which reads again, only if
        /// that read fails.
        /// </summary>
        private async Task<bool> Refresh(CancellationToken ct)
        {
            bool res = true;
            if (!await ReadDevice(ct))
            {
                res = await Connect(ct);
            }
            PelsaDex.connected = res;
            return res;
        }
        /// <summary>
        /// The background task and the token-aware device steps see this through the token taken
        /// from this source.
        /// </summary>
        public void cancelConnection()
        {
            tokenSource.Cancel();
        }
        void toolbarCancel_Clicked()
        {
            PelsaDex.connected = false;
            cancelConnection();
        }
        /// <summary>
        /// Returning true keeps the back press from leaving the page; it is handled the same way as
        /// Cancel.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            toolbarCancel_Clicked();
            return true;
        }
    }
}
