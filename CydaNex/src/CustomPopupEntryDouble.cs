/*
 * Same shape as CustomPopupEntry, but with two labelled text fields and no numeric or URL flags.
 * Show hands the object to the platform IDoubleEntryPopupLoader. Whoever calls OnPopupClosed
 * reports both entered texts and the chosen button through PopupClosed. The default button labels
 * are fixed English strings rather than AppResources lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace CydaNex
{
    // Based on CustomPopupEntry but with two labels and entries.
    public class CustomPopupEntryDouble
    {
        public string Label1
        {
            get;
            set;
        }

        public string Text1 { get; set; }

        public string Label2
        {
            get;
            set;
        }

        public string Text2 { get; set; }

        public string Title
        {
            get;
            set;
        }

        public List<string> Buttons
        {
            get;
            set;
        }

        /// <summary>
        /// Constructor to create a native Popup
        /// </summary>
        /// <param name="title"></param>
        /// <param name="label1"></param>
        /// <param name="text1"></param>
        /// <param name="label2"></param>
        /// <param name="text2"></param>
        /// <param name="buttons"></param>
        public CustomPopupEntryDouble(string title, string label1, string text1, string label2, string text2, params string[] buttons)
        {
			Title = title;
			Label1 = label1;
            Text1 = text1;
            Label2 = label2;
            Text2 = text2;
            // Buttons keeps the order given, so the first label passed is the first button.
            Buttons = buttons.ToList();
        }

        /// <summary>
        /// Unlike CustomPopupEntry, the defaults here are the literal strings "OK" and "Cancel", so
        /// they are not localised.
        /// </summary>
        public CustomPopupEntryDouble(string title, string label1, string text1, string label2, string text2) : this(title, label1, text1, label2, text2, new string[] {"OK","Cancel"})
        {

        }
            
        public event EventHandler<CustomPopupEntryDoubleClosedArgs> PopupClosed;

        public void OnPopupClosed(CustomPopupEntryDoubleClosedArgs args)
        {
			// With no subscribers the null-conditional call does nothing.
			PopupClosed?.Invoke(this, args);
        }

        public void Show()
        {
            DependencyService.Get<IDoubleEntryPopupLoader>().ShowPopup(this);
        }
		
    }

    /// <summary>
    /// Text1 and Text2 correspond to the first and second entry fields in the popup.
    /// </summary>
    public class CustomPopupEntryDoubleClosedArgs : EventArgs
    {
        public string Text1 { get; set; }

        public string Text2 { get; set; }

        public string Button { get; set; }
    }
}
