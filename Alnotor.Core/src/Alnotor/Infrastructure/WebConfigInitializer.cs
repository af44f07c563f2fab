using System;
using System.IO;

namespace Alnotor.Infrastructure
{
    public static class WebConfigInitializer
    {
        /// <summary>
        /// Brings the service's <paramref name="fileName"/> (its Web.config) into the folder
        /// <paramref name="destinationDir"/> from the first of <paramref name="sourceDirs"/> that
        /// holds one, so a database's own service copy follows the platform's current file. Nothing
        /// is done when the folder does not exist or is the source itself.
        /// </summary>
        public static void Initialize(string destinationDir, string[] sourceDirs, string fileName)
        {
            if (string.IsNullOrEmpty(destinationDir) || !Directory.Exists(destinationDir))
                return;

            string destination = Path.Combine(destinationDir, fileName);

            foreach (string sourceDir in sourceDirs)
            {
                if (string.IsNullOrEmpty(sourceDir))
                    continue;

                string source = Path.Combine(sourceDir, fileName);
                if (!File.Exists(source))
                    continue;

                if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                    return;

                if (!File.Exists(destination) || File.ReadAllText(source) != File.ReadAllText(destination))
                    File.Copy(source, destination, true);
                return;
            }
        }
    }
}
