/*
 * Builds the one-line description that opens the log: the program's version from the entry
 * assembly's attributes (or this library's assembly if there is no entry assembly), the .NET
 * Framework release code from the registry, and basic process facts. Version and Build are read
 * once, when the type is first used.
 */
using Microsoft.Win32;
using System;
using System.Reflection;

namespace Calsalor.Core
{
    /// <summary>Kendi sürümümüz; bilinmiyorsa "?".</summary>
    public static class AppInfo
    {
        public static string Version { get; } = (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "?";

        /// <summary>Derleme numarası (dosya sürümünün dördüncü parçası). Bilinmiyorsa 0.</summary>
        public static int Build { get; } = System.Version.TryParse((Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly)
            .GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "", out var b) ? Math.Max(0, b.Revision) : 0;

        /// <summary>Günlüğe düşen ilk satır: hangi sürüm, Windows ve .NET ne.</summary>
        public static string Describe()
        {
            string net;
            // If reading the registry fails, for example because access is denied, the release
            // code becomes "?" and the description is still built.
            try
            {
                // A missing key gives null, which also ends up as "?".
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    net = k?.GetValue("Release")?.ToString() ?? "?";
            }
            catch { net = "?"; }

            return AppPaths.ProductName + " " + Version + " (yapı " + Build + "), Windows " +
                   Environment.OSVersion.Version + ", .NET Framework sürüm kodu " + net + ", " +
                   (Environment.Is64BitProcess ? "64" : "32") + " bit, " + Environment.ProcessorCount + " çekirdek";
        }
    }
}
