/*
 * Builds the survey review screen from a set of audio measurements. Each selected measurement
 * becomes a MeasurementItemSummary, sorted by time. SurveyViewModel takes its title, time range
 * and default survey name from those items. Its upload command is blocked while busy or while the
 * name has an error. When run, it asks the user to confirm, puts the measurements into a Survey
 * and opens DataGateUploadViewModel. UploadInfo follows one upload action from in progress to a
 * success flag and result text.
 */
using CydaNex.Bases;
using CydaNex.Extensions;
using CydaNex.Helpers;
using CydaNex.Interfaces;
using CydaNex.Models;
using CydaNex.Resources;
using CydaNex.Services;
using Plugin.Geolocator.Abstractions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace CydaNex.ViewModels
{
	internal class MeasurementItemSummary
	{
		public MeasurementItemSummary(AudioMeasurement measurement)
		{
			this.Measurement = measurement;
			// TimeUTC is read as Unix seconds and converted to local time for display.
			this.Time = DateTimeOffset.FromUnixTimeSeconds((long)measurement.TimeUTC).LocalDateTime;
			// A recording counts as present only when its stored file has at least one byte.
			this.HasRecording = measurement.FileSize > 0;
			// The whole duration in seconds, so 1 min 5 s gives 65.
			this.RecordingSeconds = (UInt16)measurement.FileDuration.TotalSeconds;
			this.Level = measurement.Min_m;
		}
		internal AudioMeasurement Measurement { get; private set; }
		public DateTime Time { get; }
		public Boolean HasRecording { get; }
		public UInt16 RecordingSeconds { get; }
		public Byte Level { get; }
	}

	internal class SurveyViewModel : BindableObjectBase, IPageViewModel
	{
		/// <summary>
		/// Filled once in the constructor. It holds only selected measurements in ascending TimeUTC
		/// order and is never empty.
		/// </summary>
		private readonly MeasurementItemSummary[] _measurements;
		private String _notes;
		private Boolean _isBusy;

		public Boolean IsBusy
		{
			get => _isBusy;
			set => SetProperty(ref _isBusy, value);
		}
		public ValidatableText Name { get; }
		public String Notes
		{
			get => _notes;
			set => SetProperty(ref _notes, value);
		}
		public String Title { get; }
		public String MeasurementSummary { get; }
		public IEnumerable<MeasurementItemSummary> Measurements { get => _measurements; }
		public DateTime Start { get; }
		public DateTime End { get; }
		public ICommand UploadCommand { get; }

		public INavigationService Navigation { get; private set; }

		public SurveyViewModel(INavigationService navigationService, IEnumerable<AudioMeasurement> measurements, String sessionName = null)
		{
			this.Navigation = navigationService ?? throw new ArgumentNullException(nameof(navigationService));

			// Generate items.
			_measurements = measurements
				.Where(x => x.Selected == true)
				.OrderBy(x => x.TimeUTC)
				.Select(x => new MeasurementItemSummary(x))
				.ToArray();

			// Start, End and the default name all read the first item, so an empty selection is
			// rejected here.
			if (!_measurements.Any())
				throw new InvalidOperationException("No Measurements are selected");

			this.Title = AppResources.SurveyPageTitle + " - " + Settings.PelsaDexPrefix + PelsaDex.PelsaDexSerial;
			// Because the items are sorted by TimeUTC, First and Last give the earliest and latest
			// times.
			this.Start = _measurements.First().Time;
			this.End = _measurements.Last().Time;
			this.MeasurementSummary = $"{AppResources.GenericMeasurements} {this.Start} - {this.End} ({_measurements.Length})";
			// CanExecute is checked again only when UpdateCanExecute calls ChangeCanExecute. That
			// happens when the name's HasError changes and before and after an upload.
			this.UploadCommand = new Command(OnInvokeUpload, () => this.IsBusy == false && this.Name.HasError == false);

			// Find name.
			AudioMeasurement first = _measurements.First().Measurement;
			// A session name passed in wins. Otherwise the name is built from the first
			// measurement's time and Address.Thoroughfare.
			String surveyName = sessionName ?? Utility.GenerateDefaultSurveyName(first.TimeUTC, first.Address.Thoroughfare);

			// Create the validatable text and start updating.
			this.Name = new ValidatableText(OnValidateName);
			// The handler calls UpdateCanExecute, which casts UploadCommand. That command is
			// created above, so it exists before Text is first set here.
			Name.PropertyChanged += Name_PropertyChanged;
			Name.Text = surveyName;
		}

		public async Task NavigateToPage()
		{
			await this.Navigation.NavigateTo(new Views.SurveyPage(this));
		}

		private void Name_PropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			if (args.PropertyName == nameof(ValidatableText.HasError))
				UpdateCanExecute();
		}

		private void UpdateCanExecute()
		{
			((Command)this.UploadCommand).ChangeCanExecute();
		}

		private Boolean OnValidateName(String input, out String errorMessage)
		{
			if (String.IsNullOrWhiteSpace(input))
			{
				errorMessage = AppResources.SurveyPageNameRequired;
				return false;
			}

			errorMessage = null;
			return true;
		}

		private async void OnInvokeUpload()
		{
			// The name is validated again at upload time, so an invalid name stops here even if
			// CanExecute was not refreshed.
			Name.Validate();
			if (Name.HasError)
				return;

			Boolean answer = await this.Navigation.CurrentPage.DisplayAlert(AppResources.UpToDataGate, AppResources.SurveyPageUploadWarning, AppResources.OK, AppResources.Cancel);
			if (answer == false)
				return;

			// IsBusy blocks the command until NavigateToPage returns. It is then cleared and the
			// command is refreshed again.
			IsBusy = true;
			UpdateCanExecute();
			// The survey carries the selected measurements in time order, along with the entered
			// name and notes.
			Survey survey = new Survey(_measurements.Select(x => x.Measurement))
			{
				SurveyId = 0,
				Name = this.Name.Text,
				PelsaDexSerial = PelsaDex.PelsaDexSerial,
				Notes = this.Notes
			};
			DataGateUploadViewModel viewModel = new DataGateUploadViewModel(App.CreateDataGate(), this.Navigation, survey);
			await viewModel.NavigateToPage();
			IsBusy = false;
			UpdateCanExecute();
		}
	}

	internal class UploadInfo : BindableObjectBase
	{
		private Boolean _isSuccess;
		private String _result;
		private Boolean _isInProgress;

		public String Action { get; }
		public Boolean IsInProgress
		{
			get => _isInProgress;
			private set => SetProperty(ref _isInProgress, value);
		}
		public Boolean IsSuccess
		{
			get => _isSuccess;
			private set => SetProperty(ref _isSuccess, value);
		}
		public String Result
		{
			get => _result;
			private set => SetProperty(ref _result, value);
		}

		/// <summary>
		/// A new instance starts in progress with no result. Complete ends that state by recording
		/// whether it succeeded and the result text.
		/// </summary>
		public UploadInfo(String action)
		{
			this.Action = action;
			this.IsInProgress = true;
			this.IsSuccess = false;
			this.Result = null;
		}

		public void Complete(Boolean success, String result)
		{
			this.IsInProgress = false;
			this.IsSuccess = success;
			this.Result = result;
		}
	}
}
