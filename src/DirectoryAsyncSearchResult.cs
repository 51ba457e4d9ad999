/*
 * Describes one directory entry found by a search: a display name, its distinguished name as Path,
 * its object classes and, optionally, the raw entry.
 */
using System.DirectoryServices.Protocols;

namespace TrackIt.Core.DirectoryImporter
{
    public class DirectoryAsyncSearchResult
    {

        #region Constructor / Destructor

        public DirectoryAsyncSearchResult(string name, string path)
        {
            Name = name;
            Path = path;
            // BuildResultItem sets Class only when the entry has object classes, and sets
            // SearchResultEntry only when ShouldIncludeSearchResultEntry is set.
            Class = null;
            SearchResultEntry = null;
        }

        #endregion Constructor / Destructor

        #region Implementation of DirectoryAsyncSearchResult

        public string Name { get; set; }
        public string Path { get; set; }
        public string[] Class { get; set; }
        public SearchResultEntry SearchResultEntry { get; set; }

        #endregion
    }
}
