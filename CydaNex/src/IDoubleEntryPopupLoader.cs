/*
 * Contract for showing a popup bound to a CustomPopupEntryDouble.
 */
namespace CydaNex
{
    public interface IDoubleEntryPopupLoader
    {
        void ShowPopup(CustomPopupEntryDouble reference);
    }
}
