// Stand-in for the phone's own storage: the app data folder (env PHONE_DATA, default ./phone-data), the JSON
// file that holds Preferences and SecureStorage, and the outbox folder where Email, Launcher and the Plugins
// stand-in's messaging put what the phone would have handed to another app.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

[assembly: InternalsVisibleTo("Plugins")]

namespace Xamarin.Essentials
{
    internal static class PhoneData
    {
        private const string DataFolderVariable = "PHONE_DATA";
        private const string DefaultDataFolder = "./phone-data";
        private const string StoreFileName = "preferences.json";
        private static readonly object StoreLock = new object();
        private static readonly object OutboxLock = new object();

        /// <summary>
        /// The app data folder, read from PHONE_DATA on every call and created if missing.
        /// </summary>
        internal static string DataFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(DataFolderVariable);
                if (string.IsNullOrWhiteSpace(folder))
                {
                    folder = DefaultDataFolder;
                }
                folder = Path.GetFullPath(folder);
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        internal static string SubFolder(string name)
        {
            string folder = Path.Combine(DataFolder, name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Reads one value of a section ("preferences" or "secure") of the store; null when absent.
        /// </summary>
        internal static JsonNode Read(string section, string key)
        {
            lock (StoreLock)
            {
                JsonObject values = LoadStore()[section] as JsonObject;
                return values?[key]?.DeepClone();
            }
        }

        /// <summary>
        /// Writes (or with a null value removes) one value of a section and saves the file at once.
        /// </summary>
        internal static void Write(string section, string key, JsonNode value)
        {
            lock (StoreLock)
            {
                JsonObject store = LoadStore();
                if (store[section] is not JsonObject values)
                {
                    values = new JsonObject();
                    store[section] = values;
                }
                if (value == null)
                {
                    values.Remove(key);
                }
                else
                {
                    values[key] = value;
                }
                string path = Path.Combine(DataFolder, StoreFileName);
                File.WriteAllText(path, store.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        private static JsonObject LoadStore()
        {
            string path = Path.Combine(DataFolder, StoreFileName);
            if (!File.Exists(path))
            {
                return new JsonObject();
            }
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
        }

        /// <summary>
        /// Writes an email to its own folder under outbox: message.txt plus a copy of every attachment.
        /// </summary>
        internal static string WriteEmail(IEnumerable<string> to, IEnumerable<string> cc, string subject, string body,
            IList<(string Path, string ContentType)> attachments)
        {
            foreach (var attachment in attachments)
            {
                if (!File.Exists(attachment.Path))
                {
                    throw new FileNotFoundException("Attachment not found", attachment.Path);
                }
            }

            string folder = NewOutboxEntry("email", null);
            var text = new StringBuilder();
            text.AppendLine("To: " + string.Join(", ", to ?? Array.Empty<string>()));
            text.AppendLine("Cc: " + string.Join(", ", cc ?? Array.Empty<string>()));
            text.AppendLine("Subject: " + subject);
            foreach (var attachment in attachments)
            {
                string name = UniqueName(folder, Path.GetFileName(attachment.Path));
                File.Copy(attachment.Path, Path.Combine(folder, name));
                text.AppendLine("Attachment: " + name + (attachment.ContentType == null ? "" : " (" + attachment.ContentType + ")"));
            }
            text.AppendLine();
            text.Append(body);
            File.WriteAllText(Path.Combine(folder, "message.txt"), text.ToString());
            Console.WriteLine("[phone] email with " + attachments.Count + " attachment(s) written to " + folder);
            return folder;
        }

        /// <summary>
        /// Writes a link that the phone would have opened in another app to a file in outbox.
        /// </summary>
        internal static string WriteLink(Uri uri)
        {
            string path = NewOutboxEntry("link", ".txt");
            File.WriteAllText(path, uri.ToString() + Environment.NewLine);
            Console.WriteLine("[phone] link " + uri + " written to " + path);
            return path;
        }

        private static string NewOutboxEntry(string kind, string extension)
        {
            lock (OutboxLock)
            {
                string outbox = SubFolder("outbox");
                string stem = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + kind;
                string path = Path.Combine(outbox, stem + extension);
                for (int i = 2; File.Exists(path) || Directory.Exists(path); i++)
                {
                    path = Path.Combine(outbox, stem + "-" + i + extension);
                }
                // Reserve the name before the lock is released.
                if (extension == null)
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    File.WriteAllText(path, "");
                }
                return path;
            }
        }

        private static string UniqueName(string folder, string name)
        {
            string candidate = name;
            for (int i = 2; File.Exists(Path.Combine(folder, candidate)); i++)
            {
                candidate = Path.GetFileNameWithoutExtension(name) + "-" + i + Path.GetExtension(name);
            }
            return candidate;
        }
    }
}
