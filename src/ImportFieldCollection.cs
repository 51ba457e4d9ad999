/*
 * Keeps a list of import field mappings with a property-by-property copy, a lookup by column name
 * and a one-way equality test. The test uses ImportField's == operator, which relies on the
 * field's property-based equality.
 */
using System;
using System.Collections.Generic;

namespace TrackIt.Core.DirectoryImporter
{
    [Serializable]
    public class ImportFieldCollection : List<ImportField>, IEquatable<ImportFieldCollection>
    {
        public object Clone()
        {
            return Clone(false);
        }

        public object Clone(bool deepClone)
        {
            // Each element is copied through ImportField.Clone, so editing a field in the copy
            // leaves the original list untouched.
            var clone = new ImportFieldCollection();

            foreach (var field in this)
            {
                clone.Add((ImportField)field.Clone(deepClone));
            }

            return clone;
        }

        public ImportField GetImportFieldByColumnName(string columnName)
        {
            foreach (var field in this)
            {
                // Uses ordinal, case-sensitive string equality and returns the first match, or
                // null when no column matches.
                if (field.ColumnName == columnName) return field;
            }

            return null;
        }
        
        #region IEquatable

        public bool Equals(ImportFieldCollection other)
        {
            if (other == null)
            {
                return false;
            }
            // Returns true when every field here has an equal field somewhere in other. Extra
            // fields in other, counts and order are not compared, so an empty list equals any
            // non-null list.
            foreach (var importField in this)
            {
                bool found = false;
                foreach (var otherImportField in other)
                {
                    if (importField == otherImportField)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    return false;
                }
            }

            return true;
        }
        #endregion
    }
}
