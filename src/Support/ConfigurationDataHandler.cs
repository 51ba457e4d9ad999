using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TrackIt.Core.Configuration
{
    /// <summary>
    /// Reads and writes one component's configuration. The store is one XML file a component,
    /// named after the component, in the application's folder; a missing file is an empty root
    /// section.
    /// </summary>
    public abstract class ConfigurationDataHandler
    {
        private const string FileNameFormat = "{0}.config.xml";

        protected ConfigurationDataHandler(string componentName)
        {
            ComponentName = componentName;
            ConfigurationUpdateFlags = new Dictionary<string, bool>();
            ComponentRootSection = Load(componentName);
        }

        public string ComponentName { get; private set; }

        /// <summary>
        /// The component's root section as it was read when this handler was created.
        /// </summary>
        public ConfigurationSection ComponentRootSection { get; private set; }

        /// <summary>
        /// Names of the changed parts; SaveChanges writes only when one of them is set.
        /// </summary>
        public Dictionary<string, bool> ConfigurationUpdateFlags { get; private set; }

        /// <summary>
        /// Reads the latest stored root section, lets SaveChangesCore bring the changes into it,
        /// writes it back and clears the flags. Does nothing when no flag is set.
        /// </summary>
        public void SaveChanges()
        {
            if (!ConfigurationUpdateFlags.Values.Any(flag => flag))
            {
                return;
            }

            ConfigurationSection latestComponentRootSection = Load(ComponentName);
            SaveChangesCore(latestComponentRootSection);
            latestComponentRootSection.ToXml().Save(GetFilePath(ComponentName));
            ConfigurationUpdateFlags.Clear();
        }

        protected virtual void SaveChangesCore(ConfigurationSection latestComponentRootSection)
        {
        }

        /// <summary>
        /// Returns the named subsection of parent, adding an empty one first when there is none.
        /// </summary>
        public static ConfigurationSection GetOrCreateSubsection(ConfigurationSection parent, string name)
        {
            ConfigurationSection section = parent.GetSubsection(name);
            if (section == null)
            {
                section = new ConfigurationSection(name);
                parent.SetSubsection(section);
            }
            return section;
        }

        private static ConfigurationSection Load(string componentName)
        {
            string path = GetFilePath(componentName);
            if (!File.Exists(path))
            {
                return new ConfigurationSection(componentName);
            }
            return ConfigurationSection.FromXml(XDocument.Load(path, LoadOptions.PreserveWhitespace).Root);
        }

        private static string GetFilePath(string componentName)
        {
            return Path.Combine(AppContext.BaseDirectory, string.Format(FileNameFormat, componentName));
        }
    }
}
