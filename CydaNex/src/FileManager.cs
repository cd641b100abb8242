/*
 * Lists the files in the app's recording directory as a page, plays a tapped recording and deletes
 * one recording or all of them. RefreshList rebuilds the list from disk each time the page appears
 * and after every delete, so the list always matches the folder. Playback goes through the static
 * AudioPlayer, which is given the progress bar, time labels and button in the constructor. A tap
 * stores the recording in selected, which the play button later reads. Each path that stops
 * playback also resets the player controls, and a delete hides them until the next tap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CydaNex.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FileManager : ContentPage
	{
		RecordingFile [] recordingList;
		RecordingFile selected;
		/// <summary>
		/// Built from OnDisconnect in the constructor and registered with ExternalDevice on each
		/// OnAppearing.
		/// </summary>
		readonly EventHandler DisconnectHandler;
		public FileManager ()
		{
			InitializeComponent ();

			Title = AppResources.StoredRecordingsTitle;

			// Hands the progress controls to AudioPlayer so it can update them during playback.
			AudioPlayer.ProgressBarSetup (PlaybackProg, elapsedLabel, remainingLabel, PlayPause);

			ToolbarItem toolbarDeleteAll = new ToolbarItem
			{
				Text = AppResources.DeleteAllMenu,
				Command = new Command (ToolbarDeleteAll_Clicked),
				Order = ToolbarItemOrder.Secondary
			};
			var toolbarManager = new Services.ToolbarManager (this);
			toolbarManager.Add (toolbarDeleteAll);

			FileList.ItemTapped += OnItemTapped;
			PlayPause.Clicked += OnPlayPause;
			DisconnectHandler+= OnDisconnect;

			if(App.Instance.IsOnAndroid)
			{
				remainingLabel.FontSize = Device.GetNamedSize( NamedSize.Small, remainingLabel );
				elapsedLabel.FontSize = Device.GetNamedSize( NamedSize.Small, elapsedLabel );
            } else
			{
				remainingLabel.FontSize = Device.GetNamedSize( NamedSize.Micro, remainingLabel );
				elapsedLabel.FontSize = Device.GetNamedSize( NamedSize.Micro, elapsedLabel );
			}
			
			if( App.Instance.IPhoneX ) {
				PageStack.Margin = new Thickness (0, 0, 0, 20);
			}
		}

		void RefreshList()
		{
			FileInfo fileInfo;
			string recDir = App.RecDir;
			var recordings = Directory.GetFiles (recDir);
			if (recordings.Length > 0)
			{
				recordingList = new RecordingFile [recordings.Length];
				for (int i = 0; i < recordings.Length; i++)
				{
					fileInfo = new FileInfo (recordings [i]);
					// Strips the directory plus one separator character, so "/rec/a.wav" with
					// RecDir "/rec" becomes "a.wav".
					recordingList [i] = new RecordingFile (recordings [i].Remove(0, recDir.Length+1), fileInfo.Length);
				}
			} else
			{
				// An empty folder gives a null source, so the list shows no rows.
				recordingList = null;
			}
			FileList.ItemsSource = recordingList;
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();
			RefreshList ();
			ResetPlayer ();
			ExternalDevice.SetDisconnectionHandlers (DisconnectHandler, null);
		}

		protected override void OnDisappearing ()
		{
			base.OnDisappearing ();
			if(AudioPlayer.CurrentPlaybackStatus())
				AudioPlayer.StopAudio ();
		}

		void OnItemTapped(object obj, ItemTappedEventArgs args)
		{
			selected = (RecordingFile) args.Item;

			// Stops any recording already playing before the new selection takes over the shared
			// controls.
			if (AudioPlayer.CurrentPlaybackStatus())
			{
				AudioPlayer.StopAudio ();
				ResetPlayer ();
			}

			// The player stays hidden until a row is tapped, so selected is set before the play
			// button can be pressed.
			PlaybackProgressGrid.IsEnabled = true;
			PlaybackProgressGrid.IsVisible = true;
			PlayPause.IsEnabled = true;
			PlayPause.IsVisible = true;
		}

		async void OnPlayPause(object obj, EventArgs args)
		{
			// The same button toggles: it stops when audio is playing and starts otherwise.
			if (AudioPlayer.CurrentPlaybackStatus() == true)
			{
				AudioPlayer.StopAudio ();
				Device.BeginInvokeOnMainThread (() => {
					ResetPlayer ();
				});
			}
			else
			{
				string fileToPlay = Path.Combine (App.RecDir, selected.FileName);
				// A file removed since the last refresh is skipped silently.
				if (File.Exists (fileToPlay)) {
					await AudioPlayer.PlayAudioFile (fileToPlay);
					Device.BeginInvokeOnMainThread (() => {
						PlayPause.Text = "\uF185";
					});
				}
			}
		}

		void OnDisconnect(object obj, EventArgs args)
		{
			App.OnDeviceDisconnected();
		}

		public async void OnDeleteAsync(object sender, EventArgs args)
		{
			MenuItem mi = (MenuItem)sender;
			RecordingFile rec = (RecordingFile)mi.CommandParameter;

			if (AudioPlayer.CurrentPlaybackStatus())
			{
				AudioPlayer.StopAudio ();
				ResetPlayer ();
			}

			string explain = AppResources.DeleteRecordingString;
			// The resource text carries a "<x>" placeholder that receives the file name.
			explain = explain.Replace ("<x>", rec.FileName);
			if (await DisplayAlert (AppResources.DeleteRecording, explain, 
				AppResources.Yes, 
				AppResources.No) == true)
			{
				File.Delete (Path.Combine(App.RecDir, rec.FileName));
				RefreshList ();
				HidePlayer ();
			}
		}

		async void DeleteAll()
		{
			if (await DisplayAlert (
				AppResources.DeleteAll, 
				AppResources.DeleteAllString,
				AppResources.Yes, 
				AppResources.No) == true)
			{
				// Deletes every file in RecDir, including any added since the list was last shown.
				string [] files = Directory.GetFiles (App.RecDir);
				foreach( var f in files)
				{
					File.Delete (f);
				}
				RefreshList ();
				HidePlayer ();
			}
		}

		void ToolbarDeleteAll_Clicked()
		{
			// Playback stops before the confirmation dialog, even if the user then cancels.
			if (AudioPlayer.CurrentPlaybackStatus())
			{
				AudioPlayer.StopAudio ();
				ResetPlayer ();
			}
			DeleteAll ();
		}

		void ResetPlayer()
		{
			// Runs on the main thread so it can be called after an await or from other threads.
			Device.BeginInvokeOnMainThread (() => {
				PlayPause.Text = "\uF184";
				PlaybackProg.Progress = 0.0;
				remainingLabel.Text = "";
				elapsedLabel.Text = "";
			});


		}

		void HidePlayer()
		{
			Device.BeginInvokeOnMainThread (() => {
				PlaybackProgressGrid.IsVisible = false;
				PlayPause.IsVisible = false;
			});
		}
	}
}
