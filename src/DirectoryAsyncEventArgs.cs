/*
 * Carries one page of search results, or null for a completion or a failed response, with the
 * search info object the caller passed when the search began.
 */
using System;

namespace TrackIt.Core.DirectoryImporter
{
    public class DirectoryAsyncEventArgs : EventArgs
    {
        #region Constructor / Destructor

        public DirectoryAsyncEventArgs(DirectoryAsyncSearchResultCollection coll, DirectoryAsyncSearchInfo info)
        {
            SearchResults = coll;
            SearchInfo = info;
        }

        #endregion

        #region Implementation of DirectoryAsyncEventArgs

        public DirectoryAsyncSearchInfo SearchInfo { get; set; }
        public DirectoryAsyncSearchResultCollection SearchResults { get; set; }

        #endregion
    }
}
