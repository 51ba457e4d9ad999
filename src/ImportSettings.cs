/*
 * Holds the importer's logging and timeout options, with the constructor setting each option to
 * its default: a tab separator, a double-quote wrapper, "-" for missing values, verbose logging
 * off and a timeout of DefaultImportTimeout minutes.
 */
namespace TrackIt.Core.DirectoryImporter
{
    public class ImportSettings
    {
        public const string DefaultSeparator = "\t";
        public const string DefaultWrapper = "\"";
        public const string DefaultMissingString = "-";
        /// <summary>
        /// Static and not constant, so a change here alters the default for every ImportSettings
        /// created afterwards.
        /// </summary>
        public static int DefaultImportTimeout = 20;

        public string LogValueSeparator { get; set; }
        public string LogValueWrapper { get; set; }
        public string MissingValueString { get; set; }
        public bool ImportResultsVerboseLogging { get; set; }
        public int ImportTimeoutMinutes { get; set; }

        public ImportSettings()
        {
            LogValueSeparator = DefaultSeparator;
            LogValueWrapper = DefaultWrapper;
            MissingValueString = DefaultMissingString;
            ImportResultsVerboseLogging = false;
            ImportTimeoutMinutes = DefaultImportTimeout;
        }
    }
}
