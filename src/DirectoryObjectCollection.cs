/*
 * Extends the list of directory objects with a sort on a field name and its fallback. The comparer
 * builds each object's value from the name, or from the fallback when that is empty, and orders
 * the values as strings, placing null objects and null values first.
 */
using System.Collections.Generic;

namespace TrackIt.Core.DirectoryImporter
{
    public class DirectoryObjectCollection : List<DirectoryObject>
    {
        public DirectoryObjectCollection()
        {
            
        }

        public DirectoryObjectCollection(IEnumerable<DirectoryObject> collection):base(collection)
        {
            
        }

        public void Sort(string sortByProperty, string sortByFallbackProperty)
        {
            // The names go through GetFieldValue, so '+' joins and bracketed literals work as sort
            // keys too.
            Sort(new DirectoryObjectComparer(sortByProperty, sortByFallbackProperty));
        }
    }

    internal class DirectoryObjectComparer : IComparer<DirectoryObject>
    {
        public string PropertyToCompare { get; set; }
        public string PropertyToCompareFallback { get; set; }

        public DirectoryObjectComparer(string propertyToCompare, string propertyToCompareFallback)
        {
            PropertyToCompare = propertyToCompare;
            PropertyToCompareFallback = propertyToCompareFallback;
        }

        public int Compare(DirectoryObject x, DirectoryObject y)
        {
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            if (y == null) return 1;
            // Falls back per object, so one object may be ordered by the main property and another
            // by the fallback.
            string valueX = x.GetFieldValue(PropertyToCompare) ?? x.GetFieldValue(PropertyToCompareFallback);
            string valueY = y.GetFieldValue(PropertyToCompare) ?? y.GetFieldValue(PropertyToCompareFallback);
            // string.Compare treats null as less than any string, so objects with no value sort to
            // the front; it compares by the current culture.
            return string.Compare(valueX, valueY);
        }
    }
}
