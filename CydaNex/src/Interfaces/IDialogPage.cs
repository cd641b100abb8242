using System.Threading.Tasks;
using Xamarin.Forms;

namespace CydaNex.Interfaces
{
    /// <summary>
    /// A page shown as a dialog whose awaited result is set by SetDialogCompletion.
    /// </summary>
    internal interface IDialogPage<T>
    {
        /// <returns>A task which will complete when <see cref="SetDialogCompletion"/> is called.</returns>
        /// <param name="caller">The calling page.</param>
        /// <param name="useAnimation">True to animate (default).</param>
        Task<T> ShowDialog(Page caller, bool useAnimation = true);
        bool IsUsingDialog { get; }
        /// <summary>
        /// Completes the task returned by ShowDialog with this result.
        /// </summary>
        void SetDialogCompletion(T result);
    }
}
