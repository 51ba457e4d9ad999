/*
 * Holds one level of a component's configuration tree in memory and converts it to and from XML.
 * Parameters are kept by name in insertion order, so each name appears once, while subsections are
 * a plain list looked up by name. Setting a value turns an attributes-only parameter into a
 * StringConfigurationParameter that keeps its attributes. ToXml writes an empty element for a
 * parameter with no value, and FromXml reads that back as attributes-only, so both kinds survive a
 * save and reload.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace TrackIt.Core.Configuration
{
    /// <summary>
    /// A named section holding subsections and named parameters, each kept in its stored order.
    /// Stored as &lt;section name="..."&gt; with &lt;parameter name="..."&gt; and &lt;section&gt; children.
    /// </summary>
    public class ConfigurationSection
    {
        private const string SectionElement = "section";
        private const string ParameterElement = "parameter";
        private const string NameAttribute = "name";

        private readonly List<ConfigurationSection> _subsections = new List<ConfigurationSection>();
        private readonly OrderedDictionary<string, ConfigurationParameter> _parameters = new OrderedDictionary<string, ConfigurationParameter>();

        public ConfigurationSection(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Returns the named subsection, or null when there is none.
        /// </summary>
        public ConfigurationSection GetSubsection(string name)
        {
            // Names compare ordinally and case-sensitively. If the list holds two subsections of
            // one name, as FromXml can produce, the first is returned.
            return _subsections.FirstOrDefault(section => section.Name == name);
        }

        /// <summary>
        /// Adds the section, or replaces the subsection of the same name in its place.
        /// </summary>
        public void SetSubsection(ConfigurationSection section)
        {
            int index = _subsections.FindIndex(existing => existing.Name == section.Name);
            if (index < 0)
            {
                _subsections.Add(section);
            }
            else
            {
                // Replacing in place keeps the subsection's position in the saved order.
                _subsections[index] = section;
            }
        }

        /// <summary>
        /// The parameters by name, in stored order; a parameter that holds a value is a
        /// StringConfigurationParameter.
        /// </summary>
        public OrderedDictionary<string, ConfigurationParameter> GetParameters()
        {
            // A new dictionary is built, so adding or removing entries in the result leaves this
            // section unchanged, while the parameter objects in it are the section's own.
            return new OrderedDictionary<string, ConfigurationParameter>(_parameters);
        }

        /// <summary>
        /// Returns the value of the named parameter, or null when it is absent or holds no value.
        /// </summary>
        public string GetStringParameterValue(string name)
        {
            ConfigurationParameter parameter;
            // An absent name leaves parameter null, which then falls through to a null result.
            _parameters.TryGetValue(name, out parameter);
            var stringParameter = parameter as StringConfigurationParameter;
            return stringParameter == null ? null : stringParameter.Value;
        }

        public void SetParameterValue(string name, string value)
        {
            ConfigurationParameter parameter;
            _parameters.TryGetValue(name, out parameter);
            var stringParameter = parameter as StringConfigurationParameter;
            if (stringParameter == null)
            {
                // Assigning to an existing key of the ordered dictionary replaces the value where
                // it stands, so the parameter keeps its position.
                stringParameter = new StringConfigurationParameter(name, parameter);
                _parameters[name] = stringParameter;
            }
            stringParameter.Value = value;
        }

        public void SetParameterAttributeValue(string name, string attributeName, string attributeValue)
        {
            ConfigurationParameter parameter;
            if (!_parameters.TryGetValue(name, out parameter))
            {
                // An existing StringConfigurationParameter is kept as it is, so setting an
                // attribute never drops its value.
                parameter = new ConfigurationParameter(name);
                _parameters[name] = parameter;
            }
            parameter.Attributes[attributeName] = attributeValue;
        }

        public void DeleteParameter(string name)
        {
            _parameters.Remove(name);
        }

        public void DeleteAllParameters()
        {
            _parameters.Clear();
        }

        internal XElement ToXml()
        {
            // All parameters are written before all subsections, whatever their order in the file
            // that was read.
            var element = new XElement(SectionElement, new XAttribute(NameAttribute, Name));
            foreach (ConfigurationParameter parameter in _parameters.Values)
            {
                var parameterElement = new XElement(ParameterElement, new XAttribute(NameAttribute, parameter.Name));
                foreach (KeyValuePair<string, string> attribute in parameter.Attributes)
                {
                    // An attribute whose value is null is left out of the element, as
                    // SetAttributeValue removes it.
                    parameterElement.SetAttributeValue(attribute.Key, attribute.Value);
                }
                var stringParameter = parameter as StringConfigurationParameter;
                // A null value gives an empty element that reloads as attributes-only. An empty
                // string gives an element with empty content, which FromXml reads back as a value
                // of "".
                if (stringParameter != null && stringParameter.Value != null)
                {
                    parameterElement.Value = stringParameter.Value;
                }
                element.Add(parameterElement);
            }
            foreach (ConfigurationSection subsection in _subsections)
            {
                element.Add(subsection.ToXml());
            }
            return element;
        }

        internal static ConfigurationSection FromXml(XElement element)
        {
            // A missing name attribute gives a null name rather than an error.
            var section = new ConfigurationSection((string)element.Attribute(NameAttribute));
            foreach (XElement child in element.Elements())
            {
                string name = (string)child.Attribute(NameAttribute);
                // Only elements named section become subsections; every other child element,
                // whatever its name, is read as a parameter.
                if (child.Name == SectionElement)
                {
                    section._subsections.Add(FromXml(child));
                    continue;
                }

                // An element with content holds a value; an empty one only attributes.
                ConfigurationParameter parameter = child.IsEmpty ? new ConfigurationParameter(name) : new StringConfigurationParameter(name, null) { Value = child.Value };
                // The name attribute is skipped here because it is the parameter's key, not one of
                // its attributes.
                foreach (XAttribute attribute in child.Attributes().Where(attribute => attribute.Name != NameAttribute))
                {
                    // Only the local name is kept, so an attribute's namespace is lost.
                    parameter.Attributes[attribute.Name.LocalName] = attribute.Value;
                }
                // A repeated parameter name keeps its first position but takes the later element's
                // content and attributes.
                section._parameters[name] = parameter;
            }
            return section;
        }
    }
}
