using System;
using CydaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex.Pages
{
    /// <summary>
    /// DataGate login, shown as a dialog by LoginPageViewModel.ShowDialog, which also closes it.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        readonly LoginPageViewModel viewModel;

        internal LoginPage(LoginPageViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = this.viewModel = viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel.OnAppearing();
        }

        /// <summary>
        /// Back is Cancel, so the waiting caller gets its answer and the view model closes the page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (viewModel.CancelCommand.CanExecute(null))
            {
                viewModel.CancelCommand.Execute(null);
            }
            return true;
        }

        async void OnBiometricClicked(object sender, EventArgs e)
        {
            await viewModel.AttemptBiometricLogin();
        }
    }
}
