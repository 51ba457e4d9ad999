using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace TrackIt.Core.Localization
{
    /// <summary>
    /// Gives the product's localized labels by id.
    /// </summary>
    public interface ILocalizer
    {
        /// <summary>
        /// The label's text, or null for an unknown id.
        /// </summary>
        string GetLabelLocalized(int id);

        /// <summary>
        /// The label with its metadata; an unknown id gives Metadata.Id 0.
        /// </summary>
        LocalizedMetadata GetLocalizedMetadata(int id);
    }

    public class Metadata
    {
        public int Id { get; set; }
    }

    public class LocalizedMetadata
    {
        public Metadata Metadata { get; set; }
        public string Label { get; set; }
    }

    public static class Localization
    {
        private static ILocalizer _defaultLocalizer;

        /// <summary>
        /// The localizer of the labels file shipped with the library, read once.
        /// </summary>
        public static ILocalizer GetDefaultLocalizer()
        {
            return _defaultLocalizer ?? (_defaultLocalizer = new FileLocalizer(Path.Combine(AppContext.BaseDirectory, FileLocalizer.LabelsFileName)));
        }

        /// <summary>
        /// Labels read from an XML file of &lt;label id="..."&gt;text&lt;/label&gt; entries.
        /// </summary>
        private class FileLocalizer : ILocalizer
        {
            public const string LabelsFileName = "TrackIt.Core.Labels.xml";
            private readonly Dictionary<int, string> _labels = new Dictionary<int, string>();

            public FileLocalizer(string path)
            {
                foreach (XElement label in XDocument.Load(path).Root.Elements("label"))
                {
                    _labels[(int)label.Attribute("id")] = label.Value;
                }
            }

            public string GetLabelLocalized(int id)
            {
                string label;
                return _labels.TryGetValue(id, out label) ? label : null;
            }

            public LocalizedMetadata GetLocalizedMetadata(int id)
            {
                string label = GetLabelLocalized(id);
                return new LocalizedMetadata { Metadata = new Metadata { Id = label == null ? 0 : id }, Label = label };
            }
        }
    }
}
