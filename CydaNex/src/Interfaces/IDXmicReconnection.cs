/*
 * Callback that receives whether the PelsaDex link reconnected.
 */
namespace CydaNex.Interfaces
{
    interface IDXmicReconnection
    {
        void OnPelsaDexReconnected(bool connected);
    }
}
