using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace CydaNex
{
    /// <summary>
    /// Crash report files in App.CrashDir, one file per unhandled exception.
    /// </summary>
    public static class LibraryErrorLog
    {
        /// <summary>
        /// Writes the user, app version, phone and exception to a new file in App.CrashDir; does
        /// nothing before the storage folders are set up.
        /// </summary>
        public static void GenerateCrashReport(string user, string version, object exceptionEventArgs)
        {
            if (string.IsNullOrEmpty(App.CrashDir))
            {
                return;
            }
            object exception = exceptionEventArgs is UnhandledExceptionEventArgs unhandled ? unhandled.ExceptionObject
                : exceptionEventArgs is UnobservedTaskExceptionEventArgs unobserved ? unobserved.Exception : exceptionEventArgs;
            string report = "Time (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "\n"
                + "User: " + user + "\n"
                + "Version: " + version + "\n"
                + "Device: " + DeviceInfo.Platform + " " + DeviceInfo.VersionString + " " + DeviceInfo.Model + "\n\n"
                + exception;
            Directory.CreateDirectory(App.CrashDir);
            File.WriteAllText(Path.Combine(App.CrashDir, "crash_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + ".txt"), report);
        }

        public static bool IsFileThere(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Returns the file's text, deleting the file afterwards when deleteAfterRead is set.
        /// </summary>
        public static string ReadFromFile(string path, bool deleteAfterRead)
        {
            string text = File.ReadAllText(path);
            if (deleteAfterRead)
            {
                DeleteFile(path);
            }
            return text;
        }

        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }
    }
}
