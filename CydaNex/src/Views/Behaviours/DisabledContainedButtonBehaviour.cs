/*
 * Switches a button's background to DisabledBackgroundColor while IsEnabled is false and restores
 * the last colour set on it otherwise. OnAttachedTo records the starting colour and subscribes to
 * PropertyChanged. Later BackgroundColor changes update the remembered colour, and IsEnabled
 * changes apply the switch. The colour is switched only when IsEnabled changes, not at attach
 * time.
 */
using System.ComponentModel;
using Xamarin.Forms;

namespace CydaNex.Views.Behaviours
{
    public class DisabledContainedButtonBehaviour : Behavior<Button>
    {
        /// <summary>
        /// The default is read from the app's DisabledItem resource when the type initialises, so
        /// that resource must exist by then.
        /// </summary>
        public static readonly BindableProperty DisabledBackgroundColorProperty =
            BindableProperty.Create(
                propertyName: "DisabledBackgroundColor",
                returnType: typeof(Color),
                declaringType: typeof(DisabledContainedButtonBehaviour),
                defaultValue: (Color)App.Instance.Resources["DisabledItem"]);

        public Color DisabledBackgroundColor
        {
            get { return (Color)GetValue(DisabledBackgroundColorProperty); }
            set { SetValue(DisabledBackgroundColorProperty, value); }
        }

        private Button instance;
        private Color originalBackgroundColor;

        protected override void OnAttachedTo(Button button)
        {
            instance = button;
            originalBackgroundColor = button.BackgroundColor;
            instance.PropertyChanged += Instance_PropertyChanged;
        }

        protected override void OnDetachingFrom(Button bindable)
        {
            // Clearing instance makes the null check ignore any late event.
            instance.PropertyChanged -= Instance_PropertyChanged;
            instance = null;
        }

        private void Instance_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if(instance == null)
            {
                return;
            }

            if (args.PropertyName == VisualElement.BackgroundColorProperty.PropertyName)
            {
                // Any background change while attached, even while disabled, becomes the colour
                // restored on re-enable.
                originalBackgroundColor = instance.BackgroundColor;
            }
            if(args.PropertyName == VisualElement.IsEnabledProperty.PropertyName)
            {
                // Unsubscribing around the write keeps the disabled colour from being recorded as
                // the original.
                instance.PropertyChanged -= Instance_PropertyChanged;
                instance.BackgroundColor = instance.IsEnabled ? originalBackgroundColor : DisabledBackgroundColor;
                instance.PropertyChanged += Instance_PropertyChanged;
            }
        }
    }
}
