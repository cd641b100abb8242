// Stand-in for Android.OS: Bundle, Build.VERSION, binders, ParcelUuid, and Handler (whose posted work
// runs on the Forms main thread once Forms is initialised, else on one background "main" thread).
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        O = 26,
        R = 30
    }

    public static class Build
    {
        /// <summary>
        /// The stand-in phone runs Android 11.
        /// </summary>
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;

            public static string Release => "11";
        }
    }

    public interface IParcelable
    {
    }

    public interface IBinder
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    public sealed class ParcelUuid : Java.Lang.Object, IParcelable
    {
        public ParcelUuid(Java.Util.UUID uuid)
        {
            Uuid = uuid;
        }

        public Java.Util.UUID Uuid { get; }

        public static ParcelUuid FromString(string uuid)
        {
            return new ParcelUuid(Java.Util.UUID.FromString(uuid));
        }

        public override bool Equals(object obj) => obj is ParcelUuid other && Uuid.Equals(other.Uuid);

        public override int GetHashCode() => Uuid.GetHashCode();

        public override string ToString() => Uuid.ToString();
    }

    public class Handler : Java.Lang.Object
    {
        public bool Post(Action action)
        {
            MainThread.Post(action);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, delayMillis))).ContinueWith(_ => MainThread.Post(action));
            return true;
        }
    }

    /// <summary>
    /// Android delivers broadcasts, service connections and posted work on the main thread, one
    /// at a time. That is the Forms main thread when Forms.Init has run; before that (or in a
    /// test without Forms) it is one background thread, so the order is kept either way.
    /// </summary>
    internal static class MainThread
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread thread;

        internal static void Post(Action action)
        {
            if (Xamarin.Forms.Device.PlatformServices != null)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
                return;
            }
            lock (queue)
            {
                if (thread == null)
                {
                    thread = new Thread(Run) { IsBackground = true, Name = "android-main" };
                    thread.Start();
                }
            }
            queue.Add(action);
        }

        static void Run()
        {
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Android.Util.Log.Error("AndroidRuntime", "Uncaught exception on the main thread: " + e);
                }
            }
        }
    }
}
