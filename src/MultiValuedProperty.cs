/*
 * Holds one named directory attribute and its list of string values. Reading a value by index
 * returns null instead of throwing when the index is past the end.
 */
using TrackIt.Utility.Common;

namespace TrackIt.Core.DirectoryImporter
{
    public class MultiValuedProperty
    {
        public MultiValuedProperty()
        {
            Values = new StringList();
        }

        public MultiValuedProperty(string name)
        {
            Name = name;
            Values = new StringList();
        }

        public StringList Values
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set; 
        }

        public string this[int index]
        {
            get
            {
                // Only the upper bound is checked, so an index past the end returns null rather
                // than throwing.
                if (index < Values.Count)
                {
                    return Values[index];
                }

                return null;
            }
        }

        public override string ToString()
        {
            // Shows the first value, which is null when the list is empty.
            return string.Format("Name: {0}, First Value: {1}, Count: {2}", Name, this[0], Values.Count);
        }
    }
}
