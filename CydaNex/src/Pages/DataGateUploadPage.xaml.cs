using CydaNex.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex.Pages
{
    /// <summary>
    /// The steps of a survey upload and their results.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DataGateUploadPage : ContentPage
    {
        readonly DataGateUploadViewModel viewModel;

        internal DataGateUploadPage(DataGateUploadViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = this.viewModel = viewModel;
        }

        /// <summary>
        /// No leaving while the upload runs.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return viewModel.IsBusy || base.OnBackButtonPressed();
        }

        void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }
    }
}
