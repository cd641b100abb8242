using Plugin.Geolocator.Abstractions;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace CydaNex.ViewModels.SurveyMode
{
	public class BackgroundLocationViewModel
	{
		ICommand _startTrackingTripCommand;
		ICommand _stopTrackingTripCommand;

		/// <summary>
		/// Always the shared plugin instance, so listening state is global, not per view-model.
		/// </summary>
		static IGeolocator Geolocator { get => Plugin.Geolocator.CrossGeolocator.Current; }
		public ICommand StartTrackingTripCommand => _startTrackingTripCommand ?? (_startTrackingTripCommand = new Command(async () => await ExecuteStartTrackingTripCommandAsync()));
		public ICommand StopTrackingTripCommand => _stopTrackingTripCommand ?? (_stopTrackingTripCommand = new Command(async () => await ExecuteStopTrackingTripCommandAsync()));

		private void Geolocator_PositionChanged(object sender, PositionEventArgs args)
		{
			// Only the position is recorded; the address part is always empty here.
			SurveyModeHelper.Location = (args.Position, String.Empty);
		}

		async Task ExecuteStartTrackingTripCommandAsync()
		{
			if (await TellPluginToStartListening())
			{
				// Subscribe only when listening actually started, so a failed start adds no
				// handler; a restart without a stop keeps a single one.
				Geolocator.PositionChanged -= Geolocator_PositionChanged;
				Geolocator.PositionChanged += Geolocator_PositionChanged;
			}
		}

		async Task ExecuteStopTrackingTripCommandAsync()
		{
			if (await TellPluginToStopListening())
			{
				// Only unsubscribes if the plugin reports the stop succeeded; otherwise the
				// handler stays attached.
				Geolocator.PositionChanged -= Geolocator_PositionChanged;
			}
		}

		public static async Task<bool> TellPluginToStartListening()
		{
			try
			{
				/*
					 * Restart listening if already is listening:
					 *
					 * If the app is restared and there's no way for us to know
					 * that the location plugin is already listening, there might
					 * be some location updates being lost.
					 *
					 * So, restart is safer.
					 */
				if (Geolocator.IsListening)
					await Geolocator.StopListeningAsync();

				if (Geolocator.IsGeolocationAvailable && Geolocator.IsGeolocationEnabled)
				{
					Geolocator.DesiredAccuracy = 5; // 5 meters of accuracy...

					/*
						 * Invoke StartListening to generate location updates.
						 */
					return await Geolocator.StartListeningAsync(TimeSpan.FromSeconds(5), 5, false, new ListenerSettings
					{
						AllowBackgroundUpdates = true,
						PauseLocationUpdatesAutomatically = false
					});
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
			}

			// Returned when geolocation is unavailable or disabled, or when starting threw.
			return false;
		}

		public static async Task<bool> TellPluginToStopListening()
		{
			try
			{
				return await Geolocator.StopListeningAsync();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
			}
			return false;
		}
	}
}
