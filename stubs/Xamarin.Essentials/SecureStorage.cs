// Stand-in for Xamarin.Essentials SecureStorage: strings kept in the "secure" section of
// <PHONE_DATA>/preferences.json (not encrypted; this phone has no key store).
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        private const string Section = "secure";

        /// <summary>
        /// A blank key is not checked here, unlike Xamarin.Essentials, which throws
        /// ArgumentNullException for it.
        /// </summary>
        public static Task<string> GetAsync(string key)
        {
            string value = PhoneData.Read(Section, key) is JsonValue node && node.TryGetValue(out string text) ? text : null;
            return Task.FromResult(value);
        }

        public static Task SetAsync(string key, string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            PhoneData.Write(Section, key, JsonValue.Create(value));
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            bool existed = PhoneData.Read(Section, key) != null;
            PhoneData.Write(Section, key, null);
            return existed;
        }
    }
}
