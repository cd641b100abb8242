using System.Xml;
using Xamarin.Essentials;

namespace CydaNex
{
    /// <summary>
    /// Network state and response checks.
    /// </summary>
    public static class LibraryNetwork
    {
        public static bool IsConnected()
        {
            return Connectivity.NetworkAccess == NetworkAccess.Internet;
        }

        /// <summary>
        /// True when the text is well-formed XML whose root element is rootElement.
        /// </summary>
        public static bool CheckXmlStringValidity(string xml, string rootElement)
        {
            try
            {
                var document = new XmlDocument();
                document.LoadXml(xml);
                return document.DocumentElement.Name == rootElement;
            }
            catch (XmlException)
            {
                return false;
            }
        }
    }
}
