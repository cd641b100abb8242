using System;
using System.Linq;

using Xamarin.Forms;

namespace LANLAVIO.TIO
{
    public static class CrossTIO
    {
        private static Lazy<ITIO> implementation = new Lazy<ITIO>(() => CreateTIO(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        public static bool IsSupported
        {
            get
            {
                if (implementation.Value == null)
                    return false;
                return true;
            }
        }
        public static ITIO Current
        {
            get
            {
                var ret = implementation.Value;
                if (ret == null)
                {
                    throw NotImplementedInReferenceAssembly();
                }
                return ret;
            }
        }

        static ITIO CreateTIO()
        {
#if NETSTANDARD1_0 || NETSTANDARD2_0
            return null;
#else
            return new LANLAVIO.TIO.TIOImplementation();
#endif
        }

        internal static Exception NotImplementedInReferenceAssembly()
        {
            return new NotImplementedException(
                "This functionality is not implemented in the portable version of this assembly.  You should reference the NuGet package from your main application project in order to reference the platform-specific implementation.");
        }
    }
}
