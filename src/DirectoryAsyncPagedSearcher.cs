/*
 * Runs an LDAP search one page at a time over the shared connection. BeginPagedSearch attaches a
 * page control, stores the request on the info object and starts an async send whose callback is
 * InternalCallback. Each callback passes the page's entries to ProcessResponse, which builds
 * result items, lets SingleResultProcessed filter them and raises PageCompleted. NextPage then
 * copies the server's cookie into the same request and sends it again, until an empty cookie
 * raises SearchCompleted. The info object travels as the async state and carries the request
 * between calls. SearchFailed is set true only for directory operation errors other than
 * NoSuchObject, which end with a null page and no SearchCompleted.
 */
using System;
using System.Collections;
using System.DirectoryServices.Protocols;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Core.DirectoryImporter
{
    public class DirectoryAsyncPagedSearcher : DirectoryAsyncSearcherBase
    {
        #region Construstor / Destructor

        public DirectoryAsyncPagedSearcher(LdapConnection connection) : base(connection)
        {
        }

        #endregion

        #region Implementation

        public override event EventHandler<DirectoryAsyncEventArgs> SearchCompleted;
        public override event EventHandler<DirectoryAsyncEventArgs> PageCompleted;
        public override event EventHandler<DirectoryResultProcessArgs> SingleResultProcessed;

        public override IAsyncResult BeginPagedSearch(string baseDN, string filter, string[] attribs, int pageSize, DirectoryAsyncSearchInfo info)
        {
            // SearchScope comes from the base class, which defaults it to OneLevel.
            SearchRequest request = new SearchRequest(baseDN, filter, SearchScope, attribs);

            // Configure paging search request control
            PageResultRequestControl pageRequestControl = new PageResultRequestControl(pageSize);
            // NextPage later finds this same control object in the request and writes the cookie
            // into it, so it must stay in the request's control list.
            request.Controls.Add(pageRequestControl);

            // InternalCallback, NextPage and the error logging read the request back from info,
            // which returns as the async state.
            info.Request = request;

            // With NoPartialResultSupport the callback runs once per page, and EndSendRequest then
            // returns the whole page.
            return _connect.BeginSendRequest(request, PartialResultProcessing.NoPartialResultSupport,
                                             InternalCallback, info);
        }

        private void InternalCallback(IAsyncResult result)
        {
            DirectoryAsyncSearchInfo info = result.AsyncState as DirectoryAsyncSearchInfo;

            try
            {
                // EndSendRequest throws when the operation failed, which moves control to one of
                // the catch blocks below.
                SearchResponse response = _connect.EndSendRequest(result) as SearchResponse;

                // The page is reported before the next page is requested, so PageCompleted
                // handlers receive pages one after another.
                ProcessResponse(response.Entries, info);

                foreach (DirectoryControl control in response.Controls)
                {
                    if (control is PageResultResponseControl)
                    {
                        // The cookie tells the server where the next page starts; the break stops
                        // at the first page response control.
                        NextPage(info, ((PageResultResponseControl) control).Cookie, result);
                        break;
                    }

                }
            }
            catch (DirectoryOperationException exception)
            {
                ResultCode resultCode = exception.Response.ResultCode;

                if (resultCode == ResultCode.NoSuchObject)
                {
                    // A missing base DN is reported to the system log and then ends the search as
                    // complete, not failed, with no page raised.
                    ReportDirectoryError(exception.Message, info);

                    Log.Error("NoSuchObject returned when searching for DN '{0}'. Wrong server ({1})?", info.Request.DistinguishedName, _connect.SessionOptions.HostName);

                    SearchFailed = false;
                    OnSearchComplete(info);
                }
                else
                {
                    Log.Warn(exception, "Error [{0}] when performing AsyncPagedSearch on DN='{1}', Filter='{2}'. Will restart search", exception.Message, info.Request.DistinguishedName, info.Request.Filter);
                    // Other directory errors flag the search as failed and raise a single null
                    // page; SearchCompleted is not raised on this path.
                    SearchFailed = true;
                    ProcessResponse(null, info);
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error [{0}] when performing AsyncPagedSearch on DN='{1}', Filter='{2}'. Will give up", exception.Message, info.Request.DistinguishedName, info.Request.Filter);
                // Any other exception also ends the search as complete, with SearchFailed cleared.
                SearchFailed = false;
                OnSearchComplete(info);
            }
        }

        /// <summary>
        /// Does nothing when PageCompleted has no handler, so SingleResultProcessed is not raised
        /// either; a null collection yields a null page, which signals a failure.
        /// </summary>
        private void ProcessResponse(ReadOnlyCollectionBase coll, DirectoryAsyncSearchInfo info)
        {
            if (PageCompleted != null)
            {
                DirectoryAsyncSearchResultCollection results = null;

                if (coll != null)
                {
                    results = new DirectoryAsyncSearchResultCollection();

                    string originalRequestBaseDN = info.Request.DistinguishedName;
                    foreach (SearchResultEntry entry in coll)
                    {
                        DirectoryAsyncSearchResult result = BuildResultItem(entry, originalRequestBaseDN);

                        // Without a SingleResultProcessed handler every entry is kept; with one,
                        // the handler must set ShouldIncludeInResults to true, since it starts
                        // false. With 3 entries and a handler that keeps 1, the page holds 1
                        // result.
                        bool addResult = true;
                        if (SingleResultProcessed != null)
                        {
                            DirectoryResultProcessArgs resultArgs = new DirectoryResultProcessArgs(result);
                            SingleResultProcessed(this, resultArgs);

                            addResult = resultArgs.ShouldIncludeInResults;
                        }
                        if (addResult)
                        {
                            results.Add(result);
                        }
                    }
                }
                
                PageCompleted(this, new DirectoryAsyncEventArgs(results, info));
            }
        }

        private void NextPage(DirectoryAsyncSearchInfo info, byte[] cookie, IAsyncResult result)
        {
            SearchRequest request = info.Request;

            // A null or empty cookie means the server has no further pages; this is the normal way
            // the paged search reaches SearchCompleted.
            if (cookie == null || cookie.Length == 0)
            {
                OnSearchComplete(info);
                return;
            }

            // The existing control is updated in place, so the resent request resumes after the
            // page just processed.
            foreach (DirectoryControl control in request.Controls)
            {
                if (control is PageResultRequestControl)
                {
                    ((PageResultRequestControl)control).Cookie = cookie;
                    break;
                }
            }

            // Reuses the same request and info, so every page goes through the same callback path.
            _connect.BeginSendRequest(request, PartialResultProcessing.NoPartialResultSupport, InternalCallback, info);
        }

        private void OnSearchComplete(DirectoryAsyncSearchInfo info)
        {
            if (SearchCompleted != null)
            {
                // Completion carries no results, because each page was already delivered through
                // PageCompleted.
                SearchCompleted(this, new DirectoryAsyncEventArgs(null, info));
            }

        }

        #endregion
    }
}
