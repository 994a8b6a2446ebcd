using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telbeno.Lmo.UsaService.Tests
{
    /// <summary>
    /// A fresh storage area laid out by storage/layout.sh under ./appdata, with XDG_CONFIG_HOME
    /// pointing at it, before the local service is first used.
    /// </summary>
    public static class StorageArea
    {
        public const string Root = "./appdata";

        public static string Folder => Path.Combine(Root, "TelbenoNexis", "UserStorageArea");

        public static UsaLocalDataService Local
        {
            get
            {
                Prepare();
                return UsaLocalDataService.Instance;
            }
        }

        static bool prepared;

        static void Prepare()
        {
            if (prepared) return;
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "storage", "layout.sh")))
                repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            using (var layout = Process.Start("sh", Path.Combine(repo, "storage", "layout.sh") + " " + Root))
                layout.WaitForExit();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            prepared = true;
        }
    }
}
