using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// What an installed game has on disk before it starts: the player settings' product name (Unity builds
    /// persistentDataPath from it), the StreamingAssets files, and the helper programs under the data folder.
    /// </summary>
    public static class Install
    {
        /// <summary>The product name of the player settings.</summary>
        public const string ProductName = "Outcore";

        public static void Prepare()
        {
            if (Environment.GetEnvironmentVariable("UNITY_PRODUCT_NAME") == null)
                Environment.SetEnvironmentVariable("UNITY_PRODUCT_NAME", ProductName);

            string source = Path.Combine(AppContext.BaseDirectory, "Data", "StreamingAssets");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(Application.streamingAssetsPath, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            InstallHelperPrograms(Application.dataPath);
        }

        /// <summary>Lays the helper-program stand-ins where the game's code looks for them, unless they are there already.</summary>
        public static void InstallHelperPrograms(string dataPath)
        {
            string windowsUtility = dataPath + "\\StreamingAssets\\Windows Utility\\WindowsUtility.exe";
            if (File.Exists(windowsUtility)) return;
            string script = FindInstallScript();
            Console.WriteLine($"[host] installing the helper programs under {dataPath}");
            using Process install = Process.Start(new ProcessStartInfo("sh", $"\"{script}\" \"{dataPath}\"") { UseShellExecute = false });
            install.WaitForExit();
            if (install.ExitCode != 0) throw new InvalidOperationException("install.sh failed with exit code " + install.ExitCode);
        }

        static string FindInstallScript()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "stubs", "HelperPrograms", "install.sh");
                if (File.Exists(candidate)) return candidate;
            }
            throw new FileNotFoundException("stubs/HelperPrograms/install.sh not found above " + AppContext.BaseDirectory);
        }
    }
}
