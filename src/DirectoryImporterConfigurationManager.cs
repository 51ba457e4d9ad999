/*
 * Exposes the directory importer's configuration sections as properties. Each getter builds a new
 * configuration object on every read, so two reads of the same property return different
 * instances.
 */
using TrackIt.Core.Configuration;
using TrackIt.Core.ServiceManagement;

namespace TrackIt.Core.DirectoryImporter
{
    public class DirectoryImporterConfigurationManager
    {
        #region Implementation

        public DirectoryLocationConfiguration LocationConfiguration
        {
            get { return new DirectoryLocationConfiguration(); }
        }

        public ImportSettingsConfiguration ImportConfiguration
        {
            get { return new ImportSettingsConfiguration(); }
        }

        public DirectoryMappingConfiguration DefaultMappingConfiguration
        {
            get { return new DirectoryMappingConfiguration(); }
        }

        public MonitorScheduleConfiguration MonitorScheduleConfiguration
        {
            // The schedule is built for the directory importer monitor's service name.
            get { return new MonitorScheduleConfiguration(ServicesNames.DirectoryImporterMonitor); }
        }

        #endregion
    }
}
