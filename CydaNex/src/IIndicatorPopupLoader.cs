/*
 * Contract to show or dismiss a CustomIndicator popup and set its text.
 */
namespace CydaNex
{
    public interface IIndicatorPopupLoader
    {
        void ShowPopup(CustomIndicator reference);

        void DismissPopup(CustomIndicator reference);

        void SetText(string text);
    }
}
