using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// Both parts read and write Service.config, the licence and Logs beside their binaries, which is
// this one folder, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HVReplMonitor.Tests
{
    /// <summary>
    /// The folder that the service and the console share, as on a real install.
    /// </summary>
    static class Folder
    {
        public static readonly string Path = SelviTo.Configuration.AssemblyDirectory;

        public static string ConfigFile => System.IO.Path.Combine(Path, "Service.config");

        public static string LicenseFile => System.IO.Path.Combine(Path, "iqshvreplmon.lic");

        public static string Logs => System.IO.Path.Combine(Path, "Logs");

        public static string TodaysLog => System.IO.Path.Combine(Logs, "Service-" + DateTime.Now.ToString("yyyyMMdd") + ".Log");

        /// <summary>
        /// Removes the config, the licence and the logs, as on a fresh install.
        /// </summary>
        public static void Clear()
        {
            File.Delete(ConfigFile);
            File.Delete(LicenseFile);
            if (Directory.Exists(Logs))
            {
                Directory.Delete(Logs, true);
            }
        }

        public static void WriteConfig(IDictionary<string, string> settings)
        {
            File.WriteAllText(ConfigFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration><appSettings>\n" +
                string.Concat(settings.Select(s => "  <add key=\"" + s.Key + "\" value=\"" + s.Value + "\" />\n")) +
                "</appSettings></configuration>\n");
        }
    }
}
