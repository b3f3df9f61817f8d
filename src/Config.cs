using System.Collections.Generic;
using System.Configuration;
using System.Xml;

namespace BelbeRix {
    /**
     * Handles encrypted storage of tokens and configuration. Actual storage happens in the associated
     * config file.
     *
     * Normally this is placed in AppData/Local/Programs or under %USERPROFILE%/AppData/Local/Programs
     * and under each program there will be a set of directories containing versions. The version with
     * the longest name key is what the API will try to sync from.
     *
     * See
     * https://docs.microsoft.com/en-us/dotnet/api/system.configuration.configurationuserlevel?view=netframework-4.7.2
     */
    public class Config {
        private readonly System.Configuration.Configuration cfg;
        private readonly ClientSettingsSection config;

        /**
         * Create a new encrypted storage API that goes into the user's local application data
         * directory.
         */
        public Config() {
            // PerUserRoamingAndLocal merges exe, roaming and local user config; Save writes to the
            // per-user local file.
            cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            var addedSection = false;
            // The userSettings group and the section are created on first run, and either addition
            // triggers a save so later opens find them.
            var userSettingsGroup = (UserSettingsGroup) cfg.SectionGroups["userSettings"];
            if (userSettingsGroup == null) {
                userSettingsGroup = new UserSettingsGroup();
                cfg.SectionGroups.Add("userSettings", userSettingsGroup);
                addedSection = true;
            }

            // Hack for now
            var section = (ClientSettingsSection) userSettingsGroup.Sections["SelveVelUploader"];
            if (section == null) {
                section = new ClientSettingsSection();
                // MachineToLocalUser allows the section to be stored in the per-user local file
                // that this configuration saves to.
                section.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                userSettingsGroup.Sections.Add("SelveVelUploader", section);
                addedSection = true;
            }

            config = section;
            if (addedSection) {
                cfg.Save();
            }
        }

        /**
         * Set a given key to a value.
         *
         * @param key
         * @param value
         */
        public void Set(string key, string value) {
            // Changes stay in memory until Save is called.
            var setting = new SettingElement(key, SettingsSerializeAs.String);
            var document = new XmlDocument();
            var xmlElement = document.CreateElement("value");
            xmlElement.InnerText = value;
            setting.Value.ValueXml = xmlElement;
            config.Settings.Add(setting);
        }

        /**
         * Fetch a value or return default if not found.
         *
         * @param key
         * @param def
         * @return
         */
        public string Get(string key, string def) {
            // A missing key returns def. A stored empty value returns empty too, which the list
            // helpers treat as the end of a list.
            var setting = config.Settings.Get(key);
            if (setting == null) {
                return def;
            }

            return setting.Value.ValueXml.InnerText;
        }

        /**
         * Store a list as numbered entries (config file doesn't support lists)
         *
         * @param key
         * @param values
         */
        public void SetSection(string key, List<string> values) {
            // Counts stored entries key0, key1, ... up to the first empty or missing one, then
            // deletes them from the highest index down. Example: key0 to key2 present gives i = 3,
            // deleting key2, key1, key0.
            var i = 0;
            while (Get(key + i, "").Length > 0) {
                i++;
            }

            for (i--; i >= 0; i--) {
                Delete(key + i);
            }

            // Writes from index 0. An empty value ends the list when GetSection reads it back, so
            // entries after it are not returned.
            i = 0;
            foreach (var value in values) {
                Set(key + i, value);
                i++;
            }
        }

        /**
         * Reversed operation of list for SetSection
         *
         * @param section
         * @return
         */
        public List<string> GetSection(string section) {
            // Reads section0, section1, ... and stops at the first missing or empty value. The
            // result is empty when section0 is absent.
            var list = new List<string>();
            var i = 0;
            for (;;) {
                var value = Get(section + i, "");
                if (value.Length == 0) {
                    break;
                }

                list.Add(value);
                i++;
            }

            return list;
        }

        /**
         * Delete a given key.
         *
         * @param key
         */
        public void Delete(string key) {
            var setting = new SettingElement(key, SettingsSerializeAs.String);
            config.Settings.Remove(setting);
        }

        /**
         * Save the properties file.
         */
        public void Save() {
            // Applies the DPAPI provider the first time an unprotected, unlocked section is saved,
            // so stored values are written encrypted.
            if (!config.SectionInformation.IsProtected && !config.ElementInformation.IsLocked) {
                // Encrypt the section.
                config.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
                // ForceSave writes the section even when no setting changed, so the encryption
                // itself reaches the file.
                config.SectionInformation.ForceSave = true;
            }

            cfg.Save();
        }
    }
}
