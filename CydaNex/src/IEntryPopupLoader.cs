/*
 * Contract for showing a popup bound to a CustomPopupEntry.
 */
namespace CydaNex
{
    public interface IEntryPopupLoader
    {
        void ShowPopup(CustomPopupEntry reference);
    }
}
