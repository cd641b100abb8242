/*
 * Event data that carries the binder received when the service connects.
 */
using Android.OS;
using System;

namespace CydaNex.Droid
{
    public class ServiceConnectedEventArgs : EventArgs
    {
        public IBinder Binder { get; set; }
    }
}
