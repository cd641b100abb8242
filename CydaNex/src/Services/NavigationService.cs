using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CydaNex.Services
{
    /// <summary>
    /// Navigation on the app's one navigation stack, App.GeneralNavigation.
    /// </summary>
    internal class NavigationService : INavigationService
    {
        public Page CurrentPage => App.GeneralNavigation.CurrentPage;

        public Task NavigateTo(Page page)
        {
            return App.GeneralNavigation.PushAsync(page);
        }

        public Task NavigateBack()
        {
            return App.GeneralNavigation.PopAsync();
        }

        /// <summary>
        /// Pops pages until one of type TPage is on top; returns false, and pops nothing, when no
        /// such page is on the stack.
        /// </summary>
        public async Task<bool> NavigateBackTo<TPage>() where TPage : Page
        {
            if (!App.GeneralNavigation.Navigation.NavigationStack.OfType<TPage>().Any())
            {
                return false;
            }
            while (!(App.GeneralNavigation.CurrentPage is TPage))
            {
                await App.GeneralNavigation.PopAsync();
            }
            return true;
        }
    }
}
