// Stand-in for Android's dialogs (Android.App.Dialog, AlertDialog and its Builder). There is no
// screen: every shown dialog is kept in Dialog.Showing, where the phone stand-in reads its title,
// message, views and buttons and answers it with Click.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;

namespace Android.App
{
    public class Dialog : Java.Lang.Object
    {
        static readonly List<Dialog> showing = new List<Dialog>();

        public Dialog(Context context)
        {
            Context = context;
        }

        /// <summary>
        /// The dialogs on screen, oldest first (the last one is on top). A snapshot, safe to read
        /// from any thread.
        /// </summary>
        public static IReadOnlyList<Dialog> Showing
        {
            get
            {
                lock (showing)
                {
                    return showing.ToArray();
                }
            }
        }

        /// <summary>
        /// Raised after a dialog is shown or dismissed; the sender is that dialog.
        /// </summary>
        public static event EventHandler ShowingChanged;

        public Context Context { get; }

        public string Title { get; set; }

        /// <summary>
        /// False when the back key and taps outside must not close the dialog.
        /// </summary>
        public bool Cancelable { get; set; } = true;

        public bool IsShowing
        {
            get
            {
                lock (showing)
                {
                    return showing.Contains(this);
                }
            }
        }

        public void Show()
        {
            lock (showing)
            {
                if (showing.Contains(this))
                {
                    return;
                }
                showing.Add(this);
            }
            ShowingChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dismiss()
        {
            lock (showing)
            {
                if (!showing.Remove(this))
                {
                    return;
                }
            }
            ShowingChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The back key: closes the dialog only when it is cancelable. Returns whether it closed.
        /// </summary>
        public bool Back()
        {
            if (!Cancelable)
            {
                return false;
            }
            Dismiss();
            return true;
        }
    }

    public class AlertDialog : Dialog
    {
        readonly Dictionary<DialogButtonType, (string Text, EventHandler<DialogClickEventArgs> Handler)> buttons = new Dictionary<DialogButtonType, (string, EventHandler<DialogClickEventArgs>)>();

        AlertDialog(Context context) : base(context)
        {
        }

        public string Message { get; private set; }

        /// <summary>
        /// The custom content view given to SetView, or null.
        /// </summary>
        public View View { get; private set; }

        /// <summary>
        /// The content view and every view inside it, depth first, e.g. to find an EditText.
        /// </summary>
        public IReadOnlyList<View> Views => View == null ? Array.Empty<View>() : View.SelfAndDescendants().ToArray();

        /// <summary>
        /// The buttons that were set, with their labels.
        /// </summary>
        public IReadOnlyDictionary<DialogButtonType, string> Buttons => buttons.ToDictionary(b => b.Key, b => b.Value.Text);

        /// <summary>
        /// Presses a button: runs the listener the code set (on the calling thread, so call it on
        /// the main thread), then dismisses the dialog, as Android does for AlertDialog buttons.
        /// Returns false when the dialog is not showing or has no such button.
        /// </summary>
        public bool Click(DialogButtonType which)
        {
            if (!IsShowing || !buttons.TryGetValue(which, out var button))
            {
                return false;
            }
            button.Handler?.Invoke(this, new DialogClickEventArgs((int)which));
            Dismiss();
            return true;
        }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog dialog;

            public Builder(Context context)
            {
                dialog = new AlertDialog(context);
            }

            public Builder SetTitle(string title)
            {
                dialog.Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                dialog.Message = message;
                return this;
            }

            public Builder SetView(View view)
            {
                dialog.View = view;
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                dialog.Cancelable = cancelable;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.buttons[DialogButtonType.Positive] = (text, handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.buttons[DialogButtonType.Negative] = (text, handler);
                return this;
            }

            public AlertDialog Create()
            {
                return dialog;
            }

            public AlertDialog Show()
            {
                dialog.Show();
                return dialog;
            }
        }
    }
}

namespace Android.Content
{
    public enum DialogButtonType
    {
        Positive = -1,
        Negative = -2,
        Neutral = -3
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }
}
