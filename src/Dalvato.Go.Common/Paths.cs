/*
 * Fixed install layout: every folder is rebuilt on each access from the constant TelevisFolder.
 * The two Upgrading folders lie under FileUploadDirectoryBase\Upgrader, where the tests stage new
 * application and controller files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dalvato.Go.Common
{
    public static class Paths
    {
        public const string TelevisFolder = "C:\\Dalvato\\Televis";
        public static string BackendFolder => Path.Combine(TelevisFolder, "bin");
        public static string FrontendFolder => Path.Combine(TelevisFolder, "www");
        public static string ClientAppPublicFolder => Path.Combine(FrontendFolder, "ClientApp", "public");
        public static string ServiceControllerFolder => Path.Combine(TelevisFolder, "ServiceController");
        public static string FileUploadDirectoryBase => Path.Combine(TelevisFolder, "FileUpload");
        public static string UpgradingApplicationFolder => Path.Combine(FileUploadDirectoryBase, "Upgrader", "Application");
        public static string UpgradingServiceControllerFolder => Path.Combine(FileUploadDirectoryBase, "Upgrader", "ServiceController");

        /// <summary>
        /// Every .exe and every Dalvato*.dll below the folder; empty when the folder is missing.
        /// </summary>
        public static List<string> GetDalvatoDllAndExe(string folder)
        {
            // Returns an empty list instead of letting GetFiles throw for a missing folder.
            if (!Directory.Exists(folder))
            {
                return new List<string>();
            }

            // Lists every .exe and only the DLLs whose names start with Dalvato, executables
            // first. A file such as Other.dll is left out, and names match without regard to case
            // on Windows.
            return Directory.GetFiles(folder, "*.exe", SearchOption.AllDirectories)
                .Concat(Directory.GetFiles(folder, "Dalvato*.dll", SearchOption.AllDirectories))
                .ToList();
        }
    }
}
