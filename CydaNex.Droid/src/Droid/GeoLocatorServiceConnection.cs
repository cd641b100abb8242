/*
 * Receives the bind result for GeoLocatorService. When the binder is a GeoLocatorServiceBinder,
 * OnServiceConnected marks it bound, raises ServiceConnected and then starts location updates on
 * the service. Other binder types are ignored. OnServiceDisconnected only clears the bound flag
 * and does not stop the updates.
 */
using Android.Content;
using Android.OS;
using Java.Interop;
using System;

namespace CydaNex.Droid
{
    public class GeoLocatorServiceConnection : Java.Lang.Object, IServiceConnection
    {
        public GeoLocatorServiceConnection(GeoLocatorServiceBinder binder)
        {
            if (binder != null)
            {
                Binder = binder;
            }
        }

        public GeoLocatorServiceBinder Binder { get; set; }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            var geoLocatorServiceBinder = service as GeoLocatorServiceBinder;
            if (geoLocatorServiceBinder != null)
            {
                Binder = geoLocatorServiceBinder;
                Binder.IsBound = true;
                ServiceConnected?.Invoke(this, new ServiceConnectedEventArgs { Binder = service });
                geoLocatorServiceBinder.Service.StartLocationUpdates();
            }
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            Binder.IsBound = false;
        }

        public event EventHandler<ServiceConnectedEventArgs> ServiceConnected;
    }
}
