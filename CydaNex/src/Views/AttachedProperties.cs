using Xamarin.Forms;

namespace CydaNex.Views
{
    public static class AttachedProperties
    {
        public static BindableProperty AnimatedProgressProperty =
    BindableProperty.CreateAttached("AnimatedProgress",
    typeof(double),
    typeof(ProgressBar),
    defaultValue: DEFAULT_ANIMATED_PROGRESS,
    BindingMode.OneWay,
    propertyChanged: AnimatedProgressChanged);

        /// <summary>
        /// The property above reads this const during static initialisation. A const is compiled
        /// in, so the value is already there.
        /// </summary>
        private const double DEFAULT_ANIMATED_PROGRESS = 0.0;
        private const uint PROGRESS_ANIMATION_DEFAULT_MS = 800;

        // Called when the attached property "AnimatedProgress" is get
        public static double GetAnimatedProgress(BindableObject view)
            => (double)view.GetValue(AnimatedProgressProperty);

        // Called when the attached property "AnimatedProgress" is set
        public static void SetAnimatedProgress(BindableObject view, double value)
            => view.SetValue(AnimatedProgressProperty, value);

        // Called when the "AnimatedProgress" value is changed and the BindableObject is a ProgressBar
        private static void AnimatedProgressChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Other element types keep the value without animating.
            if (bindable is ProgressBar progressBar)
            {
                double value = (double)newValue;

                // This attached property overrides the binding in ProgressBar,
                // so it is possible to use data binding the way you originally intended
                progressBar.CancelAnimations();
                // Fire-and-forget, so the bar reaches the value 800 ms later while the property is
                // already set.
                progressBar.ProgressTo(value, PROGRESS_ANIMATION_DEFAULT_MS, Easing.Linear);
            }
        }
    }
}
