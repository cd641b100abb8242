// Stand-in for Xamarin.Essentials Permissions: every permission is granted unless the environment variable
// PHONE_DENY_PERMISSIONS (read at each call) names its class, e.g. "LocationAlways,StorageWrite".
using System;
using System.Linq;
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

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return Task.FromResult(StatusOf(typeof(TPermission)));
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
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
