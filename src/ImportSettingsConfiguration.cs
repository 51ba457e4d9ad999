/*
 * Reads the "ImportSettings" subsection of this component's configuration into an ImportSettings
 * object when it is constructed. If the subsection is absent, no settings are stored and the
 * property creates defaults on first read. Otherwise the separator and timeout fall back to
 * defaults when empty or invalid, while the wrapper and missing value string are taken exactly as
 * read.
 */
using TrackIt.Core.Configuration;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Core.DirectoryImporter
{
    public class ImportSettingsConfiguration : ConfigurationDataHandler
    {
        private const string _sectionName = "ImportSettings";
        private const string _valueSeparator = "valueSeparator";
        private const string _valueWrapper = "valueWrapper";
        private const string _missingValueString = "missingValueString";
        private const string _importResultsVerboseLogging = "importResultsVerboseLogging";
        private const string _importTimeoutMinutes = "importTimeoutMinutes";
        private const string XmlSemicolon = ";";
        private const string XmlAnchor = "&";

        private ImportSettings _importSettings;

        /// <summary>
        /// Created lazily, so a missing configuration section still yields a settings object
        /// holding all defaults.
        /// </summary>
        public ImportSettings ImportSettings
        {
            get
            {
                if (_importSettings == null)
                {
                    _importSettings = new ImportSettings();
                }

                return _importSettings;
            }
        }

        public ImportSettingsConfiguration()
            : base(typeof(ImportSettingsConfiguration).Namespace)
        {
            LoadImportSettingsConfiguration();
        }

        private void LoadImportSettingsConfiguration()
        {
            ConfigurationSection importSettingsSection = ComponentRootSection.GetSubsection(_sectionName);

            if (importSettingsSection != null)
            {
                string configSeparator = importSettingsSection.GetStringParameterValue(_valueSeparator);
                if (string.IsNullOrEmpty(configSeparator))
                {
                    configSeparator = ImportSettings.DefaultSeparator;
                }

                int configTimeout = ImportSettings.DefaultImportTimeout;
                string configTimeoutMinutes = importSettingsSection.GetStringParameterValue(_importTimeoutMinutes);
                // TryParse sets configTimeout to 0 on failure, which discards the initial default;
                // the check below restores it.
                int.TryParse(configTimeoutMinutes, out configTimeout);
                // For example "abc" parses to 0 and "-5" parses to -5, and both become
                // DefaultImportTimeout.
                if (configTimeout <= 0)
                {
                    configTimeout = ImportSettings.DefaultImportTimeout;
                }
                Log.Info("Directory Importer import timeout minutes = {0}.", configTimeout);

                _importSettings = new ImportSettings
                {
                    LogValueSeparator = configSeparator,
                    LogValueWrapper = importSettingsSection.GetStringParameterValue(_valueWrapper),
                    MissingValueString = importSettingsSection.GetStringParameterValue(_missingValueString),
                    ImportResultsVerboseLogging = bool.TrueString.Equals(importSettingsSection.GetStringParameterValue(_importResultsVerboseLogging),
                        System.StringComparison.InvariantCultureIgnoreCase),
                    ImportTimeoutMinutes = configTimeout
                };
            }
        }
    }
}
