/*
 * Event data for SingleResultProcessed about one built result. A handler sets
 * ShouldIncludeInResults to true to keep the result in the page; it starts false.
 */
using System;

namespace TrackIt.Core.DirectoryImporter
{
    public class DirectoryResultProcessArgs : EventArgs
    {
        #region Constructor / Destructor

        public DirectoryResultProcessArgs(DirectoryAsyncSearchResult searchResult)
        {
            SearchResult = searchResult;
            ShouldIncludeInResults = false;
        }

        #endregion

        #region Implementation

        public DirectoryAsyncSearchResult SearchResult { get; set; }

        public bool ShouldIncludeInResults { get; set; }

        #endregion

    }
}
