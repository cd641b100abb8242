/*
 * Holds a user's login state and server details and persists them to two stores. The username,
 * password, token and token expiry go to SecureStorage, while the server URL, version, last error
 * code and parent account id go through Settings. Load reads both stores back and derives Server
 * from the stored URL. Save writes only the Settings part, OnLoggedIn writes the secure part, and
 * OnLoggedOut clears just the token and its expiry.
 */
using System;
using System.Threading.Tasks;
using CydaNex.Helpers;
using Xamarin.Essentials;

namespace CydaNex.Models
{
    internal class UserCredentials
    {
        public const string USER_NAME_KEY = "UsernameKey";
        public const string PASSWORD_KEY = "PasswordKey";
        private const string TOKEN_KEY = "TokenKey";
        private const string TOKEN_EXPIRY_KEY = "TokenExpiryKey";

        internal string Username { get; set; }

        internal string Server { get; set; }

        internal Uri FullServerUrl { get; set; }

        internal string Token { get; set; }

        internal DateTimeOffset TokenExpiry { get; set; }

        /// <summary>
        /// True only when a non-blank token exists and its expiry is later than now. The default
        /// expiry set by OnLoggedOut is DateTimeOffset.MinValue, so this is then always false.
        /// </summary>
        internal bool IsLoggedIn
        {
            get { return !string.IsNullOrWhiteSpace(Token) && DateTimeOffset.UtcNow < TokenExpiry; }
        }

        internal string ServerVersion { get; set; }

        internal int? LastErrorCode { get; set; }

        internal int? ParentAccountId { get; set; }

        public void Save()
        {
            // A null URL is stored as an empty string, which Load's Uri.TryCreate rejects, so
            // Server and ServerVersion are cleared on the next load.
            Settings.ServerUrl = (FullServerUrl == null) ? string.Empty : FullServerUrl.ToString();
            Settings.ServerVersion = ServerVersion;
            Settings.LastAuthenticationError = LastErrorCode;
            Settings.ParentAccountId = ParentAccountId;
        }

        public void Load()
        {
            // Waits for each read, so the values are set when Load returns and its exceptions
            // reach the caller.
            Username = SecureStorage.GetAsync(UserCredentials.USER_NAME_KEY).GetAwaiter().GetResult();
            Token = SecureStorage.GetAsync(UserCredentials.TOKEN_KEY).GetAwaiter().GetResult();
            string expiry = SecureStorage.GetAsync(TOKEN_EXPIRY_KEY).GetAwaiter().GetResult();
            if (expiry != null)
            {
                // Expiry is stored as a UTC tick count by OnLoggedIn; Int64.Parse throws if the
                // stored text is not a number.
                TokenExpiry = new DateTimeOffset(Int64.Parse(expiry), TimeSpan.Zero);
            }
            ServerVersion = Settings.ServerVersion;
            LastErrorCode = Settings.LastAuthenticationError;
            ParentAccountId = Settings.ParentAccountId;
            Uri serverUrl;
            if (Uri.TryCreate(Settings.ServerUrl, UriKind.Absolute, out serverUrl))
            {
                UriComponents hostComponents = (serverUrl.IsDefaultPort) ? UriComponents.Host : UriComponents.HostAndPort;
                Server = serverUrl.GetComponents(hostComponents, UriFormat.Unescaped);
                FullServerUrl = serverUrl;
                ServerVersion = Settings.ServerVersion;
            }
            else
            {
                // An empty or non-absolute stored URL also discards the ServerVersion read a few
                // lines above.
                Server = string.Empty;
                FullServerUrl = null;
                ServerVersion = null;
            }
        }

        internal async Task OnLoggedIn(string password)
        {
            try
            {
                await SecureStorage.SetAsync(USER_NAME_KEY, Username);
                await SecureStorage.SetAsync(PASSWORD_KEY, password);
                await SecureStorage.SetAsync(TOKEN_KEY, Token);
                // The expiry is stored as UTC ticks, and Load parses it back with a zero offset,
                // so the same instant round-trips.
                await SecureStorage.SetAsync(TOKEN_EXPIRY_KEY, TokenExpiry.UtcTicks.ToString());
            }
            catch (Exception e)
            {
                // Failures are only logged, so the login still completes, but these values may be
                // missing on the next Load.
                Console.WriteLine(
                    "Device may not support secure storage. Exception: {0}",
                    e);
            }
        }

        internal void OnLoggedOut()
        {
            Token = null;
            // Resets the expiry to MinValue so that IsLoggedIn reads false.
            TokenExpiry = default;
            SecureStorage.Remove(TOKEN_KEY);
            SecureStorage.Remove(TOKEN_EXPIRY_KEY);
        }
    }
}
