// Stand-in for the phone's operating system as far as the app sees it: starts the launcher
// activity as Android does (create, start, resume on the UI thread) and moves it to the
// background and back on command.
using System;
using System.IO;
using System.Threading.Tasks;
using CydaNex.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Phone
{
    public class PhoneHost
    {
        MainActivity activity;

        public Screen Screen { get; private set; }

        /// <summary>
        /// Starts the app and returns once its first page is showing.
        /// </summary>
        public async Task<Screen> Start()
        {
            // The app's own data folder (LocalApplicationData, where its database is) is in the
            // phone's data folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetFullPath(Environment.GetEnvironmentVariable("PHONE_DATA") ?? "phone-data"));
            await OnUiThread(() =>
            {
                // A new start of the app shows none of the dialogs of an earlier one.
                foreach (Android.App.Dialog dialog in Android.App.Dialog.Showing)
                {
                    dialog.Dismiss();
                }
                activity = new MainActivity();
                activity.PerformCreate(null);
                Screen = new Screen();
                activity.PerformStart();
                activity.PerformResume();
            });
            await Screen.Settle();
            return Screen;
        }

        public Task Sleep()
        {
            return OnUiThread(() =>
            {
                activity.PerformPause();
                activity.PerformStop();
            });
        }

        public Task Resume()
        {
            return OnUiThread(() =>
            {
                activity.PerformStart();
                activity.PerformResume();
            });
        }

        static Task OnUiThread(Action action)
        {
            var done = new TaskCompletionSource<bool>();
            UiThread.Instance.Post(_ =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }, null);
            return done.Task;
        }
    }
}
