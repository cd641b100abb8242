/*
 * Page view model that exposes its navigation service and a way to navigate to its own page.
 */
using CydaNex.Services;
using System.Threading.Tasks;

namespace CydaNex.Interfaces
{
    internal interface IPageViewModel
    {
        INavigationService Navigation { get; }
        Task NavigateToPage();
    }
}
