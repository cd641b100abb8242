using System.Threading.Tasks;
using Xamarin.Forms;

namespace CydaNex.Interfaces
{
    /// <summary>
    /// A page shown as a dialog whose awaited result is set by SetDialogCompletion.
    /// </summary>
    internal interface IDialogPage<T>
    {
        Task<T> ShowDialog(Page caller, bool useAnimation = true);
        bool IsUsingDialog { get; }
        void SetDialogCompletion(T result);
    }
}
