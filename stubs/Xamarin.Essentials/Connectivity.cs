// Stand-in for Xamarin.Essentials' Connectivity: the phone is online unless the env var
// PHONE_OFFLINE is 1, over Wi-Fi unless PHONE_CONNECTION is "cellular" (both read at each call).
using System;
using System.Collections.Generic;

namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        None,
        Internet,
    }

    public enum ConnectionProfile
    {
        Cellular,
        Ethernet,
        WiFi,
    }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess =>
            Environment.GetEnvironmentVariable("PHONE_OFFLINE") == "1" ? NetworkAccess.None : NetworkAccess.Internet;

        public static IEnumerable<ConnectionProfile> ConnectionProfiles => new[]
        {
            Environment.GetEnvironmentVariable("PHONE_CONNECTION") == "cellular" ? ConnectionProfile.Cellular : ConnectionProfile.WiFi,
        };
    }
}
