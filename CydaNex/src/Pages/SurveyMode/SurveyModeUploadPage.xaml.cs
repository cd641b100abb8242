using System;
using System.Collections.Generic;
using CydaNex.Models;
using CydaNex.ViewModels.SurveyMode;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex.Pages.SurveyMode
{
    /// <summary>
    /// Uploads the stored surveys one at a time, each under a name the user can change.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyModeUploadPage : ContentPage
    {
        readonly SurveyModeUploadViewModel viewModel;
        bool isPopulated;

        public SurveyModeUploadPage(List<SurveyMeasurementsList> surveys, bool doPopToRoot)
        {
            InitializeComponent();
            BindingContext = viewModel = new SurveyModeUploadViewModel(surveys, doPopToRoot);
        }

        /// <summary>
        /// The list is filled once: the page appears again when a login page on top of it closes
        /// during an upload.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            if (!isPopulated)
            {
                isPopulated = true;
                await viewModel.PopulateList();
            }
        }

        /// <summary>
        /// No leaving while an upload runs.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return !viewModel.IsExitButtonEnabled || base.OnBackButtonPressed();
        }

        void OnNameChanged(object sender, TextChangedEventArgs e)
        {
            viewModel.SurveyNameCommand.Execute(e.NewTextValue);
        }

        void OnUploadClicked(object sender, EventArgs e)
        {
            viewModel.UploadCommand.Execute(null);
        }

        void OnExitClicked(object sender, EventArgs e)
        {
            viewModel.ExitCommand.Execute(null);
        }

        void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            MeasurementsList.SelectedItem = null;
        }
    }
}
