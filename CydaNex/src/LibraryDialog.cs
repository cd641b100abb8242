using System;
using System.Threading.Tasks;
using CydaNex.Resources;
using Xamarin.Forms;

namespace CydaNex
{
    /// <summary>
    /// The app's dialogs: alerts through the page, the native loading popup through
    /// IIndicatorPopupLoader and the entry popup through CustomPopupEntry.
    /// </summary>
    public static class LibraryDialog
    {
        static CustomIndicator indicator;

        public static void InfoDialogShow(Page page, string title, string message)
        {
            Device.BeginInvokeOnMainThread(async () => await page.DisplayAlert(title, message, AppResources.OK));
        }

        public static Task<bool> InfoDialogShow(Page page, string title, string message, string acceptText, string cancelText)
        {
            return page.DisplayAlert(title, message, acceptText, cancelText);
        }

        public static Task InfoDialogShowAsync(Page page, string title, string message)
        {
            return page.DisplayAlert(title, message, AppResources.OK);
        }

        /// <summary>
        /// Runs onAccept or onOther after the user's choice.
        /// </summary>
        public static async void ActionDialogShow(Page page, string title, string message, string acceptText, string otherText, Action onAccept, Action onOther)
        {
            if (await page.DisplayAlert(title, message, acceptText, otherText))
            {
                onAccept?.Invoke();
            }
            else
            {
                onOther?.Invoke();
            }
        }

        public static void LoadingDialogShow(string title, string message)
        {
            indicator = new CustomIndicator { Title = title, Text = message };
            DependencyService.Get<IIndicatorPopupLoader>().ShowPopup(indicator);
        }

        public static void LoadingDialogSetText(string text)
        {
            DependencyService.Get<IIndicatorPopupLoader>().SetText(text);
        }

        public static void DismissLoadingDialog()
        {
            DependencyService.Get<IIndicatorPopupLoader>().DismissPopup(indicator);
        }

        /// <summary>
        /// Shows the loading popup, with a Cancel button that closes it and runs onCancel when
        /// cancelText is given.
        /// </summary>
        public static Task LoadingShowAsync(string title, string message, string cancelText, Action onCancel)
        {
            indicator = new CustomIndicator { Title = title, Text = message, CancelText = cancelText, OnCancel = onCancel };
            return Device.InvokeOnMainThreadAsync(() => DependencyService.Get<IIndicatorPopupLoader>().ShowPopup(indicator));
        }

        public static Task LoadingDismissAsync()
        {
            return Device.InvokeOnMainThreadAsync(DismissLoadingDialog);
        }

        /// <summary>
        /// Asks for one value; onOk gets the text when OK is pressed.
        /// </summary>
        public static void ShowEntryDialog(string title, string value, Action<string> onOk, bool isNumeric, bool isUrl)
        {
            var popup = new CustomPopupEntry(title, value) { IsNumeric = isNumeric, IsUrl = isUrl };
            popup.PopupClosed += (sender, args) =>
            {
                if (args.Button == AppResources.OK)
                {
                    onOk(args.Text);
                }
            };
            popup.Show();
        }
    }
}
