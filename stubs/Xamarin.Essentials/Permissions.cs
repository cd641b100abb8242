// Stand-in for Xamarin.Essentials Permissions: as on Android, a permission is denied until the app has
// requested it; a request grants it unless the environment variable PHONE_DENY_PERMISSIONS (read at each
// call) names its class, e.g. "LocationAlways,StorageWrite". Requests are remembered in the "permissions"
// section of <PHONE_DATA>/preferences.json.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        Denied = 1,
        Granted = 3
    }

    public static class Permissions
    {
        private const string DenyVariable = "PHONE_DENY_PERMISSIONS";
        private const string Section = "permissions";

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
        {
            bool requested = PhoneData.Read(Section, typeof(TPermission).Name) != null;
            return Task.FromResult(requested ? StatusOf(typeof(TPermission)) : PermissionStatus.Denied);
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            PhoneData.Write(Section, typeof(TPermission).Name, JsonValue.Create(true));
            PermissionStatus status = StatusOf(typeof(TPermission));
            Console.WriteLine("[phone] permission " + typeof(TPermission).Name + " requested: " + status);
            return Task.FromResult(status);
        }

        private static PermissionStatus StatusOf(Type permission)
        {
            string denied = Environment.GetEnvironmentVariable(DenyVariable) ?? "";
            bool isDenied = denied.Split(',').Select(name => name.Trim())
                .Any(name => string.Equals(name, permission.Name, StringComparison.OrdinalIgnoreCase));
            return isDenied ? PermissionStatus.Denied : PermissionStatus.Granted;
        }

        public abstract class BasePermission
        {
        }

        public class StorageWrite : BasePermission
        {
        }

        public class LocationWhenInUse : BasePermission
        {
        }

        public class LocationAlways : BasePermission
        {
        }
    }
}
