/*
 * Encrypts and reads protected sections of a configuration file opened by path. Both public
 * methods open the file through an ExeConfigurationFileMap, so rootConfig names the file itself. A
 * missing or locked section is logged and raised as ConfigurationErrorsException. The provider
 * used for encryption is one static field shared by every caller, and DecryptConfigSection ends by
 * calling EncryptConfigSection on the same file.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace MeshServersCommon.code.Crypto
{
    public class ProtectedConfigProvider
    {
        /// <summary>
        /// These are the names of the two protected configuration providers that ship with the .NET
        /// Framework configuration system, and ProtectSection is given one of them by name.
        /// </summary>
        public const string DPAPI = "DataProtectionConfigurationProvider";
        public const string RSA = "RsaProtectedConfigurationProvider";

        public const string connectionStr = "connectionStrings";

        public static string GetProvider()
        {
            return Provider;
        }
        /// <summary>
        /// Though this is an instance method, it writes the static field, so the change applies to
        /// every later encryption in the process.
        /// </summary>
        public void SetProvider(string newProvider)
        {
            Provider = newProvider;
        }

        private static String Provider = DPAPI;


        /// <summary>
        /// A section that is already protected is left as it is and the file is not saved, so a
        /// repeated call changes nothing.
        /// </summary>
        public static void EncryptConfigSection(string section, string rootConfig)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = rootConfig };
            var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            var configSection = config.GetSection(section);
            if (configSection != null)
            {
                if (!configSection.SectionInformation.IsProtected)
                {
                    if (!configSection.ElementInformation.IsLocked)
                    {
                        configSection.SectionInformation.ProtectSection(GetProvider());
                        // ForceSave makes the Full-mode save write this section even though only
                        // its protection changed.
                        configSection.SectionInformation.ForceSave = true;
                        config.Save(ConfigurationSaveMode.Full);
                    }
                    else
                    {
                        var message = $"Cannot protect section {configSection.SectionInformation.Name}, locked currently.";
                        MeshLogger.Log(MeshLogger.Message.Exception, message, "", "", 1);
                        throw new ConfigurationErrorsException(message);
                    }
                }
            }
            else
            {
                var message = $"Section {section} could not be obtained.";
                MeshLogger.Log(MeshLogger.Message.Exception, message, "", "", 1);
                throw new ConfigurationErrorsException(message);
            }
        }


        /// <summary>
        /// Returns the connection strings keyed by ConnectionType. UnprotectSection acts only on
        /// the in-memory configuration, because no Save follows it here, and the values are read
        /// from that object.
        /// </summary>
        public static Dictionary<DBCore.ConnectionType, String> DecryptConfigSection(string section, string rootConfig)
        {
            Dictionary<DBCore.ConnectionType, String> dic = null;
            var map = new ExeConfigurationFileMap { ExeConfigFilename = rootConfig };
            var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            var configSection = config.GetSection(section);

            if (configSection != null)
            {
                if (configSection.SectionInformation.IsProtected)
                {
                    if (!configSection.ElementInformation.IsLocked)
                    {
                        configSection.SectionInformation.UnprotectSection();
                        configSection.SectionInformation.ForceSave = true;
                    }
                    else
                    {
                        var message = $"Cannot unprotect section {configSection.SectionInformation.Name}, locked currently.";
                        MeshLogger.Log(MeshLogger.Message.Exception, message, "", "", 1);
                        throw new ConfigurationErrorsException(message);
                    }
                }

                // The dictionary always comes from the connectionStrings section, whatever section
                // name was passed. Enum.Parse throws ArgumentException for a name that is not a
                // ConnectionType member, and ToDictionary throws on two names that parse to the
                // same member.
                dic = config.ConnectionStrings.ConnectionStrings.Cast<ConnectionStringSettings>().ToDictionary(
                    v => (DBCore.ConnectionType)Enum.Parse(typeof(DBCore.ConnectionType), v.Name),
                    v => v.ConnectionString);

                // This opens the file again from disk, and if the section there is already
                // protected it returns without saving.
                EncryptConfigSection(section, rootConfig);
            }
            else
            {
                var message = $"Section {section} could not be obtained.";
                MeshLogger.Log(MeshLogger.Message.Exception, message, "", "", 1);
                throw new ConfigurationErrorsException(message);
            }
            return dic;

        }
    }
}
