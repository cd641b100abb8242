/*
 * Callbacks for when the screen moves to the foreground or the background.
 */
namespace CydaNex
{
    public interface IScreenStateListener
    {
        void OnEnterForeground();

        void OnEnterBackground();
    }
}
