using System.Net.Http;

namespace CydaNex.Services
{
    /// <summary>
    /// Interface for factory producing <see cref="HttpClient"/> objects.
    /// </summary>
    internal interface IHttpClientFactory
    {
        /// <summary>
        /// Create a new <see cref="HttpClient"/>.
        /// </summary>
        /// <returns>Configured <see cref="HttpClient"/>.</returns>
        HttpClient CreateClient();
    }
}
