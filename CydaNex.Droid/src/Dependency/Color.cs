// The PDF code names iTextSharp's colour iTextSharp.text.Color, as iTextSharp 4 did; the served
// port calls the same class BaseColor. This subclass joins the two names.
namespace iTextSharp.text
{
    public class Color : BaseColor
    {
        public Color(int red, int green, int blue) : base(red, green, blue)
        {
        }
    }
}

// PDFGenerator imports this namespace and takes nothing from it; the declaration keeps the
// import valid.
namespace CydaNex.Dependency
{
    internal static class NamespaceMarker
    {
    }
}
