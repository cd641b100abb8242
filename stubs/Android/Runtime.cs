// Stand-in for Android.Runtime (the Xamarin.Android binding attributes and the raw JNI calls) and for
// Android.Util.Log (logcat, written here to stderr).
using System;

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2
    }

    public struct JValue
    {
        public JValue(int value)
        {
            Value = value;
        }

        public long Value { get; }
    }

    /// <summary>
    /// There is no Java VM: no method id is found (IntPtr.Zero, as JNI returns for a missing
    /// method once its exception is cleared) and calling one yields a null reference.
    /// </summary>
    public static class JNIEnv
    {
        public static IntPtr GetMethodID(IntPtr jclass, string name, string signature)
        {
            return IntPtr.Zero;
        }

        public static IntPtr CallObjectMethod(IntPtr jobject, IntPtr jmethod, params JValue[] parms)
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Resource ids are the compile-time constants of Resource.designer.cs; nothing to update.
    /// </summary>
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Util
{
    /// <summary>
    /// Writes "L/tag: message" lines to stderr. Lines below the level in the environment variable
    /// ANDROID_LOG_LEVEL (V, D, I, W or E; default I) are dropped.
    /// </summary>
    public static class Log
    {
        const string Levels = "VDIWE";

        public static int Verbose(string tag, string msg) => Write('V', tag, msg);

        public static int Debug(string tag, string msg) => Write('D', tag, msg);

        public static int Info(string tag, string msg) => Write('I', tag, msg);

        public static int Warn(string tag, string msg) => Write('W', tag, msg);

        public static int Error(string tag, string msg) => Write('E', tag, msg);

        static int Write(char level, string tag, string msg)
        {
            string min = Environment.GetEnvironmentVariable("ANDROID_LOG_LEVEL");
            int threshold = string.IsNullOrEmpty(min) ? 2 : Math.Max(0, Levels.IndexOf(char.ToUpperInvariant(min[0])));
            if (Levels.IndexOf(level) < threshold)
            {
                return 0;
            }
            string line = level + "/" + tag + ": " + msg;
            Console.Error.WriteLine(line);
            return line.Length;
        }
    }
}
