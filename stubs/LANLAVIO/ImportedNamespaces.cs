// Stand-ins for namespaces of the maker's libraries that the app only imports, with no member used:
// LANLAVIO.MobileDialog (Email.cs, DeviceListViewModel.cs), MobileDialogs (MeasurementsViewModel.cs)
// and TIO (PelsaDex.cs). A `using` of a namespace that does not exist does not compile, so each
// gets one empty marker type.
namespace LANLAVIO.MobileDialog
{
    /// <summary>Marker: the app imports this namespace but calls nothing in it.</summary>
    public static class MobileDialogNamespace
    {
    }
}

namespace MobileDialogs
{
    /// <summary>Marker: the app imports this namespace but calls nothing in it.</summary>
    public static class MobileDialogsNamespace
    {
    }
}

namespace TIO
{
    /// <summary>Marker: PelsaDex.cs imports this namespace but calls nothing in it.</summary>
    public static class TioNamespace
    {
    }
}
