// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android.Forms): Init gives
// Forms the platform services that a real renderer would give, with one UI thread that runs
// everything handed to the main thread, timers and an animation ticker. Nothing is drawn; the
// phone stand-in shows the pages as text.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static Context Context { get; private set; }

        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized)
            {
                return;
            }
            Device.PlatformServices = new Platform.Android.PlatformServices();
            Device.Info = new Platform.Android.ScreenInfo();
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.SystemResourcesProvider>();
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// The UI thread: actions run one at a time, in order, with a SynchronizationContext so that
    /// awaits started on it come back to it.
    /// </summary>
    public sealed class UiThread : SynchronizationContext
    {
        public static readonly UiThread Instance = new UiThread();

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        UiThread()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback callback, object state)
        {
            queue.Add(() => callback(state));
        }

        public override void Send(SendOrPostCallback callback, object state)
        {
            if (IsCurrent)
            {
                callback(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                queue.Add(() => { try { callback(state); } finally { done.Set(); } });
                done.Wait();
            }
        }

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // An exception thrown on Android's UI thread ends the app; here it is reported
                    // as unhandled, which the app's crash handler records.
                    Console.Error.WriteLine("Unhandled exception on the UI thread: " + e);
                    ThreadPool.QueueUserWorkItem(_ => ExceptionDispatch(e));
                }
            }
        }

        static void ExceptionDispatch(Exception e)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
        }
    }

    class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !UiThread.Instance.IsCurrent;

        /// <summary>
        /// Always Light here, unlike Android, where the theme follows the device's night mode
        /// setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action)
        {
            UiThread.Instance.Post(_ => action(), null);
        }

        public Ticker CreateTicker()
        {
            return new TimerTicker();
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Header: return 96;
                default: return 18;
            }
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
            {
                return new MemoryStream(await client.GetByteArrayAsync(uri, cancellationToken));
            }
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            // This stub throws, unlike Xamarin.Forms on Android, which returns the app's isolated
            // storage.
            throw new NotSupportedException();
        }

        public void OpenUriAction(Uri uri)
        {
            // Nothing is opened here: the URI is only written to the console, unlike Android,
            // where a view intent starts another app.
            Console.WriteLine("[phone] open " + uri);
        }

        /// <summary>
        /// Runs callback on the UI thread every interval until it returns false.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvokeOnMainThread(() =>
            {
                if (callback())
                {
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    timer.Dispose();
                }
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication()
        {
            Environment.Exit(0);
        }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // Every native view here measures 100 by 40 whatever the constraints, unlike Android,
            // where the native view is measured.
            return new SizeRequest(new Size(100, 40));
        }
    }

    /// <summary>
    /// Drives Forms animations at 60 frames a second.
    /// </summary>
    class TimerTicker : Ticker
    {
        Timer timer;

        protected override void EnableTimer()
        {
            timer = new Timer(_ => UiThread.Instance.Post(__ => SendSignals(), null), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    class ScreenInfo : Xamarin.Forms.Internals.DeviceInfo
    {
        /// <summary>
        /// The screen is fixed at 1080 by 1920 pixels with a scaling factor of 3, unlike Android,
        /// where these come from the display.
        /// </summary>
        public override Size PixelScreenSize => new Size(1080, 1920);

        public override Size ScaledScreenSize => new Size(360, 640);

        public override double ScalingFactor => 3;
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary();
        }
    }
}
