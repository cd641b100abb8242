using System;

namespace CydaNex.ViewModels
{
    /// <summary>
    /// One entry of the home page menu: its text, what a tap does, and whether a tap is taken.
    /// </summary>
    public class HomePageFunctions
    {
        public string FunctionHeader { get; }

        public Action FunctionAction { get; }

        public bool IsEnabled { get; set; }

        public HomePageFunctions(string functionHeader, Action functionAction, bool isEnabled)
        {
            FunctionHeader = functionHeader;
            FunctionAction = functionAction;
            IsEnabled = isEnabled;
        }
    }
}
