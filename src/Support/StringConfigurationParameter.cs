using System.Collections.Generic;

namespace TrackIt.Core.Configuration
{
    /// <summary>
    /// A configuration parameter that holds a value, besides any attributes.
    /// </summary>
    public class StringConfigurationParameter : ConfigurationParameter
    {
        /// <summary>
        /// Takes over the attributes of the parameter it replaces, if any.
        /// </summary>
        public StringConfigurationParameter(string name, ConfigurationParameter replaced)
            : base(name)
        {
            if (replaced != null)
            {
                foreach (KeyValuePair<string, string> attribute in replaced.Attributes)
                {
                    Attributes[attribute.Key] = attribute.Value;
                }
            }
        }

        public string Value { get; set; }
    }
}
