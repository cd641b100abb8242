// Stand-in for Android.Content: Context (system services, broadcast receivers, bound and started
// services), Intent, IntentFilter, ComponentName, and Android.Content.PM (PackageManager, Permission).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content.PM;
using Android.OS;

namespace Android.Content
{
    /// <summary>
    /// Receivers and services are process-wide, as in one Android app process. Broadcasts, service
    /// creation and service connections are delivered later on the main thread, as Android does.
    /// </summary>
    public abstract class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";

        static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();
        static readonly Dictionary<Type, RunningService> services = new Dictionary<Type, RunningService>();
        static readonly PackageManager packageManager = new PackageManager();

        class RunningService
        {
            internal Android.App.Service Instance;
            internal IBinder Binder;
            internal bool Bound;
            internal bool Started;
            internal int StartId;
            internal readonly List<IServiceConnection> Connections = new List<IServiceConnection>();
        }

        public virtual Context ApplicationContext => Android.App.Application.Context;

        public virtual PackageManager PackageManager => packageManager;

        /// <summary>
        /// Android gives the package name from the app's manifest; this stub uses the entry
        /// assembly's name in lower case, or "app" when there is none.
        /// </summary>
        public virtual string PackageName => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name?.ToLowerInvariant() ?? "app";

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            // Only the "bluetooth" name gives an object in this stub, and every other name gives
            // null, unlike Android, which returns its other system services for their names.
            return name == BluetoothService ? Android.Bluetooth.BluetoothManager.Instance : null;
        }

        /// <summary>
        /// Returns null: none of the broadcasts here is sticky.
        /// </summary>
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
            {
                receivers.Add((receiver, filter, this));
            }
            return null;
        }

        public virtual void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
            {
                if (receivers.RemoveAll(r => r.Receiver == receiver && receiver != null) == 0)
                {
                    throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + receiver);
                }
            }
        }

        public virtual void SendBroadcast(Intent intent)
        {
            List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> targets;
            lock (receivers)
            {
                // Matching here looks only at the action, unlike Android's IntentFilter, which
                // also checks categories and data.
                targets = receivers.Where(r => r.Filter.Actions.Contains(intent.Action)).ToList();
            }
            foreach (var target in targets)
            {
                MainThread.Post(() =>
                {
                    bool stillRegistered;
                    lock (receivers)
                    {
                        stillRegistered = receivers.Contains(target);
                    }
                    if (stillRegistered)
                    {
                        target.Receiver.OnReceive(target.Context, intent);
                    }
                });
            }
        }

        public virtual bool BindService(Intent service, IServiceConnection conn, Bind flags)
        {
            // An intent without a component type just gives false here, whereas Android throws
            // IllegalArgumentException for an implicit service intent.
            if (service?.ComponentType == null || conn == null)
            {
                return false;
            }
            lock (services)
            {
                if (!services.ContainsKey(service.ComponentType) && !flags.HasFlag(Bind.AutoCreate))
                {
                    return false;
                }
            }
            MainThread.Post(() =>
            {
                RunningService running = GetOrCreate(service.ComponentType);
                if (!running.Bound)
                {
                    running.Binder = running.Instance.OnBind(service);
                    running.Bound = true;
                }
                lock (services)
                {
                    running.Connections.Add(conn);
                }
                conn.OnServiceConnected(service.Component, running.Binder);
            });
            return true;
        }

        public virtual void UnbindService(IServiceConnection conn)
        {
            RunningService running;
            lock (services)
            {
                running = services.Values.FirstOrDefault(s => s.Connections.Contains(conn));
                if (running == null)
                {
                    throw new Java.Lang.IllegalArgumentException("Service not registered: " + conn);
                }
                running.Connections.Remove(conn);
            }
            // This stub never calls OnUnbind, unlike Android, which calls it when the last client
            // unbinds and before the service is destroyed.
            MainThread.Post(() => StopIfUnused(running));
        }

        public virtual ComponentName StartService(Intent service)
        {
            if (service?.ComponentType == null)
            {
                return null;
            }
            MainThread.Post(() =>
            {
                RunningService running = GetOrCreate(service.ComponentType);
                running.Started = true;
                running.Instance.OnStartCommand(service, 0, ++running.StartId);
            });
            return service.Component;
        }

        public virtual bool StopService(Intent service)
        {
            RunningService running;
            lock (services)
            {
                if (service?.ComponentType == null || !services.TryGetValue(service.ComponentType, out running))
                {
                    return false;
                }
                running.Started = false;
            }
            MainThread.Post(() => StopIfUnused(running));
            return true;
        }

        /// <summary>
        /// Runs on the main thread: creates the service and calls OnCreate the first time.
        /// </summary>
        static RunningService GetOrCreate(Type type)
        {
            lock (services)
            {
                if (services.TryGetValue(type, out RunningService existing))
                {
                    return existing;
                }
            }
            var running = new RunningService { Instance = (Android.App.Service)Activator.CreateInstance(type) };
            lock (services)
            {
                services[type] = running;
            }
            running.Instance.OnCreate();
            return running;
        }

        static void StopIfUnused(RunningService running)
        {
            lock (services)
            {
                if (running.Connections.Count > 0 || running.Started || !services.Values.Contains(running))
                {
                    return;
                }
                services.Remove(running.Instance.GetType());
            }
            running.Instance.OnDestroy();
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class Intent : Java.Lang.Object
    {
        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
            Component = new ComponentName(packageContext?.PackageName ?? "app", type.FullName);
        }

        public string Action { get; set; }

        public ComponentName Component { get; }

        internal Type ComponentType { get; }

        public Intent PutExtra(string name, int value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, IParcelable value)
        {
            extras[name] = value;
            return this;
        }

        public int GetIntExtra(string name, int defaultValue)
        {
            return extras.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
        }

        public IParcelable GetParcelableExtra(string name)
        {
            return extras.TryGetValue(name, out object v) ? v as IParcelable : null;
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();

        public IntentFilter()
        {
        }

        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public void AddAction(string action)
        {
            Actions.Add(action);
        }
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        public string PackageName { get; }

        public string ClassName { get; }
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);

        void OnServiceDisconnected(ComponentName name);
    }

    [Flags]
    public enum Bind
    {
        None = 0,
        AutoCreate = 1
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }

        public bool Exported { get; set; }
    }
}

namespace Android.Content.PM
{
    /// <summary>
    /// The stand-in phone has Bluetooth Classic and Bluetooth LE.
    /// </summary>
    public class PackageManager : Java.Lang.Object
    {
        public const string FeatureBluetooth = "android.hardware.bluetooth";
        public const string FeatureBluetoothLe = "android.hardware.bluetooth_le";

        public bool HasSystemFeature(string name)
        {
            // This stub reports only these two features and no others, whatever the hardware;
            // Android answers for every feature the device declares.
            return name == FeatureBluetooth || name == FeatureBluetoothLe;
        }
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128,
        ScreenSize = 1024,
        UiMode = 512,
        ScreenLayout = 256,
        SmallestScreenSize = 2048
    }
}
