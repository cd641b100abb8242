// Stand-in for the maker's LANLAVIO.AppVersion library: the app's version as shown on the start
// and settings pages, read from the calling assembly (the app) instead of the phone's package info.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace LANLAVIO.AppVersion
{
    public static class AppVersion
    {
        /// <summary>Informational version of the calling assembly (without "+commit"), else its assembly version.</summary>
        public static string VersionString
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                Assembly assembly = Assembly.GetCallingAssembly();
                string informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (!string.IsNullOrEmpty(informational))
                {
                    int plus = informational.IndexOf('+');
                    return plus < 0 ? informational : informational.Substring(0, plus);
                }
                return assembly.GetName().Version?.ToString() ?? "0.0.0.0";
            }
        }

        /// <summary>Build number: the third part of the calling assembly's version.</summary>
        public static string Build
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                System.Version version = Assembly.GetCallingAssembly().GetName().Version;
                return version == null || version.Build < 0 ? "0" : version.Build.ToString();
            }
        }
    }
}
