using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace SelraNia.Common.Config
{
    /// <summary>
    /// Reads the settings of the running program's configuration file as it is now, and encrypts
    /// or decrypts the values of a configuration file in place.
    /// </summary>
    public static class ConfigTool
    {
        // Marks a value that Encrypt has protected.
        private const string encryptedPrefix = "encrypted:";
        private const string connectionName = "ServerConnection";
        private const string valuesPath = "/configuration/appSettings/add/@value | /configuration/connectionStrings/add/@connectionString";

        /// <summary>
        /// Reads an appSettings value converted to T, or the default where the key is missing.
        /// </summary>
        public static T ReadSettings<T>(string key, T defaultValue)
        {
            KeyValueConfigurationElement setting = OpenConfiguration().AppSettings.Settings[key];

            if (setting == null)
                return defaultValue;

            return (T)Convert.ChangeType(Unprotect(setting.Value), typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the ServerConnection connection string, or the default where there is none.
        /// </summary>
        public static string ReadConnectionString(string defaultValue)
        {
            ConnectionStringSettings settings = OpenConfiguration().ConnectionStrings.ConnectionStrings[connectionName];

            if (settings == null)
                return defaultValue;

            return Unprotect(settings.ConnectionString);
        }

        /// <summary>
        /// Encrypts, or decrypts when encrypt is false, each value of appSettings and of
        /// connectionStrings in the file at path. The file is written only when a value changed.
        /// </summary>
        public static void Encrypt(string path, bool encrypt)
        {
            if (!File.Exists(path))
                return;

            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            document.Load(path);

            bool changed = false;

            foreach (XmlAttribute attribute in document.SelectNodes(valuesPath))
            {
                string value = encrypt ? Protect(attribute.Value) : Unprotect(attribute.Value);

                if (value != attribute.Value)
                {
                    attribute.Value = value;
                    changed = true;
                }
            }

            if (changed)
                document.Save(path);
        }

        private static Configuration OpenConfiguration()
        {
            // The file is opened on each read, so a changed file is read anew.
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        }

        private static string Protect(string value)
        {
            if (value.StartsWith(encryptedPrefix, StringComparison.Ordinal))
                return value;

            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine);
            return encryptedPrefix + Convert.ToBase64String(data);
        }

        private static string Unprotect(string value)
        {
            if (!value.StartsWith(encryptedPrefix, StringComparison.Ordinal))
                return value;

            byte[] data = Convert.FromBase64String(value.Substring(encryptedPrefix.Length));
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine));
        }
    }
}
