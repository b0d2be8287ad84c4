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

        /// <summary>The user's desktop folder (made if this machine has none, as a desktop always exists where the game runs).</summary>
        public static string DesktopFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");

        static string _runFolder;

        /// <summary>Removes this run's save folder, when the run made one.</summary>
        public static void Cleanup()
        {
            if (_runFolder != null && Directory.Exists(_runFolder)) Directory.Delete(_runFolder, true);
        }

        public static void Prepare()
        {
            Directory.CreateDirectory(DesktopFolder);
            if (Environment.GetEnvironmentVariable("UNITY_PRODUCT_NAME") == null)
                Environment.SetEnvironmentVariable("UNITY_PRODUCT_NAME", ProductName);
            // Unless told otherwise, each run starts from no save (a fresh player), and the installed files stay in one
            // place between runs.
            string temp = Path.Combine(Path.GetTempPath(), "game-example");
            if (Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") == null)
            {
                _runFolder = Path.Combine(temp, "run-" + Guid.NewGuid().ToString("N"));
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(_runFolder, Application.companyName, Application.productName));
            }
            if (Environment.GetEnvironmentVariable("UNITY_DATA_PATH") == null)
                Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(temp, "Data"));

            CopyStreamingAssets();
            InstallHelperPrograms(Application.dataPath);
        }

        /// <summary>The game's StreamingAssets files (example/Data/StreamingAssets) into Application.streamingAssetsPath.</summary>
        public static void CopyStreamingAssets()
        {
            string source = Path.Combine(AppContext.BaseDirectory, "Data", "StreamingAssets");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(Application.streamingAssetsPath, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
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
