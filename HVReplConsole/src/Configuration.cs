/*
 * Opens a configuration file named Service.config in the binary's folder through the .NET
 * configuration API. LoadValues gets the path from ConfigFilePath, which builds on
 * AssemblyDirectory. If opening fails, the file is rewritten with a default appSettings section
 * holding ReplPoll = 15 and opened again.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace HVReplConsole
{
    public class Configuration
    {

        public static System.Configuration.Configuration LoadValues
        {
            get
            {

                var configMap = new ExeConfigurationFileMap() { ExeConfigFilename = ConfigFilePath };

                try
                {
                    return ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
                }
                catch
                {
                    if (File.Exists(ConfigFilePath))
                    {
                        File.Delete(ConfigFilePath);
                        File.CreateText(ConfigFilePath).Close();
                    }
                    string[] lines = { "<?xml version=\"1.0\" encoding=\"utf-8\"?>",
                        "<configuration>",
                        "    <appSettings>",
                        "       <add key=\"ReplPoll\" value=\"15\" />",
                        "    </appSettings>",
                        "</configuration>" };
                    File.WriteAllLines(ConfigFilePath, lines);
                    // This second open sits outside the try, so if it also fails the exception
                    // goes to the caller.
                    return ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
                }

            }
        }

        /// <summary>
        /// Get the configuration file path for this service.
        /// </summary>
        public static string ConfigFilePath
        {
            get
            {
                return AssemblyDirectory + "\\Service.config";
            }
        }

        /// <summary>
        /// Path to the current executing assembly (i.e. this binary).
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                // CodeBase is a file URI, so its path is unescaped before taking the directory; a
                // folder written My%20App in the URI comes back as My App.
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }
    }

}
