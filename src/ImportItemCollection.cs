/*
 * Sorts import items by license allocation, with null items placed first and the rest from highest
 * to lowest allocation value.
 */
using System;
using System.Collections.Generic;

namespace TrackIt.Core.DirectoryImporter
{
    [Serializable]
    public class ImportItemCollection : List<ImportItem>
    {
        public void Sort()
        {
            Sort(new ImportItemComparer());
        }
    }

    public class ImportItemComparer : IComparer<ImportItem>
    {
        public int Compare(ImportItem x, ImportItem y)
        {
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            if (y == null) return 1;
            // Negating CompareTo reverses the enum's ascending order.
            return -x.LicenseAllocation.CompareTo(y.LicenseAllocation); //Sorted Highest to Lowest
        }
    }
}
