/*
 * Shows a read-only list of details about the connected device, filled once in the constructor
 * from the device name and values held in PelsaDex. Each appearance updates the last-sync label
 * and registers the disconnect handler. That handler pops to the root page and shows an alert
 * unless the user chose to disconnect.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceInfoPage : ContentPage
    {
        ExternalDevice device;
        PelsaDexInfoList info;

        EventHandler DisconnectHandler;
        public DeviceInfoPage(ExternalDevice deviceToConnect)
        {
            var unitTime = PelsaDex.UnitTime;
            InitializeComponent();
            device = deviceToConnect;
            info = new PelsaDexInfoList();

            Title = CydaNex.Resources.AppResources.DeviceInfoTitle;
            info.list[0].value = device.Name;
            // Builds the firmware label from four numbers with padded parts; for example typemaj
            // 150, typemin 7, vermaj 1 and vermin 2 give "FW-150-007-01-02".
            info.list[1].value = "FW-" + PelsaDex.typemaj.ToString() + "-" + PelsaDex.typemin.ToString("000") + "-" + PelsaDex.vermaj.ToString("00") + "-" + PelsaDex.vermin.ToString("00");
            info.list[2].value = unitTime.ToString("HH:mm:ss  dd-MM-yyy");
            // A charger voltage above 1000 shows the charging text instead of a percentage; for
            // example 1200 shows Charging, while 900 with batteryPercent 80 shows "80% " followed
            // by the charge text.
            if (PelsaDex.chargerVoltage > 1000)
                info.list[3].value = CydaNex.Resources.AppResources.Charging;
            else
                info.list[3].value = PelsaDex.batteryPercent.ToString() + "% " + CydaNex.Resources.AppResources.Charge;

            DeviceInfoList.ItemsSource = info.list;
            // Clearing the selection on each tap keeps the list display-only.
            DeviceInfoList.ItemTapped += (object sender, ItemTappedEventArgs e) =>
            {
                if (e == null) return; // has been set to null, do not 'process' tapped event
                ((ListView)sender).SelectedItem = null; // de-select the row
            };
            DisconnectHandler += OnDisconnect;
            if (App.Instance.IPhoneX) PageStack.Margin = new Thickness(0, 0, 0, 20);
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            lastsync.Text = CydaNex.Resources.AppResources.LastSync + " " + PelsaDex.lastSync.ToString();
            // Registered on every appearance, so this page handles disconnects whenever it is
            // shown.
            ExternalDevice.SetDisconnectionHandlers(DisconnectHandler);
        }
        private void OnDisconnect(Object o, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                PelsaDex.IsConnected = false;
                await App.GeneralNavigation.PopToRootAsync();
                if (!ExternalDevice.UserDisconnected)
                    await App.GeneralNavigation.DisplayAlert(CydaNex.Resources.AppResources.DevDisconnected, CydaNex.Resources.AppResources.DevDisconnectedStr, CydaNex.Resources.AppResources.OK);
            });
        }
    }
}
