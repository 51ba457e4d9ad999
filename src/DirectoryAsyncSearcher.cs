/*
 * Runs one unpaged LDAP search and asks the connection for partial results, so InternalCallback
 * may run several times for a single request. Each call passes the entries received so far to
 * ProcessResponse, which filters them through SingleResultProcessed and raises PageCompleted.
 * SearchCompleted follows when the async result reports completion and no failure is flagged.
 * Every request the searcher starts is kept in _results, so Dispose can abort the ones still
 * running. Errors are logged and written to the system log, then reported as a null page.
 */
using System;
using System.Collections;
using System.DirectoryServices.Protocols;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Core.DirectoryImporter
{
    public class DirectoryAsyncSearcher : DirectoryAsyncSearcherBase
    {
        #region Properties / Members

        /// <summary>
        /// Compared with LdapException.ErrorCode to tell a client-side timeout apart from other
        /// LDAP errors.
        /// </summary>
        private const int ClientTimeoutCode = (int)LdapError.TimeOut;
        /// <summary>
        /// Holds every IAsyncResult this searcher starts; entries are never removed, so Dispose
        /// walks all of them and skips the finished ones.
        /// </summary>
        private readonly ArrayList _results;

        #endregion

        #region Constructor / Destructor

        public DirectoryAsyncSearcher(LdapConnection connection) : base(connection)
        {
            _results = new ArrayList();
        }

        #endregion

        #region Implementation

        public override IAsyncResult BeginPagedSearch(string baseDN, string filter, string[] attribs, int pageSize,
                                                      DirectoryAsyncSearchInfo info)
        {
            SearchRequest request = new SearchRequest(baseDN, filter, SearchScope, attribs);

            // The server may spend up to 12 hours on the search, while the client waits up to one
            // day for the request.
            request.TimeLimit = new TimeSpan(12, 0, 0);

            info.Request = request;

            // ReturnPartialResultsAndNotifyCallback makes the connection call InternalCallback as
            // entries arrive, not only once at the end.
            IAsyncResult result = _connect.BeginSendRequest(request, TimeSpan.FromDays(1),
                                                            PartialResultProcessing.ReturnPartialResultsAndNotifyCallback,
                                                            InternalCallback, info);

            _results.Add(result);

            return result;
        }

        public override event EventHandler<DirectoryAsyncEventArgs> PageCompleted;
        public override event EventHandler<DirectoryAsyncEventArgs> SearchCompleted;
        public override event EventHandler<DirectoryResultProcessArgs> SingleResultProcessed;

        private void InternalCallback(IAsyncResult result)
        {
            DirectoryAsyncSearchInfo info = result.AsyncState as DirectoryAsyncSearchInfo;
            ReadOnlyCollectionBase response = null;
            try
            {
                // GetPartialResults returns entries that have arrived for this request; it throws
                // when the request has failed, and control moves to a catch block below.
                response = _connect.GetPartialResults(result);
                // Results that arrive clear the failure of an earlier search on this searcher, which
                // would otherwise hold back this search's completion.
                SearchFailed = false;
            }
            catch (LdapException exception)
            {
                ReportDirectoryError(exception.Message, info);

                // Only a client timeout adds an application log entry here; every LDAP error is
                // still written to the system log above.
                if (exception.ErrorCode == ClientTimeoutCode)
                {
                    Log.Error(exception, "AsyncSearch timeout. DN: {0}, Filter: {1}", info.Request.DistinguishedName, info.Request.Filter);
                }

                // LDAP errors never flag the search as failed, so the completion check below can
                // still raise SearchCompleted.
                SearchFailed = false;
            }
            catch (DirectoryOperationException exception)
            {
                ReportDirectoryError(exception.Message, info);

                ResultCode resultCode = exception.Response.ResultCode;

                // OperationsError is treated as final: it is logged and does not flag the search
                // as failed.
                if (resultCode == ResultCode.OperationsError)
                {
                    Log.Error("OperationsError returned when searching for DN='{0}', Filter='{1}'", info.Request.DistinguishedName, info.Request.Filter);

                    SearchFailed = false;
                }
                else
                {
                    Log.Warn(exception, "Error [{0}] when performing AsyncSearch on DN='{1}', Filter='{2}'. Will restart search", exception.Message, info.Request.DistinguishedName, info.Request.Filter);
                    // Any other directory error flags failure, which blocks SearchCompleted in the
                    // check below.
                    SearchFailed = true;
                }
                // The common path below reports the failure with one null page.
            }
            catch (Exception exception)
            {
                ReportDirectoryError(exception.Message, info);

                Log.Error(exception, "AsyncSearch exception. DN: {0}, Filter: {1}", info.Request.DistinguishedName, info.Request.Filter);

                SearchFailed = false;
            }

            // After any exception response is still null, so ProcessResponse raises PageCompleted
            // with null results.
            ProcessResponse(response, info);

            // Completion needs both a cleared failure flag and a finished async result, so a
            // callback made before the request finishes raises a page but no completion.
            if (!SearchFailed && result.IsCompleted)
            {
                OnComplete(info);
            }
        }

        /// <summary>
        /// Does nothing without a PageCompleted handler; a null collection produces a null page.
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

                        // An entry is kept only if no SingleResultProcessed handler is attached,
                        // or if the handler set ShouldIncludeInResults to true.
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

        private void OnComplete(DirectoryAsyncSearchInfo info)
        {
            if (SearchCompleted != null)
            {
                // Completion carries no results, because the entries were already delivered as
                // pages.
                SearchCompleted(this, new DirectoryAsyncEventArgs(null, info));
            }

        }

        /// <summary>
        /// This aborts the requests that have not finished yet.
        /// </summary>
        public override void Dispose()
        {
            if (_connect != null)
            {
                // Only unfinished requests are aborted; the connection itself is not disposed
                // here.
                foreach(IAsyncResult result in _results)
                {
                    if (!result.IsCompleted)
                    {
                        _connect.Abort(result);
                    }
                }
            }
        }

        #endregion
    }
}
