/*
 * Opens Service.config from the folder of the running assembly as a .NET Configuration object. If
 * opening it throws, the file is rewritten with a default holding a single ReplPoll setting of 15
 * and opened again.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace SelviTo
{
    public class Configuration
    {
        #region Code

        /// <summary>
        /// Each read opens the file anew and caches nothing. Another failure on the second open
        /// propagates to the caller.
        /// </summary>
        public static System.Configuration.Configuration LoadValues
        {
            get
            {
                ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
                configFile.ExeConfigFilename = ConfigFilePath;
                try
                {
                    return ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
                }
                catch
                {
                    // The existing file is only deleted and recreated when it is present;
                    // WriteAllLines below creates or overwrites it either way.
                    if (File.Exists(ConfigFilePath))
                    {
                        File.Delete(ConfigFilePath);
                        File.CreateText(ConfigFilePath).Close();
                    }

                    string[] ConfigFileDefault =
                        {
                            @"<?xml version=""1.0"" encoding=""utf-8""?>",
                            "<configuration>",
                            "    <appSettings>",
                            "       <add key=\"ReplPoll\" value=\"15\" />",
                            "    </appSettings>",
                            "</configuration>"
                        };

                    File.WriteAllLines(ConfigFilePath, ConfigFileDefault);

                    return ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
                }
            }
        }

        public static string ConfigFilePath
        {
            // The path is joined with a backslash, which is a Windows path separator.
            get { return AssemblyDirectory + "\\Service.config"; }
        }

        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI; UnescapeDataString turns escapes such as %20 back into
                // spaces before the directory is taken.
                var codeBase = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(codeBase.Path));
            }
        }

        #endregion Code
    }
}
