/*
 * Navigation contract that exposes the current page and can push a page, go back, or go back to a
 * page of a given type.
 */
using Xamarin.Forms;
using System.Threading.Tasks;

namespace CydaNex.Services
{
    internal interface INavigationService
    {
        Page CurrentPage { get; }
        Task NavigateTo(Page page);
        Task NavigateBack();
        Task<bool> NavigateBackTo<TPage>()
            where TPage : Page;
    }
}
