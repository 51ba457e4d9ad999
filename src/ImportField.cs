/*
 * Describes how one record column maps to directory attributes: a main name and a fallback, a
 * default value, and flags for key use, visibility, enabled mapping and use on creation. Copies
 * carry every property over. Equality and the hash are built from all properties except
 * IsMappingValid, and null or empty strings count as the same value.
 */
using System;
using TrackIt.Utility.Common;

namespace TrackIt.Core.DirectoryImporter
{
    [Serializable]
    public class ImportField : IEquatable<ImportField>
    {
        public string FieldName { get; set; }
        public int MetadataId { get; set; }
        public string ColumnName { get; set; }
        public string ExternalName { get; set; }
        public string ExternalNameFallback { get; set; }
        public bool IsKeyField { get; set; }
        public string DefaultValue { get; set; }
        public bool IsMappingEnabled { get; set; }
        public bool IsVisible { get; set; }
        public bool IsMappingValid { get; set; }
        public bool UseOnCreation { get; set; }

        /// <summary>
        /// IsMappingValid has no parameter and always starts true; the constructor leaves it to
        /// later checks to clear it.
        /// </summary>
        public ImportField(string fieldName, string columnName, string externalName, string externalNameFallback, string defaultValue, bool isKeyField, bool isMappingEnabled, bool isVisible, bool useOnCreation, int metadataId)
        {
            FieldName = fieldName;
            DefaultValue = defaultValue;
            ExternalName = externalName;
            ExternalNameFallback = externalNameFallback;
            IsKeyField = isKeyField;
            IsMappingEnabled = isMappingEnabled;
            ColumnName = columnName;
            MetadataId = metadataId;
            IsVisible = isVisible;
            UseOnCreation = useOnCreation;
            IsMappingValid = true;
        }

        public object Clone()
        {
            return Clone(false);
        }

        /// <summary>
        /// Copies every property, including IsMappingValid; all of them are strings, ints or bools,
        /// so the copy shares no mutable state with the source.
        /// </summary>
        public object Clone(bool deepClone)
        {
            return new ImportField(FieldName, ColumnName, ExternalName, ExternalNameFallback, DefaultValue, IsKeyField, IsMappingEnabled, IsVisible, UseOnCreation, MetadataId)
            {
                IsMappingValid = IsMappingValid
            };
        }

        public object Clone(bool deepClone, bool clearId)
        {
            // Forwards to the plain copy.
            return Clone(false);
        }

        #region IEquatable<ImportField>

        public bool Equals(ImportField obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Two distinct instances count as equal when their hash codes match.
            return GetHashCode() == obj.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact type match is required, so an instance of a derived type never equals an
            // ImportField.
            if (obj.GetType() != typeof(ImportField)) return false;
            return Equals((ImportField)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each step multiplies the running hash by 397 and XORs in the next member;
                // unchecked lets the multiplication wrap on overflow instead of throwing.
                var hashCode = (ColumnName.IsEmptyOrNullString() ? 0 : ColumnName.GetHashCode());
                hashCode = (hashCode * 397) ^ (DefaultValue.IsEmptyOrNullString() ? 0 : DefaultValue.GetHashCode());
                hashCode = (hashCode * 397) ^ (ExternalName.IsEmptyOrNullString() ? 0 : ExternalName.GetHashCode());
                hashCode = (hashCode * 397) ^ (ExternalNameFallback.IsEmptyOrNullString() ? 0 : ExternalNameFallback.GetHashCode());
                hashCode = (hashCode * 397) ^ (FieldName.IsEmptyOrNullString() ? 0 : FieldName.GetHashCode());
                hashCode = (hashCode * 397) ^ IsKeyField.GetHashCode();
                hashCode = (hashCode * 397) ^ IsMappingEnabled.GetHashCode();
                hashCode = (hashCode * 397) ^ IsVisible.GetHashCode();
                hashCode = (hashCode * 397) ^ MetadataId;
                hashCode = (hashCode * 397) ^ UseOnCreation.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(ImportField left, ImportField right)
        {
            // Static object.Equals handles null on either side, then calls the virtual Equals
            // override.
            return Equals(left, right);
        }

        public static bool operator !=(ImportField left, ImportField right)
        {
            return !Equals(left, right);
        }

        public override string ToString()
        {
            return string.Format("FieldName: {0}, ColumnName: {1}, ExternalName: {2}, IsKeyField: {3}, IsMappingEnabled: {4}, IsMappingValid: {5}", FieldName, ColumnName, ExternalName, IsKeyField, IsMappingEnabled, IsMappingValid);
        }

        #endregion
    }
}
