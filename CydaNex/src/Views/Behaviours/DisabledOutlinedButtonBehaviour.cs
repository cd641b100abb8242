/*
 * Switches a button's border colour to DisabledBorderColor while IsEnabled is false and restores
 * the last border colour set otherwise. The starting colour is captured on attach, and
 * PropertyChanged keeps it current. Only IsEnabled changes trigger the switch, so a button
 * attached while disabled keeps its border until the first toggle.
 */
using System.ComponentModel;
using Xamarin.Forms;

namespace CydaNex.Views.Behaviours
{
    public class DisabledOutlinedButtonBehaviour : Behavior<Button>
    {
        /// <summary>
        /// The default comes from the app's DisabledItem resource, read once when the type
        /// initialises.
        /// </summary>
        public static readonly BindableProperty DisabledBorderColorProperty =
            BindableProperty.Create(
                propertyName: "DisabledBorderColor",
                returnType: typeof(Color),
                declaringType: typeof(DisabledOutlinedButtonBehaviour),
                defaultValue: (Color)App.Instance.Resources["DisabledItem"]);

        public Color DisabledBorderColor
        {
            get { return (Color)GetValue(DisabledBorderColorProperty); }
            set { SetValue(DisabledBorderColorProperty, value); }
        }

        private Button instance;
        private Color originalBorderColor;

        protected override void OnAttachedTo(Button button)
        {
            instance = button;
            originalBorderColor = button.BorderColor;
            instance.PropertyChanged += Instance_PropertyChanged;
        }

        protected override void OnDetachingFrom(Button bindable)
        {
            // Clearing instance makes the handler ignore events that arrive after detaching.
            instance.PropertyChanged -= Instance_PropertyChanged;
            instance = null;
        }

        private void Instance_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (instance == null)
            {
                return;
            }

            if (args.PropertyName == Button.BorderColorProperty.PropertyName)
            {
                // A border change made while disabled also becomes the colour restored later.
                originalBorderColor = instance.BorderColor;
            }
            if (args.PropertyName == VisualElement.IsEnabledProperty.PropertyName)
            {
                // The handler is removed during its own write so the disabled colour is not stored
                // as originalBorderColor.
                instance.PropertyChanged -= Instance_PropertyChanged;
                instance.BorderColor = instance.IsEnabled ? originalBorderColor : DisabledBorderColor;
                instance.PropertyChanged += Instance_PropertyChanged;
            }
        }
    }
}
