/*
 * Hands out HttpClient instances that share one static SocketsHttpHandler, created lazily under a
 * lock on the first CreateClient call. Because the handler is static, the pooled connection
 * lifetime of whichever instance creates it first applies to every client. Disposing any factory
 * disposes that shared handler for all of them, and the next CreateClient then builds a new one.
 */
using System;
using System.Net.Http;

namespace CydaNex.Services
{
    internal class HttpClientFactory : IHttpClientFactory, IDisposable
    {
        private const int DEFAULT_SOCKET_LIFETIME_SECONDS = 300;

        private static readonly object _locker = new object();
        private static HttpMessageHandler _handler = null;

        private TimeSpan _pooledConnectionLifetime;

        public HttpClientFactory() : this(DEFAULT_SOCKET_LIFETIME_SECONDS)
        {
        }

        public HttpClientFactory(int pooledConnectionLifetimeSeconds)
        {
            if (pooledConnectionLifetimeSeconds < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(pooledConnectionLifetimeSeconds), "You must provide a lifetime of at least 1 second for the handler");
            }
            _pooledConnectionLifetime = TimeSpan.FromSeconds(pooledConnectionLifetimeSeconds);
        }

        public HttpClient CreateClient()
        {
            lock(_locker)
            {
                if(_handler == null)
                {
                    _handler = new SocketsHttpHandler()
                    {
                        PooledConnectionLifetime = _pooledConnectionLifetime
                    };
                }
            }
            // Passing disposeHandler as false keeps the shared handler alive when a client is
            // disposed.
            return new HttpClient(_handler, disposeHandler: false);
        }

        public void Dispose()
        {
            lock (_locker)
            {
                if(_handler != null)
                {
                    _handler.Dispose();
                    _handler = null;
                }
            }
        }
    }
}
