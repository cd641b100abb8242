using CydaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CydaNex.Views
{
    /// <summary>
    /// The selected measurements as a DataGate survey: its name and notes, then Upload.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyPage : ContentPage
    {
        internal SurveyPage(SurveyViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
        }

        void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }
    }
}
