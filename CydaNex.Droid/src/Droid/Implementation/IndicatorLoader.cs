/*
 * Shows a progress dialog with a spinner and a message on the current activity. The dialog and its
 * TextView are kept in fields, so DismissPopup and SetText act on the most recently shown dialog;
 * calling ShowPopup again replaces those references.
 */
using Android.App;
using Android.Widget;
using CydaNex;
using Xamarin.Forms;
using Android.Views;
using Plugin.CurrentActivity;
using Android.Graphics;
using Xamarin.Essentials;

namespace CydaNex.Droid.Implementation
{
    class IndicatorLoader : IIndicatorPopupLoader
    {
        AlertDialog dialog;
        TextView textView;
        public void ShowPopup(CustomIndicator popup)
        {
            Activity activity = CrossCurrentActivity.Current.Activity;
            AlertDialog.Builder alert = new AlertDialog.Builder(activity);

            LinearLayout layout = new LinearLayout(activity);
            layout.Orientation = Orientation.Horizontal;
            // Padding is in pixels, so its visual size depends on screen density.
            layout.SetPadding(30, 30, 30, 30);

            Android.Widget.ProgressBar bar = new Android.Widget.ProgressBar(activity);
            textView = new TextView(activity)
            {
                Text = popup.Text,
                Gravity = GravityFlags.CenterVertical,
            };
            textView.SetPadding(30, 10, 30, 10);

            layout.AddView(bar);
            layout.AddView(textView);

            alert.SetView(layout);
            alert.SetTitle(popup.Title);
            // Back and taps outside do not close the dialog; it stays until DismissPopup is called
            // or its Cancel button, when it has one, is pressed.
            alert.SetCancelable(false);
            if (popup.CancelText != null)
            {
                // The Cancel button is added only when CancelText is set; OnCancel may be null,
                // and the dialog still closes when the button is pressed.
                alert.SetNegativeButton(popup.CancelText, (sender, args) => popup.OnCancel?.Invoke());
            }
            dialog = alert.Show();
        }

        public void DismissPopup(CustomIndicator popup)
        {
            // Does nothing when no dialog has been shown or it is already closed.
            if (dialog is not null && dialog.IsShowing)
            {
                dialog.Dismiss();
            }
        }

        public void SetText(string text)
        {
            // Text changes made while no dialog is showing are dropped, not kept for the next one.
            if (dialog is not null && dialog.IsShowing)
            { 
                textView.Text = text;
            }
        }
    }
}
