/*
 * Holds one directory entry as named multi-valued properties and builds import field values from
 * them. A field name may join several parts with '+'. Each part is either a property name, read as
 * its first value under a lowercase key, or bracketed literal text. When the main name yields
 * nothing, the field's fallback name is tried.
 */
using System.Collections.Generic;
using System.Text;

namespace TrackIt.Core.DirectoryImporter
{
    public class DirectoryObject
    {
        /// <summary>
        /// Keyed by property name; the lookup in GetObjectPropertyValue lowercases the name, so
        /// entries must be stored under lowercase keys to be found that way.
        /// </summary>
        private readonly Dictionary<string, MultiValuedProperty> _properties;

        public DirectoryObject(ItemType itemType)
        {
            _properties = new Dictionary<string, MultiValuedProperty>();
            ItemType = itemType;
        }

        public string Path { get; set; }
        public bool IsDisabled { get; set; }
        public LicenseAllocationType LicenseAllocation { get; set; }
        public ItemType ItemType { get; set; }

        /// <summary>
        /// A missing name yields a fresh empty property that is not stored, so a read never throws
        /// and never adds an entry.
        /// </summary>
        public MultiValuedProperty this[string propertyName]
        {
            get
            {
                MultiValuedProperty mvProp;
                if (!_properties.TryGetValue(propertyName, out mvProp))
                {
                    mvProp = new MultiValuedProperty();
                }
                return mvProp;
            }
            set { _properties[propertyName] = value; }
        }

        public string GetFieldValue(ImportField importField)
        {
            // A null or empty result from the main name falls through to ExternalNameFallback.
            string fieldValue = GetFieldValue(importField.ExternalName);
            return fieldValue ?? GetFieldValue(importField.ExternalNameFallback);
        }

        public string GetFieldValue(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName)) return null;
            var sb = new StringBuilder();
            // For example "givenname+[ ]+sn" with values "Ann" and "Lee" gives "Ann Lee"; a part
            // with no value adds nothing because Append(null) is a no-op.
            foreach (var s in fieldName.Split('+'))
            {
                sb.Append(GetObjectPropertyValue(s));
            }

            string fieldValue = sb.ToString();
            // An empty concatenation is returned as null, so callers using ?? move on to their
            // fallback.
            if (!string.IsNullOrEmpty(fieldValue)) return fieldValue;
            return null;
        }

        public void AddProperty(MultiValuedProperty property)
        {
            // Dictionary.Add throws if a property with the same name is already stored.
            _properties.Add(property.Name, property);
        }

        public bool Contains(string propertyName)
        {
            return _properties.ContainsKey(propertyName);
        }

        private string GetObjectPropertyValue(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName)) return string.Empty;
            propertyName = propertyName.Trim(); //trim of any leading or trailing whitespace.
            if (IsStaticText(propertyName)) return StripStaticDelimiters(propertyName);

            propertyName = propertyName.ToLower(); //must be lowercase to work with dictionary.

            // Index 0 on an empty property returns null rather than throwing.
            return this[propertyName][0]; //legacy directory importer only supported single valued properties.
        }

        private string StripStaticDelimiters(string name)
        {
            // Removes the first and last character, so "[ - ]" gives " - " and "[]" gives an empty
            // string.
            return name.Substring(1, name.Length - 2);
        }

        private bool IsStaticText(string name)
        {
            return name.StartsWith("[") && name.EndsWith("]");
        }

        public override string ToString()
        {
            var debugInfo = new StringBuilder("Properties: \n");
            foreach (var kvp in _properties)
            {
                debugInfo.AppendFormat("{0}: {1}", kvp.Key, kvp.Value);
            }

            // The arguments are positional, so the property dump {0} is printed last even though
            // it is passed first.
            return string.Format("Path: {1}, IsDisabled: {2}, LicenseAllocation: {3}, ItemType: {4}, {0}", debugInfo, Path, IsDisabled, LicenseAllocation, ItemType);
        }
    }
}
