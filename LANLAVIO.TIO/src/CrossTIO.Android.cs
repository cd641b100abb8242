/*
 * Creates the library's IBle implementation, here a BleImplementation, on first use and caches it.
 * Current hands it to the rest of the library, and IsSupported reports whether one exists.
 */
using Android.App;
using System;

namespace LANLAVIO.TIO
{
    /// <summary>
    /// Cross platform TIO implementations
    /// </summary>
    public static class CrossTIO
    {
        /// <summary>
        /// With PublicationOnly, threads that race may each run the factory, but only one result is
        /// stored and returned to all of them.
        /// </summary>
        static readonly Lazy<IBle> implementation = new Lazy<IBle>(() => CreateTIO(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Whether a platform implementation is available
        /// </summary>
        public static bool IsSupported
        {
            get
            {
                return implementation.Value != null;
            }
        }

        /// <summary>
        /// Current plugin interface
        /// </summary>
        internal static IBle Current
        {
            get
            {
                var ret = implementation.Value;
                if (ret == null)
                {
                    // Raised only if the factory gave null. The factory shown always returns a new
                    // instance.
                    throw NotImplementedInReferenceAssembly();
                }
                return ret;
            }
        }

        static IBle CreateTIO()
        {
            return new BleImplementation();
        }

        internal static Exception NotImplementedInReferenceAssembly()
		{
			return new NotImplementedException("This functionality is not implemented in the portable version of this assembly.  You should reference the NuGet package from your main application project in order to reference the platform-specific implementation.");
		}
    }
}
