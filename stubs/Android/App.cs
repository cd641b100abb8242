// Stand-in for Android.App: Application, Activity (lifecycle driven by the host through the public
// Perform* methods), Service, the manifest attributes (no-ops here), and Plugin.CurrentActivity.
using System;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    public class Application : Context
    {
        static readonly Application instance = new Application();

        /// <summary>
        /// The one application context of the process.
        /// </summary>
        public static Context Context => instance;

        public override Context ApplicationContext => instance;
    }

    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1
    }

    /// <summary>
    /// Android calls the lifecycle methods; here the host (the phone stand-in) calls the public
    /// Perform* methods, which also keep CrossCurrentActivity up to date as the plugin's lifecycle
    /// callbacks would.
    /// </summary>
    public class Activity : Context
    {
        public void PerformCreate(Bundle savedInstanceState)
        {
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = this;
            OnCreate(savedInstanceState);
        }

        public void PerformStart() => OnStart();

        public void PerformResume()
        {
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = this;
            OnResume();
        }

        public void PerformPause() => OnPause();

        public void PerformStop() => OnStop();

        public void PerformDestroy()
        {
            OnDestroy();
            if (Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity == this)
            {
                Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = null;
            }
        }

        /// <summary>
        /// The lifecycle bodies here are empty, so an override that skips the base call still
        /// works; Android instead throws SuperNotCalledException when an activity's OnCreate,
        /// OnStart, OnResume, OnPause, OnStop or OnDestroy does not call the base method.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }

        public void RunOnUiThread(Action action)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
        }

        /// <summary>
        /// Only the system "turn on Bluetooth" request is known: it shows the system's Allow/Deny
        /// dialog (in Dialog.Showing); Allow switches the adapter on. The answer comes back through
        /// OnActivityResult. Any other intent finds no activity to handle it.
        /// </summary>
        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            // A null intent, or one with any other action, only logs a warning and returns here;
            // on Android StartActivityForResult throws ActivityNotFoundException when no activity
            // handles the intent, and throws on a null intent.
            if (intent?.Action != BluetoothAdapter.ActionRequestEnable)
            {
                Android.Util.Log.Warn("ActivityManager", "No activity found to handle " + intent?.Action);
                return;
            }
            BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
            if (adapter.IsEnabled)
            {
                MainThread.Post(() => OnActivityResult(requestCode, Result.Ok, null));
                return;
            }
            new AlertDialog.Builder(this)
                .SetMessage("An app wants to turn on Bluetooth")
                .SetCancelable(false)
                .SetNegativeButton("Deny", (s, e) => MainThread.Post(() => OnActivityResult(requestCode, Result.Canceled, null)))
                .SetPositiveButton("Allow", (s, e) =>
                {
                    adapter.Enable();
                    MainThread.Post(() => OnActivityResult(requestCode, Result.Ok, null));
                })
                .Show();
        }
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate()
        {
        }

        public abstract IBinder OnBind(Intent intent);

        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public virtual void OnDestroy()
        {
        }
    }

    public enum StartCommandResult
    {
        Sticky = 1,
        NotSticky = 2,
        RedeliverIntent = 3
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public string Icon { get; set; }

        public string Theme { get; set; }

        public bool MainLauncher { get; set; }

        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Enabled { get; set; }

        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }

        public string[] Categories { get; set; }
    }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Android.App.Activity Activity { get; set; }

        Context AppContext { get; }

        void Init(Android.App.Activity activity, Bundle bundle);
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivityImplementation();

        sealed class CurrentActivityImplementation : ICurrentActivity
        {
            volatile Android.App.Activity activity;

            public Android.App.Activity Activity
            {
                get => activity;
                set => activity = value;
            }

            public Context AppContext => Android.App.Application.Context;

            /// <summary>
            /// Init only records the activity and ignores the bundle; the plugin also registers
            /// lifecycle callbacks on the application, which the Perform* methods stand in for
            /// here.
            /// </summary>
            public void Init(Android.App.Activity activity, Bundle bundle)
            {
                Activity = activity;
            }
        }
    }
}
