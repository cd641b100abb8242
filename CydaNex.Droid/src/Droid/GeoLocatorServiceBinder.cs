/*
 * Hands the running GeoLocatorService to clients that bind to it in the same process, with a flag
 * recording whether the binding is live.
 */
using Android.OS;

namespace CydaNex.Droid
{
    public class GeoLocatorServiceBinder : Binder
    {
        public GeoLocatorServiceBinder(GeoLocatorService service)
        {
            Service = service;
        }

        public GeoLocatorService Service { get; }

        public bool IsBound { get; set; }
    }
}
