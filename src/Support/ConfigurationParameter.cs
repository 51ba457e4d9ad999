using System.Collections.Generic;

namespace TrackIt.Core.Configuration
{
    /// <summary>
    /// A named parameter of a configuration section with its attributes.
    /// </summary>
    public class ConfigurationParameter
    {
        public ConfigurationParameter(string name)
        {
            Name = name;
            Attributes = new OrderedDictionary<string, string>();
        }

        public string Name { get; private set; }

        internal OrderedDictionary<string, string> Attributes { get; private set; }

        /// <summary>
        /// Returns the named attribute's value, or null when it is absent.
        /// </summary>
        public string GetAttributeValue(string attributeName)
        {
            string value;
            return Attributes.TryGetValue(attributeName, out value) ? value : null;
        }
    }
}
