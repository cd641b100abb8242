/*
 * Describes a text-entry popup: title, prefilled text, button labels, and flags for numeric or URL
 * input. Show passes the object itself to the platform IEntryPopupLoader. OnPopupClosed is public,
 * so outside code such as that loader can raise PopupClosed with a CustomPopupEntryClosedArgs
 * carrying the entered text and the chosen button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CydaNex.Resources;
using Xamarin.Forms;

namespace CydaNex
{
    public class CustomPopupEntry
    {

        public string Text { get; set; }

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

        public bool IsNumeric
        {
            get;
            set;
        } = false;

        public bool IsUrl
        {
            get;
            set;
        } = false;

        /// <summary>
        /// Constructor to create a native Popup
        /// </summary>
        /// <param name="title"></param>
        /// <param name="text"></param>
        /// <param name="buttons"></param>
        public CustomPopupEntry(string title, string text, params string[] buttons)
        {
			Title = title;
			Text = text;
            // The params array is copied into a list; passing an explicit null array makes ToList
            // throw.
            Buttons = buttons.ToList();
        }

        /// <summary>
        /// Supplies two buttons, the localised AppResources.OK followed by AppResources.Cancel.
        /// </summary>
        public CustomPopupEntry(string title, string text) : this(title, text, AppResources.OK, AppResources.Cancel)
        {

        }
            
        public event EventHandler<CustomPopupEntryClosedArgs> PopupClosed;

        public void OnPopupClosed(CustomPopupEntryClosedArgs args)
        {
            // With no subscribers the null-conditional call does nothing.
            PopupClosed?.Invoke(this, args);
        }

        public void Show()
        {
            DependencyService.Get<IEntryPopupLoader>().ShowPopup(this);
        }
		
    }

    public class CustomPopupEntryClosedArgs : EventArgs
    {

        public string Text { get; set; }

        public string Button { get; set; }

    }
}
