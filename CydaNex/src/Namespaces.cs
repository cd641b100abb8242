// Namespaces that files import but take nothing from; one declaration each keeps the imports valid.
namespace CydaNex.Dialogs
{
    internal static class NamespaceMarker { }
}

namespace CydaNex.Extensions
{
    internal static class NamespaceMarker { }
}

namespace CydaNex.Communications
{
    internal static class NamespaceMarker { }
}
