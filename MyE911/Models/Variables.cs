using System;
using System.IO;
using System.Reflection;

namespace MyE911.Models
{
    public static class Variables
    {
        /// <summary>
        /// The informational version, "major.minor.patch-build", perhaps with "+..." after it.
        /// </summary>
        public static readonly string AssemblyVersion = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

        /// <summary>
        /// The user's application data folder plus "Brisalin", ending in a separator.
        /// </summary>
        public static readonly string AppDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brisalin") + Path.DirectorySeparatorChar;
    }
}
