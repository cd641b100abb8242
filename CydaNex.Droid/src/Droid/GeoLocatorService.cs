/*
 * Runs location tracking as an Android foreground service. OnStartCommand shows a notification
 * that opens MainActivity, moves the service to the foreground with it and creates the view model
 * that does the tracking. A bound client gets a GeoLocatorServiceBinder from OnBind and uses it to
 * call StartLocationUpdates or StopLocationUpdates, which run the view model's trip commands. The
 * view model is created only in OnStartCommand, so the service has to be started before those
 * calls reach it.
 */
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Util;
using AndroidX.Core.App;
using CydaNex.Interfaces;
using CydaNex.ViewModels.SurveyMode;
using System;
using Xamarin.Forms;

namespace CydaNex.Droid
{

    [Service]
    public class GeoLocatorService : Service
    {
       

        /// <summary>
        /// Notification id passed to StartForeground; Android does not accept 0 here.
        /// </summary>
        private const int SERVICE_ID = 31522;
        private static readonly string CHANNEL_ID = "location_notification";
        private IBinder binder;

        private BackgroundLocationViewModel ViewModel { get; set; }

        /// <summary>
        /// A new binder wrapping this service is created on each bind.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            binder = new GeoLocatorServiceBinder(this);
            return binder;
        }

        private Boolean CreateNotificationChannel()
        {
            // Notification channels exist only from Android O, so older versions return false and
            // the builder is made without a channel id.
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                return false;
            }

            var name = Resources.GetString(2131558400);
            var description = "Background location updates";
            var channel = new NotificationChannel(CHANNEL_ID, name, NotificationImportance.Default)
            {
                Description = description
            };
            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.CreateNotificationChannel(channel);

            return true;
        }



        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            var builder = CreateNotificationChannel() ? new NotificationCompat.Builder(this, CHANNEL_ID) : new NotificationCompat.Builder(this);
            var resultIntent = new Intent(this, typeof(MainActivity));
            var resultPendingIntent = PendingIntent.GetActivity(this, 0, resultIntent, 0);

            using (var notification = builder.SetContentIntent(resultPendingIntent)
                                             .SetAutoCancel(true)
                                             .SetSmallIcon(2131165345)
                                             .SetContentText(Resources.GetString(2131558527))
                                             .Build())
            {
                // From Android Q the foreground service type is passed along as well; earlier
                // versions use the two-argument call.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
                {
                    StartForeground(SERVICE_ID, notification, ForegroundServiceType);
                }
                else
                {
                    StartForeground(SERVICE_ID, notification);
                }
            }

            ViewModel = new BackgroundLocationViewModel();
            // Sticky asks the system to restart the service if it is killed.
            return StartCommandResult.Sticky;
        }

        public void StartLocationUpdates()
        {
            ViewModel.StartTrackingTripCommand.Execute(null);
        }

        public void StopLocationUpdates()
        {
            ViewModel.StopTrackingTripCommand.Execute(null);
        }
    }
}
