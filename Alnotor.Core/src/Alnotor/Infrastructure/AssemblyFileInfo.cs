using System;
using System.Diagnostics;
using System.Reflection;

namespace Alnotor.Infrastructure
{
    public static class AssemblyFileInfo
    {
        /// <summary>
        /// The file version of the assembly (its AssemblyFileVersion, else the version of its file,
        /// else its assembly version); <paramref name="shortFormat"/> keeps major.minor.build only.
        /// </summary>
        public static string GetFileVersion(Assembly assembly, bool shortFormat)
        {
            string version = null;

            var attributes = (AssemblyFileVersionAttribute[])assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            if (attributes.Length > 0)
                version = attributes[0].Version;

            if (string.IsNullOrEmpty(version))
            {
                try
                {
                    version = FileVersionInfo.GetVersionInfo(new Uri(assembly.CodeBase).LocalPath).FileVersion;
                }
                catch
                {
                }
            }

            if (string.IsNullOrEmpty(version))
                version = assembly.GetName().Version.ToString();

            Version parsed;
            if (shortFormat && Version.TryParse(version, out parsed) && parsed.Build >= 0)
                return parsed.ToString(3);

            return version;
        }
    }
}
