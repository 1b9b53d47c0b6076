using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Dalvato.Go.Common.Helpers
{
    public static class AssemblyHelper
    {
        public static Version GetAssemblyVersion(Assembly assembly)
        {
            return assembly.GetName().Version;
        }

        /// <summary>
        /// The version information of the file; null when the file is missing.
        /// </summary>
        public static FileVersionInfo GetAssemblyVersion(string path)
        {
            return File.Exists(path) ? FileVersionInfo.GetVersionInfo(path) : null;
        }
    }
}
