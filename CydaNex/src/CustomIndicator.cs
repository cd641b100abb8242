namespace CydaNex
{
    /// <summary>
    /// Holds the title and text of a native loading popup; the platform IIndicatorPopupLoader
    /// shows it.
    /// </summary>
    public class CustomIndicator
    {
        public string Title { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// The text of the popup's Cancel button; no button when null.
        /// </summary>
        public string CancelText { get; set; }

        public System.Action OnCancel { get; set; }
    }
}
