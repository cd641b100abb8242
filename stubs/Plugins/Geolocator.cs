// Stand-in for Plugin.Geolocator (Xam.Plugin.Geolocator): the phone's GPS. The position comes from the
// environment variable PHONE_LOCATION ("lat,lon", default 51.5072,-0.1276); PHONE_LOCATION_OFF=1 means location
// is switched off. Both are read at each call, so a test or the person at the phone can change them.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        private static readonly Lazy<IGeolocator> Implementation = new Lazy<IGeolocator>(() => new PhoneGeolocator());

        public static IGeolocator Current => Implementation.Value;
    }

    internal class PhoneGeolocator : IGeolocator
    {
        private const string LocationVariable = "PHONE_LOCATION";
        private const string LocationOffVariable = "PHONE_LOCATION_OFF";
        private const string DefaultLocation = "51.5072,-0.1276";
        private readonly object listenLock = new object();
        private Timer listenTimer;

        public event EventHandler<PositionEventArgs> PositionChanged;

        /// <summary>
        /// This value is stored but nothing in this stub reads it, while the real plugin uses it to
        /// ask the device for a fix of that accuracy.
        /// </summary>
        public double DesiredAccuracy { get; set; } = 100;

        public bool IsGeolocationAvailable => true;

        public bool IsGeolocationEnabled => Environment.GetEnvironmentVariable(LocationOffVariable) != "1";

        public bool IsListening
        {
            get
            {
                lock (listenLock)
                {
                    return listenTimer != null;
                }
            }
        }

        /// <summary>
        /// The timeout, token and includeHeading arguments are ignored here and the position comes
        /// back at once, whereas the real plugin stops waiting after the timeout and honours
        /// cancellation.
        /// </summary>
        public Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false)
        {
            if (!IsGeolocationEnabled)
            {
                throw new InvalidOperationException("Location is switched off (" + LocationOffVariable + "=1).");
            }
            return Task.FromResult(ReadPosition());
        }

        /// <summary>
        /// The minimumDistance and listenerSettings arguments are ignored, so the timer reports a
        /// fix every period whether or not the position moved; the real plugin leaves out updates
        /// closer than the minimum distance.
        /// </summary>
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false,
            ListenerSettings listenerSettings = null)
        {
            if (!IsGeolocationEnabled)
            {
                return Task.FromResult(false);
            }
            lock (listenLock)
            {
                if (listenTimer != null)
                {
                    throw new InvalidOperationException("Already listening.");
                }
                // A fix is reported at once and then every minimumTime (at least every second).
                TimeSpan period = minimumTime > TimeSpan.FromSeconds(1) ? minimumTime : TimeSpan.FromSeconds(1);
                listenTimer = new Timer(OnListenTick, null, TimeSpan.Zero, period);
            }
            return Task.FromResult(true);
        }

        public Task<bool> StopListeningAsync()
        {
            lock (listenLock)
            {
                if (listenTimer == null)
                {
                    return Task.FromResult(true);
                }
                listenTimer.Dispose();
                listenTimer = null;
            }
            return Task.FromResult(true);
        }

        private void OnListenTick(object state)
        {
            // While location is switched off the listener stays on but reports nothing.
            if (!IsListening || !IsGeolocationEnabled)
            {
                return;
            }
            Position position;
            try
            {
                position = ReadPosition();
            }
            catch (FormatException ex)
            {
                Console.WriteLine("[phone] " + ex.Message);
                return;
            }
            PositionChanged?.Invoke(this, new PositionEventArgs(position));
        }

        private static Position ReadPosition()
        {
            string text = Environment.GetEnvironmentVariable(LocationVariable);
            if (string.IsNullOrWhiteSpace(text))
            {
                text = DefaultLocation;
            }
            string[] parts = text.Split(',');
            if (parts.Length != 2
                || !double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude)
                || !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude)
                || Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180)
            {
                throw new FormatException(LocationVariable + " must be \"latitude,longitude\" in degrees, not \"" + text + "\".");
            }
            return new Position(latitude, longitude);
        }
    }
}

namespace Plugin.Geolocator.Abstractions
{
    public interface IGeolocator
    {
        event EventHandler<PositionEventArgs> PositionChanged;

        double DesiredAccuracy { get; set; }

        bool IsGeolocationAvailable { get; }

        bool IsGeolocationEnabled { get; }

        bool IsListening { get; }

        Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false);

        Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false,
            ListenerSettings listenerSettings = null);

        Task<bool> StopListeningAsync();
    }

    /// <summary>
    /// This class holds only latitude and longitude, but the real Position also carries altitude,
    /// accuracy, heading, speed and a timestamp.
    /// </summary>
    public class Position
    {
        public Position()
        {
        }

        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position)
        {
            Position = position;
        }

        public Position Position { get; private set; }
    }

    public class ListenerSettings
    {
        public bool AllowBackgroundUpdates { get; set; }

        public bool PauseLocationUpdatesAutomatically { get; set; }
    }

    public class Address
    {
        public string FeatureName { get; set; }

        public string Thoroughfare { get; set; }

        public string Locality { get; set; }

        public string SubAdminArea { get; set; }

        public string AdminArea { get; set; }

        public string PostalCode { get; set; }

        public string CountryName { get; set; }
    }
}
