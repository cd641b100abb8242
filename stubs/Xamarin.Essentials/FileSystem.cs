// Stand-in for Xamarin.Essentials FileSystem: the cache folder is <PHONE_DATA>/cache.
namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        public static string CacheDirectory => PhoneData.SubFolder("cache");
    }
}
