/*
 * Holds the caller's state object and the LDAP request for one search; it is passed as the async
 * state, and BeginPagedSearch fills in Request.
 */
using System.DirectoryServices.Protocols;

namespace TrackIt.Core.DirectoryImporter
{
    public class DirectoryAsyncSearchInfo
    {
        #region Constructor/Destructor

        public DirectoryAsyncSearchInfo(object searchState)
        {
            SearchState = searchState;
            // Request stays null until a searcher's BeginPagedSearch sets it.
            Request = null;
        }

        public DirectoryAsyncSearchInfo(object node, SearchRequest request)
        {
            SearchState = node;
            Request = request;
        }

        #endregion

        #region Implementation

        public object SearchState { get; set; }

        public SearchRequest Request { get; set; }

        #endregion
    }
}
