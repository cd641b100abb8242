using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using CydaNex.Droid.Implementation;
using LANLAVIO.TIO;
using Plugin.CurrentActivity;
using Xamarin.Forms;

namespace CydaNex.Droid
{
    /// <summary>
    /// The launcher activity: starts Forms, registers the platform services that this project and the TIO
    /// library do not register themselves, loads the app and tells it when the screen goes to
    /// the background and comes back.
    /// </summary>
    [Activity(Label = "CydaNex", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        public static MainActivity Instance { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Instance = this;
            base.OnCreate(savedInstanceState);
            CrossCurrentActivity.Current.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            DependencyService.Register<IAudio, AudioService>();
            DependencyService.Register<IIndicatorPopupLoader, IndicatorLoader>();
            DependencyService.Register<BleImplementation>();
            BleImplementation.Initialise(this);
            // The Bluetooth Classic link state reaches the app through this receiver.
            var aclFilter = new IntentFilter(BluetoothDevice.ActionAclConnected);
            aclFilter.AddAction(BluetoothDevice.ActionAclDisconnected);
            RegisterReceiver(new BTReceiver(), aclFilter);
            LoadApplication(new App());
        }

        protected override void OnPause()
        {
            base.OnPause();
            App.ScreenStateListener?.OnEnterBackground();
        }

        protected override void OnResume()
        {
            base.OnResume();
            App.ScreenStateListener?.OnEnterForeground();
        }
    }
}
