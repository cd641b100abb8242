/*
 * Contract for writing a session's PDF, with a comment and strings, to a destination and returning
 * a bool.
 */
using System.Threading.Tasks;

namespace CydaNex.Services
{
    public interface IPDFGenerator
    {
        Task<bool> GeneratePdf(string destination, string sessionName, string comment, PdfStrings strings);
    }
}
