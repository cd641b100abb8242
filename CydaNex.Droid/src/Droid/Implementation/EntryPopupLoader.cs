/*
 * Shows a native text-entry dialog on MainActivity.Instance, prefilled with the popup's text, and
 * reports the pressed button's label and the edited text back through popup.OnPopupClosed.
 */
using Android.App;
using Android.Widget;
using CydaNex;
using Android.Content;
using CydaNex.Droid.Implementation;
using Android.Text;
using Xamarin.Forms;

[assembly: Dependency(typeof(EntryPopupLoader))]
namespace CydaNex.Droid.Implementation
{
    public class EntryPopupLoader : IEntryPopupLoader
    {
        public void ShowPopup(CustomPopupEntry popup)
        {
            AlertDialog.Builder alert = new AlertDialog.Builder(MainActivity.Instance);
            var input = new EditText(MainActivity.Instance);
            
            input.Text = popup.Text;

            // IsNumeric wins when both flags are set; when neither is set, the EditText keeps its
            // default input type.
            if (popup.IsNumeric)
            {
                input.InputType = Android.Text.InputTypes.ClassNumber;
            }
            else if(popup.IsUrl)
            {
                input.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationUri;
            }

            alert.SetView(input);

            var buttons = popup.Buttons;
            alert.SetTitle(popup.Title);

            // Buttons must hold at least two labels: index 0 becomes the positive button and index
            // 1 the negative one. Both callbacks read input.Text at press time, so they report the
            // edited text.
            alert.SetPositiveButton(buttons[0], (senderAlert, args) => 
            {
                popup.OnPopupClosed(new CustomPopupEntryClosedArgs()
                {
                    Button = buttons[0],
                    Text = input.Text,
                });
            });

            alert.SetNegativeButton(buttons[1], (senderAlert, args) =>
            {
                popup.OnPopupClosed(new CustomPopupEntryClosedArgs()
                {
                    Button = buttons[1],
                    Text = input.Text,
                });
            });

            alert.Show();
        }
    }
}
