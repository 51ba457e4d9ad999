/*
 * Shared base for the directory searchers. It holds the LdapConnection, the search scope and the
 * flags that subclasses read and set, and it declares the events and the search start method they
 * implement. BuildResultItem turns a returned entry into a result with a display name, object
 * classes and, optionally, the raw entry. ReportDirectoryError writes a search failure to the
 * system log with the request's DN and filter.
 */
using System;
using System.DirectoryServices.Protocols;
using TrackIt.Core.BOM.SystemLog;
using TrackIt.Core.SystemLog;
using TrackIt.Utility.Common;


namespace TrackIt.Core.DirectoryImporter
{
    public abstract class DirectoryAsyncSearcherBase : IDisposable
    {
        #region Properties / Members

        /// <summary>
        /// Metadata ids passed to SystemLogHelper.Create for the error message and its details.
        /// </summary>
        private const int DirectorySearchErrorMetadataId = 7118;
        private const int DirectorySearchErrorDetailsMetadataId = 7119;
        protected LdapConnection _connect;

        #endregion



        #region Constructor / Destructor

        protected DirectoryAsyncSearcherBase(LdapConnection connection)
        {
            // OneLevel returns only the direct children of the base DN unless the caller widens
            // the scope.
            SearchScope = SearchScope.OneLevel;
            _connect = connection;
            // AutoBind makes the connection bind on its first request, so callers need not bind
            // before searching.
            _connect.AutoBind = true;
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Set by subclasses in their callbacks; true marks a failed search that raised a null page
        /// and no SearchCompleted.
        /// </summary>
        public bool SearchFailed { get; protected set; }
        /// <summary>
        /// When true, BuildResultItem attaches the raw SearchResultEntry to each result.
        /// </summary>
        public bool ShouldIncludeSearchResultEntry { get; set; }
        public SearchScope SearchScope { get; set; }

        public abstract event EventHandler<DirectoryAsyncEventArgs> SearchCompleted;
        public abstract event EventHandler<DirectoryAsyncEventArgs> PageCompleted;
        public abstract event EventHandler<DirectoryResultProcessArgs> SingleResultProcessed;

        public abstract IAsyncResult BeginPagedSearch(string baseDN, string filter, string[] attribs, int pageSize, DirectoryAsyncSearchInfo info);

        protected DirectoryAsyncSearchResult BuildResultItem(SearchResultEntry entry, string baseDN)
        {
            DirectoryAttribute cnAttr = entry.Attributes[DirectoryImporterConstants.PropertyNameObjectName];
            string dn = entry.DistinguishedName;
            string name = dn;

            // The first value of the name attribute wins; otherwise the name is derived from the
            // DN.
            if (cnAttr != null && cnAttr.Count > 0)
            {
                name = cnAttr[0].ToString();
            }
            else
            {
                int baseDNIndex = -1;
                if (!string.IsNullOrEmpty(baseDN))
                {
                    // The search is case-insensitive. For dn "CN=Ann,OU=Staff,DC=ex,DC=com" and
                    // base "OU=Staff,DC=ex,DC=com" the index is 7; an index of 0 (the dn is the
                    // base itself) leaves the name untrimmed.
                    baseDNIndex = name.IndexOf(baseDN, StringComparison.InvariantCultureIgnoreCase);
                }
                if (baseDNIndex > 0)
                {
                    // Subtracting 1 drops the comma before the base DN, so the example becomes
                    // "CN=Ann".
                    name = name.Substring(0, baseDNIndex - 1);
                }
                if (ValueUtility.IsNotEmptyOrNullString(name))
                {
                    // The limit of 2 cuts only at the first '=', so "CN=Ann" yields "Ann" and any
                    // '=' later in the value stays.
                    string[] nameParts = name.Split(new char[] { '=' }, 2);

                    if (nameParts.Length > 1)
                    {
                        name = StringUtility.Unescape(nameParts[nameParts.Length - 1]);
                    }
                }
            }

            DirectoryAsyncSearchResult result = new DirectoryAsyncSearchResult(name, dn);

            DirectoryAttribute objClassAttr = entry.Attributes[DirectoryImporterConstants.PropertyNameObjectClass];
            if (objClassAttr != null && objClassAttr.Count > 0)
            {
                // GetValues(typeof(string)) returns every objectClass value as a string.
                result.Class = (string[]) objClassAttr.GetValues(typeof (string));
            }

            if (ShouldIncludeSearchResultEntry)
            {
                result.SearchResultEntry = entry;
            }

            return result;
        }

        protected void ReportDirectoryError(string exceptionMessage, DirectoryAsyncSearchInfo info)
        {
            // Reads info.Request, so it must be called only after BeginPagedSearch has set the
            // request.
            SystemLogHelper.Create(Context.LDAPSource, EventType.Error, DirectorySearchErrorMetadataId,
                                   DirectorySearchErrorDetailsMetadataId, info.Request.DistinguishedName,
                                   info.Request.Filter.ToString(),
                                   exceptionMessage);
        }

        #endregion

        #region Implementation of IDisposable

        /// <summary>
        /// The base class has nothing to release; DirectoryAsyncSearcher overrides this to abort
        /// its pending requests.
        /// </summary>
        public virtual void Dispose()
        {
            
        }

        #endregion
    }
}
