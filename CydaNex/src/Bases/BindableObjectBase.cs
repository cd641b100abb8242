using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace CydaNex.Bases
{
    /// <summary>
    /// Base of the view models: a property set through SetProperty raises PropertyChanged when
    /// its value changes.
    /// </summary>
    public class BindableObjectBase : BindableObject
    {
        /// <summary>
        /// Stores the value and raises PropertyChanged; returns false, and raises nothing, when the
        /// value is unchanged.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
            {
                return false;
            }
            backingStore = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
