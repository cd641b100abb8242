/*
 * Keeps the app's persistent settings as static properties over the Xamarin.Essentials Preferences
 * store. Most properties read and write one string key and fall back to a fixed default when that
 * key has never been written. Values therefore survive app restarts on the device. Most values
 * pass straight through. The authentication expiry is converted to and from a UTC DateTime, and
 * the two nullable integers are stored as plain ints, with -1 standing for null.
 */
using System;
using Xamarin.Essentials;

namespace CydaNex.Helpers
{
    public static class Settings
    {
        // generate keys for saving settings
        private const string BLUETOOTH_PREFIX = "PelsaDex";
        private const string DEFAULT_EMPTY_STRING = "";

        /// <summary>
        /// The key strings are what stored values are filed under, so changing a key's text leaves
        /// earlier saved values unreachable and the property reverts to its default.
        /// </summary>
        private const string SETTINGS_KEY = "settings_key";
        private const string USERNAME_KEY = "usernameKey";
        private const string installAccountKey = "installAccountKey";
        private const string SERVERURI_KEY = "serverUrlKey";
        /// <summary>
        /// Returned by ServerUrl until a value has been set.
        /// </summary>
        private const string SERVERURI_DEFAULT = "http://www.dataserver.example/webcorr/api";
        private const string SERVERVERSION_KEY = "serverVersionKey";
        private const string SERVERVERSION_DEFAULT = "0.0.0.0";
        private const string AUTH_TOKEN_KEY = "authTokenKey";
        private const string AUTH_EXPIRY_KEY = "authExpiryKey";
        private const string LAST_AUTH_ERROR_KEY = "lastAuthErrorKey";
        private const int LAST_AUTH_ERROR_DEFAULT = -1;
        private const string PARENT_ACCOUNTID_KEY = "accountIdKey";
        private const int PARENT_ACCOUNTID_DEFAULT = -1;
        private const string dataUploadKey = "dataUploadKey";
        private const string deviceIdKey = "deviceIdKey";
        private const string startupSettingsKey = "startupSettingsKey";
        private const string LAST_DEVICE_KEY = "LastDeviceNameKey";
        private const string LAST_DEVICE_ID_KEY = "LastDeviceIDKey";
        private const string LAST_DEVICE_TYPE_KEY = "LastDeviceTypeKey";
        private const string CRASH_REPORT_KEY = "CrashReport";
        private const string APP_LANGUAGE_KEY = "AppLanguage";
        private const string OPERATOR_NAME_KEY = "operatorname";
        private const string MAPSERVICES_URL_KEY = "mapServicesUrlKey";
        private const string MAPSERVICES_URL_DEFAULT = "https://maps.googleapis.com";

        // default values for settings.
        private static readonly string installAccountDefault = "";
        /// <summary>
        /// Static readonly rather than const because DateTime values cannot be constants; the Unix
        /// epoch makes an unset expiry read as a moment long past.
        /// </summary>
        private static readonly DateTime AUTH_EXPIRY_DEFAULT = DateTimeOffset.UnixEpoch.UtcDateTime;
        private static readonly bool dataUploadDefault = true;
        private static readonly string deviceIdDefault = string.Empty;
        private static readonly bool startupSettingsDefault = false;
        private static readonly int LAST_DEVICE_TYPE_DEFAULT = 0;
        private static readonly bool CRASH_REPORT_DEFAULT = false;

        #region Setting Properties

        /// <summary>
        /// Base address of the map web services (address lookup and static map).
        /// </summary>
        public static string MapServicesUrl
        {
            get => Preferences.Get(MAPSERVICES_URL_KEY, MAPSERVICES_URL_DEFAULT);
            set => Preferences.Set(MAPSERVICES_URL_KEY, value);
        }

        /// <summary>
        /// Read-only and not backed by Preferences, so it returns the BLUETOOTH_PREFIX constant.
        /// </summary>
        public static string PelsaDexPrefix => BLUETOOTH_PREFIX;

        public static string GeneralSettings
        {
            get => Preferences.Get(SETTINGS_KEY, DEFAULT_EMPTY_STRING);
            set => Preferences.Set(SETTINGS_KEY, value);
        }

        public static string Username
        {
            get => Preferences.Get(USERNAME_KEY, DEFAULT_EMPTY_STRING);
            set => Preferences.Set(USERNAME_KEY, value);
        }

        /// <summary>
        /// Marked Obsolete, so any use compiles with a warning; the value is still read and written
        /// as before.
        /// </summary>
        [Obsolete]
        public static string SettingsInstallAccountName
        {
            get => Preferences.Get(installAccountKey, installAccountDefault);
            set => Preferences.Set(installAccountKey, value);
        }

