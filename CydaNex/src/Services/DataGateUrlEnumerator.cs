/*
 * Expands a user-entered server name into candidate API base addresses, one per scheme and API
 * path pair, with HTTPS before HTTP. The constructor normalises the input once into a host and an
 * optional port. Each enumeration then builds fresh Uri values lazily from those fields, so the
 * sequence can be walked repeatedly.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CydaNex.Services
{
    public sealed class DataGateUrlEnumerator : IEnumerable<Uri>
    {
        private const string URI_PORT_SEPARATOR = ":";
        private static readonly string[] HTTP_SCHEMES = new[]
        {
            Uri.UriSchemeHttps, Uri.UriSchemeHttp
        };

        private static readonly string[] DATAGATE_API_PATHS = new[]
        {
            "webcorr"
        };

        private readonly List<KeyValuePair<string, string>> _variants;
        private readonly string _host;
        private readonly int? _port;

        public DataGateUrlEnumerator(string server)
        {
            if (string.IsNullOrWhiteSpace(server))
                throw new ArgumentException("Cannot be empty", nameof(server));

            _variants = new List<KeyValuePair<string, string>>(HTTP_SCHEMES.Length * DATAGATE_API_PATHS.Length);
            foreach (string scheme in HTTP_SCHEMES)
                foreach (string path in DATAGATE_API_PATHS)
                    _variants.Add(new KeyValuePair<string, string>(scheme, path));

            string trimmed = server.Trim('/', ' ', ':').ToLower();
            _host = trimmed.Contains(Uri.SchemeDelimiter) ? trimmed.Substring(trimmed.IndexOf(Uri.SchemeDelimiter) + Uri.SchemeDelimiter.Length) : trimmed;
            _port = null;
            var pos = _host.IndexOf(URI_PORT_SEPARATOR);
            if (pos > 0)
            {
                var strPort = _host.Substring(pos + 1);
                _host = _host.Substring(0, pos);
                // A non-numeric port is discarded, but the host is still cut at the colon, so the
                // scheme's default port is used.
                if (int.TryParse(strPort, out int port))
                {
                    _port = port;
                }
            }

            Server = server;
        }

        public string Server { get; }

        public IEnumerator<Uri> GetEnumerator()
        {
            foreach (var x in _variants)
            {
                var (scheme, path) = (x.Key, x.Value);

                // A port of -1 tells UriBuilder to use the scheme's default port.
                var builder = new UriBuilder
                {
                    Scheme = scheme, Host = _host, Port = _port ?? -1, Path = path
                };
                yield return builder.Uri;
            }
        }

        #region Private Methods

        private IEnumerator PrivateGetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region IEnumerable Implementation

        IEnumerator IEnumerable.GetEnumerator()
        {
            return PrivateGetEnumerator();
        }

        #endregion
    }
}
