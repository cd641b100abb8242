// Stand-in for Xamarin.Essentials Preferences: values kept in the "preferences" section of
// <PHONE_DATA>/preferences.json (strings, booleans and numbers as JSON values, DateTime as round-trip text).
using System;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Unlike Xamarin.Essentials Preferences, this stub has only string, bool, int and DateTime
    /// overloads, with no Remove, Clear, ContainsKey or sharedName variants.
    /// </summary>
    public static class Preferences
    {
        private const string Section = "preferences";

        public static string Get(string key, string defaultValue)
        {
            return TryRead(key, out string value) ? value : defaultValue;
        }

        public static bool Get(string key, bool defaultValue)
        {
            return TryRead(key, out bool value) ? value : defaultValue;
        }

        public static int Get(string key, int defaultValue)
        {
            return TryRead(key, out int value) ? value : defaultValue;
        }

        public static DateTime Get(string key, DateTime defaultValue)
        {
            return TryRead(key, out string text)
                ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : defaultValue;
        }

        public static void Set(string key, string value)
        {
            // As on the phone, setting null removes the key.
            PhoneData.Write(Section, key, value == null ? null : JsonValue.Create(value));
        }

        public static void Set(string key, bool value)
        {
            PhoneData.Write(Section, key, JsonValue.Create(value));
        }

        public static void Set(string key, int value)
        {
            PhoneData.Write(Section, key, JsonValue.Create(value));
        }

        public static void Set(string key, DateTime value)
        {
            PhoneData.Write(Section, key, JsonValue.Create(value.ToString("o", CultureInfo.InvariantCulture)));
        }

        private static bool TryRead<T>(string key, out T value)
        {
            value = default;
            return PhoneData.Read(Section, key) is JsonValue node && node.TryGetValue(out value);
        }
    }
}