        public static string ServerUrl
        {
            get => Preferences.Get(SERVERURI_KEY, SERVERURI_DEFAULT);
            set => Preferences.Set(SERVERURI_KEY, value);
        }

        public static string ServerVersion
        {
            get => Preferences.Get(SERVERVERSION_KEY, SERVERVERSION_DEFAULT);
            set => Preferences.Set(SERVERVERSION_KEY, value);
        }

        public static string AuthenticationToken
        {
            get => Preferences.Get(AUTH_TOKEN_KEY, string.Empty);
            set => Preferences.Set(AUTH_TOKEN_KEY, value);
        }

        public static DateTimeOffset AuthenticationExpiry
        {
            // Preferences returns the stored DateTime, or the Unix epoch when none was saved, and
            // that value is wrapped as a DateTimeOffset.
            get => new DateTimeOffset(Preferences.Get(AUTH_EXPIRY_KEY, AUTH_EXPIRY_DEFAULT));
            // Only the UTC instant is stored, so the offset the caller used is not kept.
            set => Preferences.Set(AUTH_EXPIRY_KEY, value.UtcDateTime);
        }

        public static int? LastAuthenticationError
        {
            get
            {
                var code =  Preferences.Get(LAST_AUTH_ERROR_KEY, LAST_AUTH_ERROR_DEFAULT);
                // A stored -1, or anything lower, means no error. Setting null writes -1, so null
                // round-trips. Setting 0 reads back 0, while setting -3 reads back null.
                return code <= LAST_AUTH_ERROR_DEFAULT ? null : (int?)code;
            }
            set => Preferences.Set(LAST_AUTH_ERROR_KEY, value ?? LAST_AUTH_ERROR_DEFAULT);
        }

        public static int? ParentAccountId
        {
            get
            {
                var accountId =  Preferences.Get(PARENT_ACCOUNTID_KEY, PARENT_ACCOUNTID_DEFAULT);
                // Uses the same encoding as LastAuthenticationError: -1 or below reads as null, so
                // only ids of 0 and up survive a round trip.
                return accountId <= PARENT_ACCOUNTID_DEFAULT ? null : (int?)accountId;
            }
            set => Preferences.Set(PARENT_ACCOUNTID_KEY, value ?? PARENT_ACCOUNTID_DEFAULT);
        }

        public static bool SettingsUploadByMobileData
        {
            // Reads true until a value is stored.
            get => Preferences.Get(dataUploadKey, dataUploadDefault);
            set => Preferences.Set(dataUploadKey, value);
        }

        public static string SettingsDeviceId
        {
            get => Preferences.Get(deviceIdKey, deviceIdDefault);
            set => Preferences.Set(deviceIdKey, value);
        }

        public static bool SettingsStartUpSettings
        {
            get => Preferences.Get(startupSettingsKey, startupSettingsDefault);
            set => Preferences.Set(startupSettingsKey, value);
        }

        /// <summary>
        /// Last device name used
        /// </summary>
        public static string ConfigLastDeviceName
        {
            get => Preferences.Get(LAST_DEVICE_KEY, DEFAULT_EMPTY_STRING);
            set => Preferences.Set(LAST_DEVICE_KEY, value);
        }

        /// <summary>
        /// Last device id used
        /// </summary>
        public static string ConfigLastDeviceID
        {
            get => Preferences.Get(LAST_DEVICE_ID_KEY, DEFAULT_EMPTY_STRING);
            set => Preferences.Set(LAST_DEVICE_ID_KEY, value);
        }

        public static int ConfigLastDeviceType
        {
            // Stored as a bare int; 0 is returned when nothing has been saved.
            get => Preferences.Get(LAST_DEVICE_TYPE_KEY, LAST_DEVICE_TYPE_DEFAULT);
            set => Preferences.Set(LAST_DEVICE_TYPE_KEY, value);
        }

        /// <summary>
        /// Crash report.
        /// </summary>
        public static bool CrashReport
        {
            get => Preferences.Get(CRASH_REPORT_KEY, CRASH_REPORT_DEFAULT);
            set => Preferences.Set(CRASH_REPORT_KEY, value);
        }

        public static string AppLanguageSettings
        {
            get => Preferences.Get(APP_LANGUAGE_KEY, DEFAULT_EMPTY_STRING);
            set => Preferences.Set(APP_LANGUAGE_KEY, value);
        }

        public static string SettingsOperatorName
        {
            get => Preferences.Get(OPERATOR_NAME_KEY, DEFAULT_EMPTY_STRING);
            set => Preferences.Set(OPERATOR_NAME_KEY, value);
        }

        #endregion Setting Properties
    }
}
