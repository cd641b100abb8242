// Stand-in for the maker's LANLAVIO.MobileStorage library: the phone's shared storage. The root is
// the folder in PHONE_STORAGE (default: "storage" under PHONE_DATA, default "./phone-data"). The
// pre-scoped-storage location the app used before is the sibling folder "legacy" of that root;
// a folder still there requires migration, which moves it into the root.
using System;
using System.IO;

namespace LANLAVIO.MobileStorage
{
    public interface IMobileStorage
    {
        /// <summary>True when the folder still exists in the legacy location.</summary>
        bool RequiresMigration(string folder);

        /// <summary>
        /// Moves the folder's files from the legacy location into the storage root, then removes the
        /// legacy folder. A file that is already in the root is replaced only when overwrite is set;
        /// otherwise the root's copy is kept and the legacy copy goes with the legacy folder.
        /// </summary>
        void Migrate(string folder, bool overwrite);

        /// <summary>Path of the folder in the storage root (created), or in the legacy location.</summary>
        string GetFolderPath(string folder, bool legacyLocation);
    }

    public static class CrossMobileStorage
    {
        private static readonly IMobileStorage Storage = new FolderMobileStorage();

        public static IMobileStorage Current => Storage;
    }

    internal class FolderMobileStorage : IMobileStorage
    {
        private static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("PHONE_STORAGE");
                if (string.IsNullOrEmpty(root))
                {
                    string data = Environment.GetEnvironmentVariable("PHONE_DATA");
                    root = Path.Combine(string.IsNullOrEmpty(data) ? "phone-data" : data, "storage");
                }
                return Path.GetFullPath(root);
            }
        }

        private static string LegacyRoot => Path.Combine(Path.GetDirectoryName(Root), "legacy");

        public bool RequiresMigration(string folder)
        {
            return Directory.Exists(Path.Combine(LegacyRoot, folder));
        }

        public void Migrate(string folder, bool overwrite)
        {
            string source = Path.Combine(LegacyRoot, folder);
            if (!Directory.Exists(source))
            {
                return;
            }

            string target = Path.Combine(Root, folder);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string destination = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                if (!File.Exists(destination) || overwrite)
                {
                    File.Move(file, destination, overwrite);
                }
            }
            Directory.Delete(source, recursive: true);
        }

        public string GetFolderPath(string folder, bool legacyLocation)
        {
            if (legacyLocation)
            {
                return Path.Combine(LegacyRoot, folder);
            }
            string path = Path.Combine(Root, folder);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
