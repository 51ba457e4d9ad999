/*
 * Runs LDAP searches for an import consumer, and supplies static helpers for path parsing and
 * escaping, filter building, connection and entry creation, domain controller lookup and location
 * testing. BeginSearch puts the initial search state at the head of a subgroup queue and starts a
 * searcher. Searcher events come back through OnPageCompleted, OnResultProcessed and
 * OnSearchCompleted, which pass work on to the consumer. Results the consumer rejects can add
 * subgroups to the queue. Each finished search takes the next queued subgroup and searches again,
 * and the consumer's completion handler runs once the queue is used up. A failed searcher makes
 * RestartSearch move to the next searcher level and retry.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Core.DirectoryImporter
{
    public class DirectorySearchHelper : IDisposable
    {
        // see WINERROR.H
        private const int ADAuthenticationErrorCode = unchecked((int)0x8007202A);

        /// <summary>
        /// Receives pages, results and completion, and supplies the connection, directory location,
        /// item filters and search bases.
        /// </summary>
        private readonly IAsyncSearchConsumer _consumer;

        /// <summary>
        /// _attribs, _baseDN, _filter, _pageSize and _info hold the current search parameters.
        /// StartSearch reuses them on every restart, and OnSearchCompleted changes only _filter and
        /// _baseDN when it moves to another subgroup.
        /// </summary>
        private string[] _attribs;
        private string _baseDN;
        private string _filter;

        private DirectoryAsyncSearchInfo _info;

        private int _pageSize;

        /// <summary>
        /// The searcher that is running now. Its event handlers are attached in CreateSearcher and
        /// removed in ReleaseResources.
        /// </summary>
        private DirectoryAsyncSearcherBase _searcher;
        /// <summary>
        /// Chooses which searcher CreateSearcher builds. RestartSearch increments it after a
        /// failure.
        /// </summary>
        private SearcherLevel _searcherLevel;

        /// <summary>
        /// Queue of groups to search. Item 0 is the initial search state, and _subgroupIndex points
        /// at the next item not yet searched.
        /// </summary>
        protected ImportItemCollection _subgroups;
        private int _subgroupIndex;

        private bool _isDisposed;

        [DllImport("Netapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int DsGetDcName([MarshalAs(UnmanagedType.LPTStr)] string ComputerName, [MarshalAs(UnmanagedType.LPTStr)] string DomainName, [In] Guid DomainGuid, [MarshalAs(UnmanagedType.LPTStr)] string SiteName, int Flags, out IntPtr pDOMAIN_CONTROLLER_INFO);

        /// <summary>
        /// GetFlatDomainName binds to this overload, because it passes an int 0 for the GUID and
        /// uint flags.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int DsGetDcName([MarshalAs(UnmanagedType.LPTStr)] string ComputerName, [MarshalAs(UnmanagedType.LPTStr)] string DomainName, [In] int DomainGuid, [MarshalAs(UnmanagedType.LPTStr)] string SiteName, uint Flags, out IntPtr pDOMAIN_CONTROLLER_INFO);

        /// <summary>
        /// Frees the buffer that DsGetDcName allocates. GetFlatDomainName calls it in a finally
        /// block.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError = true)]
        private static extern int NetApiBufferFree(IntPtr Buffer);
        
        public DirectoryAsyncSearcherBase Searcher
        {
            // Each read builds a new searcher and overwrites _searcher. The callers therefore
            // release the previous searcher before they read this again, as OnSearchCompleted and
            // RestartSearch do.
            get
            {
                _searcher = CreateSearcher(_consumer.Connection);
                return _searcher;
            }
        }

        public bool ShouldIncludeSearchResultEntry { get; set; }

        public System.DirectoryServices.Protocols.SearchScope SearchScope { get; set; }

        public DirectorySearchHelper(IAsyncSearchConsumer consumer, System.DirectoryServices.Protocols.SearchScope searchScope, bool shouldIncludeSearchResultEntry)
		{
		    _consumer = consumer;
		    SearchScope = searchScope;
		    // Every search starts with the paged searcher. Failures move the level on from here.
		    _searcherLevel = SearcherLevel.AsyncPagedSearch;
		    ShouldIncludeSearchResultEntry = shouldIncludeSearchResultEntry;
		}

		private DirectoryAsyncSearcherBase CreateSearcher(LdapConnection connection)
		{
		    DirectoryAsyncSearcherBase result;

		    // This level is reached only after the paged and plain searchers have both failed.
		    if (_searcherLevel == SearcherLevel.AsyncSearchError)
		    {
                //turn off incremental import for this location
                if (_consumer.DirectoryLocation.IncrementalImport)
                {
                    // Clearing the flag first makes BuildFilter, given a null format, drop the
                    // incremental clause marker. Paging is then retried without it.
                    _consumer.DirectoryLocation.IncrementalImport = false;
                    // The filter is rebuilt from the initial search state, not from the subgroup
                    // that was being searched.
                    _filter = BuildFilter(_consumer.CalculateItemFilter(_info.SearchState as ImportItem), _consumer.DirectoryLocation, null);
                    _searcherLevel = SearcherLevel.AsyncPagedSearch;

                    Log.Warn("Directory {0} doesn't support incremental import. Please turn it off!", _consumer.DirectoryLocation.Location);
                }
            }
            
            switch (_searcherLevel)
            {
                case SearcherLevel.AsyncPagedSearch:
                    result = new DirectoryAsyncPagedSearcher(connection);
                    break;

                case SearcherLevel.AsyncSearch:
                    result = new DirectoryAsyncSearcher(connection);
                    break;

                // Reached when the error level stays in force because incremental import was
                // already off. The consumer still receives an empty completion, so its import does
                // not wait forever.
                default:
                    // it means that error type unknown and there is no available searcher not yet used
                    if (_consumer != null)
                    {
                        _consumer.OnSearchCompleted(null, new DirectoryAsyncEventArgs(
                            new DirectoryAsyncSearchResultCollection(), null));
                    }

                    string consumerType = (_consumer == null) ? "Unknown consumer!" : _consumer.GetType().ToString();
                    Log.Error("Can't create searcher for DN: {0}, filter: {1}, for {2}", _baseDN, _filter, consumerType);
            
                    // StartSearch sees the null and does not start anything.
                    return null;
            }

            // These handlers route searcher events through this helper, so subgroup handling and
            // restarts can step in before the consumer sees the events.
            result.PageCompleted += OnPageCompleted;
            result.SearchCompleted += OnSearchCompleted;
            result.SingleResultProcessed += OnResultProcessed;

            result.ShouldIncludeSearchResultEntry = ShouldIncludeSearchResultEntry;
            result.SearchScope = SearchScope;

            return result;
        }

        ~DirectorySearchHelper()
        {
            // Managed resources are not touched from the finalizer, so the searcher is released
            // only through Dispose().
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    ReleaseResources();
                }
            }

            // The flag is set on every path, so a later Dispose(true) after finalization does
            // nothing.
            _isDisposed = true;
        }

        private void ReleaseResources()
        {
            // Every handler is removed before disposal, so a disposed searcher cannot call back
            // into this helper.
            if (_searcher != null)
            {
                _searcher.PageCompleted -= OnPageCompleted;
                _searcher.SearchCompleted -= OnSearchCompleted;
                _searcher.SingleResultProcessed -= OnResultProcessed;
                
                _searcher.Dispose();
                _searcher = null;
            }
        }

        private void OnSearchCompleted(object sender, DirectoryAsyncEventArgs e)
        {
            // Stops further page and completion events from the finished searcher before the next
            // search is started.
            if (_searcher != null)
            {
                _searcher.PageCompleted -= OnPageCompleted;
                _searcher.SearchCompleted -= OnSearchCompleted;
            }

            // With nothing left in the queue, the finished search is the last one and its
            // completion goes to the consumer. The searcher is kept until Dispose.
            if (!HasNextSubgroup)
            {
                _consumer.OnSearchCompleted(sender, e);
                return;
            }

            ImportItem subgroup = NextSubgroup();

            ReleaseResources();

			// Builds the subgroup's filter with the incremental clause format, so the incremental
			// condition is added only when the location has incremental import on and holds a
			// cookie.
			_filter = BuildFilter( _consumer.CalculateItemFilter(subgroup), _consumer.DirectoryLocation, DirectoryImporterConstants.IncrementalImportClauseFormat);
			_baseDN = _consumer.GetSearchBase(subgroup);

            // _info is unchanged, so OnResultProcessed still judges results against the initial
            // search state.
            StartSearch();
        }

        private void OnPageCompleted(object sender, DirectoryAsyncEventArgs e)
        {
            // A page with no result set is forwarded nowhere. A restart happens only if the
            // sending searcher reports that it failed.
            if (e.SearchResults == null)
            {
                DirectoryAsyncSearcherBase searcher = sender as DirectoryAsyncSearcherBase;
                if (searcher != null && searcher.SearchFailed)
                {
                    RestartSearch();
                }

                return;
            }
            _consumer.OnPageCompleted(sender, e);
        }

        public void BeginSearch(string baseDN, string filter, int pageSize,
            DirectoryAsyncSearchInfo info, string[] attributes)
        {
            _baseDN = baseDN;
            _filter = filter;

            _attribs = attributes;
            _pageSize = pageSize;

            _info = info;

            //subgroups initialization
            if (_subgroups == null)
            {
                _subgroups = new ImportItemCollection();
                _subgroups.Add(info.SearchState as ImportItem);
                // Starts at 1 because item 0 is the search that is starting now.
                _subgroupIndex = 1;
            }

            StartSearch();
        }

        private void StartSearch()
        {
            DirectoryAsyncSearcherBase searcher = Searcher;
            if (searcher != null)
            {
                searcher.BeginPagedSearch(_baseDN, _filter, _attribs, _pageSize, _info);
            }
        }

        private void RestartSearch()
        {
            if (_searcher != null)
            {
                _searcher.PageCompleted -= OnPageCompleted;
                _searcher.SearchCompleted -= OnSearchCompleted;
            }
            // Moves to the next searcher kind. For example, a paged search failure leads to
            // AsyncSearch, and a second failure leads to the error branch in CreateSearcher.
            ++_searcherLevel;
            ReleaseResources();
            // The restarted search uses the same base DN, filter, attributes, page size and search
            // info.
            StartSearch();
        }

        private void OnResultProcessed(object sender, DirectoryResultProcessArgs e)
        {
            ImportItemCollection subGroups;
			// The consumer decides whether this entry goes into the results and can also return
			// nested groups that it found.
			e.ShouldIncludeInResults = _consumer.IncludeSearchResult(_info.SearchState as ImportItem, e.SearchResult, out subGroups);
            // Subgroups are queued only from entries that are left out of the results.
            if (!e.ShouldIncludeInResults && subGroups != null && subGroups.Count > 0)
            {
				foreach (ImportItem item in subGroups)
                {
					AddSubGroup(item);
                }
            }
        }

		private void AddSubGroup(ImportItem importItem)
        {
			// Duplicates are found by exact, case-sensitive FullPath comparison, so a group that
			// is reached twice is searched only once.
			foreach (ImportItem item in _subgroups)
            {
				if (string.Equals(item.FullPath, importItem.FullPath))
                    return;
            }
			_subgroups.Add(importItem);
        }

        // return next subgroup for processing
        protected ImportItem NextSubgroup()
        {
            return HasNextSubgroup ? _subgroups[_subgroupIndex++] : null;
        }

        private bool HasNextSubgroup
        {
            get
            {
                // False before BeginSearch has created the queue, and false once the index has
                // passed the last item.
                return _subgroups != null && _subgroupIndex < _subgroups.Count;
            }
        }

        public static string BuildFilter(string defaultFilter, DirectoryLocation directoryLocation, string incrementalImportFormat)
        {
            string incrementalFilter = null;
            // The clause is built only when incremental import is on and both the format and the
            // cookie are non-empty.
            if (directoryLocation.IncrementalImport && !incrementalImportFormat.IsEmptyOrNullString() && !directoryLocation.IncrementalImportCookie.IsEmptyOrNullString())
            {
                incrementalFilter = string.Format(incrementalImportFormat, directoryLocation.IncrementalImportCookie);
            }
            // A null incrementalFilter makes Replace delete the marker, so the default filter then
            // has no incremental clause.
            return defaultFilter.Replace(DirectoryImporterConstants.IncrementalClauseMarker, incrementalFilter);
        }

        public static DirectoryEntry GetDirectoryEntry(DirectoryLocation directoryLocation)
        {
            return GetDirectoryEntry(directoryLocation.Location, directoryLocation.UserName, directoryLocation.DecryptedPassword);
        }

        public static DirectoryEntry GetDirectoryEntry(string location, string username, string password)
		{
			// An empty location returns null instead of an entry.
			if (location.IsEmptyOrNullString())
				return null;

            // A location without the prefix separator is given the default prefix before it is
            // escaped.
            if (location.IndexOf(DirectoryImporterConstants.PrefixSeparator) == -1)
            {
                location = DirectoryImporterConstants.DefaultLocationPrefix + location;
            }
			location = EscapeDirectoryPath(location);

			// Both branches use AuthenticationTypes.None. The username decides only whether
			// credentials are passed.
			AuthenticationTypes authenticationType = AuthenticationTypes.None;

			if (!username.IsEmptyOrNullString())
            {
                return new DirectoryEntry(location, username, password, authenticationType);
            }
			
                return new DirectoryEntry(location, null, null, authenticationType);
        }

		public static string EscapeDirectoryPath( string path )
		{
			return Regex.Replace( path, @"(?<==.*)/", @"\/" );
		}

		/// <summary>
		/// Unescapes the escaped forward-slash character (/) in the specified LDAP path.
		/// </summary>
		/// <param name="path">The LDAP path to unescape.</param>
		/// <returns>The unescaped LDAP path.</returns>
		public static string UnescapeDirectoryPath(string path)
		{
			// Reverses EscapeDirectoryPath by applying the same rule, that only slashes after an
			// '=' change.
			return Regex.Replace(path, @"(?<==.*)\\/", "/");
		}

        public static void SplitPath(string path, out string rootPath, out string name)
        {
            // An empty or null path returns empty strings for both outputs.
            rootPath = string.Empty;
            name = string.Empty;

			if (path.IsEmptyOrNullString())
				return;

            int pos = path.IndexOf(DirectoryImporterConstants.PrefixSeparator);
            int startIndex = 0;
            // The prefix and separator are skipped only when the separator is found after position
            // 0.
            if (pos > 0)
            {
                startIndex = pos + DirectoryImporterConstants.PrefixSeparator.Length;
            }

			int index = path.IndexOf( '/', startIndex );

			// With no '/' after startIndex, or a '/' at position 0, the rest of the path is the
			// root and name is null. For example, "host:636" gives rootPath "host:636" and name
			// null.
			if( index <= 0 )
			{
				rootPath = path.Substring (startIndex);
				name = null;
				return;
			}

			// For example, "host:636/o=org" gives rootPath "host:636" and name "o=org".
			rootPath = path.Substring( startIndex, index - startIndex );
			name = path.Substring( index + 1 );
        }
        
        public static string GetRootPath(string path)
        {
            string rootPath;
            string name;
            SplitPath(path, out rootPath, out name);
            return rootPath;
        }

        public static int GetPort(string path)
        {
            string rootPath, name;
            SplitPath(path, out rootPath, out name);
            // For example, root "host:636" splits into "host" and "636", which gives 636. A part
            // that does not parse makes TryParse return 0, so the default port is not used in that
            // case.
            string[] directoryPathParts = rootPath.Split(':');
            int port = DirectoryImporterConstants.DefaultLDAPPort;
            if (directoryPathParts.Length >= 2)
            {
                int.TryParse(directoryPathParts[1], out port);
            }
            return port;
        }

        public static string GetSearchBaseName(string path)
        {
            string rootPath, name;
            SplitPath(path, out rootPath, out name);
            return name;
        }

		public static string GetADPrimaryGroupSID(string groupPath, string username, string password)
		{
			// The entry opened here is disposed once the SID has been read.
			using (DirectoryEntry group = GetDirectoryEntry(groupPath, username, password))
			{
				return GetADPrimaryGroupSID(group);
			}
		}

		public static string GetADPrimaryGroupSID(DirectoryEntry group)
		{
			string primaryGroupToken = null;
			try
			{
				byte[] objectSid = group.Properties[DirectoryImporterConstants.PropertyNameSID].Value as byte[];
				if (objectSid != null && objectSid.Length >= 4)
				{
					// Reads the last four bytes of the SID as a little-endian value. For example,
					// trailing bytes 01 02 00 00 give 1 | 2<<8 = 513, which is returned as "513".
					int iPosition = objectSid.Length - 4;
					primaryGroupToken = (objectSid[iPosition] | (long)objectSid[iPosition + 1] << 8 | (long)
						 objectSid[iPosition + 2] << 16 | (long)objectSid[iPosition + 3] << 24).ToString();

				}
			}
			catch (Exception e)
			{
				// Read failures are logged and give null.
				Log.Error(e, "GetADPrimaryGroupSID failed for group with authentication {0}",
					group.AuthenticationType);
			}
			return primaryGroupToken;
		}

        public static string GetADPrimaryGroupFilterString(string groupPath, string username, string password)
        {
            try
            {
                using (DirectoryEntry group = GetDirectoryEntry(groupPath, username, password))
                {
                    return GetADPrimaryGroupFilterString(group);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "PrimaryGroupFilter retrieval failed for group '{0}'.", groupPath);
            }

            return null;
        }


		/// <summary>
		/// Builds a filter that matches members either by primary group ID or by memberOf. The DN
		/// is escaped first. For example, token 513 and DN "cn=G(1)" give
		/// "(|(primaryGroupID=513)(memberOf=cn=G\281\29))".
		/// </summary>
		public static string GetADPrimaryGroupFilterString(DirectoryEntry group)
		{
		    string filterStr = null;
			try
			{
				string primaryGroupToken = GetADPrimaryGroupSID(group);	
				// Uses the entry's Name when the distinguishedName attribute cannot be read.
				string distinguishedName = EscapeFilterCharacters(RetrieveDistinguishedName(group) ?? group.Name);
				// With no primary group token, the result stays null instead of a filter that
				// matches on memberOf alone.
				if (primaryGroupToken.IsNotEmptyOrNullString())
	                filterStr = $"(|(primaryGroupID={primaryGroupToken})(memberOf={distinguishedName}))";
			}
			catch (Exception e)
			{
				Log.Error(e, "PrimaryGroupFilter retrieval failed for group '{0}'.", group.Path);
			}
		    
		    return filterStr;
		}

        public static string RetrieveDistinguishedName(DirectoryLocation directoryLocation)
        {
            try
            {
                string path = directoryLocation.Location;
                // An empty Active Directory location means the current domain, as it does in
                // GetADServerName.
                if (path.IsEmptyOrNullString() && directoryLocation.DirectoryType == DirectoryType.ActiveDirectory)
                {
                    path = GetCurrentDomainName();
                }

                string rootPath;
                string searchBaseName;
                // Only the root path, which is the server part, is bound below. The DN returned is
                // therefore that of the root entry, not of the search base.
                SplitPath(path, out rootPath, out searchBaseName);

                using DirectoryEntry directoryEntry = GetDirectoryEntry(rootPath, directoryLocation.UserName,
                    directoryLocation.DecryptedPassword);

                return RetrieveDistinguishedName(directoryEntry);
            }
            catch (Exception e)
            {
                Log.Error(e, "DN retrieval failed for location {0}", directoryLocation.Location);
            }

            return null;
        }

        private static string RetrieveDistinguishedName(DirectoryEntry de)
        {
            try
            {
                PropertyValueCollection values = de.Properties[DirectoryImporterConstants.PropertyNameDistinguishedName];
                // An entry without the attribute returns null, just as a failed read does.
                if (values.Count > 0)
                {
                    return values[0].ToString();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "DN retrieval failed for location {0}", de.Path);
            }

            return null;
        }

    	public static LdapConnection CreateLdapConnection(DirectoryLocation directoryLocation)
    	{
    		int port = DirectoryImporterConstants.DefaultLDAPPort;
    		string serverName;
    		string path;

    		// Active Directory locations resolve a server through domain controller lookup. Other
    		// directory types read "server[:port]" from the path.
    		if( directoryLocation.DirectoryType == DirectoryType.ActiveDirectory )
    		{
                serverName = GetADServerName(directoryLocation);
    		}
    		else
    		{
				SplitPath( directoryLocation.Location, out serverName, out path );
				string[] directoryPathParts = serverName.Split( ':' );
				if( directoryPathParts.Length > 1 )
				{
					int.TryParse( directoryPathParts[ 1 ], out port );
				}
    		}

            LdapConnection connection = new LdapConnection(new LdapDirectoryIdentifier(serverName, port));

    		// A null credential is used when no username is configured. GetAuthenticationType then
    		// picks Anonymous or Negotiate.
    		NetworkCredential userCredential = null;
			if( !directoryLocation.UserName.IsEmptyOrNullString() )
			{
				userCredential = new NetworkCredential( directoryLocation.UserName, directoryLocation.DecryptedPassword );
			}

    	    connection.Credential = userCredential;
            
    		connection.AuthType = GetAuthenticationType( directoryLocation );
            // Uses LDAP version 3, no referral chasing, and binding on first use.
            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
            connection.AutoBind = true;

    		return connection;
		}

		public static string GetDomainController(string domainName, string username, string password)
		{
			DirectoryContext context = GetDirectoryContext(DirectoryContextType.Domain, domainName, username, password);
			using DomainController domainController = DomainController.FindOne(context, LocatorOptions.ForceRediscovery);
			return domainController.Name;
		}
		
		public static DirectoryContext GetDirectoryContext(DirectoryContextType contextType, string location, string username, string password)
		{
			DirectoryContext context;
			// Credentials are passed only when a username is set. Otherwise the context is built
			// from the location alone.
			if (username.IsEmptyOrNullString())
			{
				context = new DirectoryContext (contextType, location);
			}
			else
			{
				context = new DirectoryContext(contextType, location, username, password);
			}

			return context;
		}

    	public static string GetCurrentDomainName()
    	{
			// Tries the logged-on user's domain first, then the computer's domain. Both helpers
			// log failures and return null, so this can return null.
			return GetLoggedOnDomainName() ?? GetComputerDomainName();
    	}

        public static string GetFlatDomainName(string domainName)
        {
            IntPtr domainControllerInfo = IntPtr.Zero;
            // Attempt to get the flat domain name. If this fails, use the original name
            try
            {
                // Asks for the primary domain controller and for the flat name of the domain.
                int retValue = DsGetDcName("", domainName, 0, "",
                    Convert.ToUInt32(DSGETDCNAME_FLAGS.DS_PDC_REQUIRED | DSGETDCNAME_FLAGS.DS_RETURN_FLAT_NAME),
                    out domainControllerInfo);

                // A return value of 0 means success. Any other value leaves the input name as the
                // result.
                if (retValue == 0)
                {
                    var dci =
                        (DOMAIN_CONTROLLER_INFO)
                            Marshal.PtrToStructure(domainControllerInfo, typeof (DOMAIN_CONTROLLER_INFO));
                    return dci.DomainName;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Retrieving flat domain name for {0}", domainName);
            }
            finally
            {
                // Runs on every path, including failure, after the structure has been copied out.
                NetApiBufferFree(domainControllerInfo);
            }
            return domainName;
        }

		public static string GetADServerName(DirectoryLocation directoryLocation)
		{
		    string domainName = directoryLocation.Location;
			if (domainName.IsEmptyOrNullString() )
            {
				domainName = GetCurrentDomainName();
			}

			// A location that already carries the default prefix names its server directly, so the
			// host part is returned without looking up a domain controller.
			if (domainName.StartsWith(DirectoryImporterConstants.DefaultLocationPrefix))
            {
			    return GetRootPath(domainName);
			}

            Log.Info("GetADServerName for '{0}'", domainName);

			return GetDomainController(domainName, directoryLocation.UserName, directoryLocation.DecryptedPassword);
		}
    	#region IsLDIFSafe
		/// <summary>
		/// returns false if the specified string cannot be exported to an LDIF file
		/// (as it would be misinterpreted by LDIF import tools). returns true if it's safe to export
		/// </summary>
		/// <remarks>
		/// rules are based on RFC 2849 which specifies the syntax of LDIF files:
		/// http://tools.ietf.org/html/rfc2849
		/// </remarks>
		public static bool IsLDIFSafe(byte[] bytes)
		{
			// The constants are byte values compared against the UTF-8 or ASCII bytes of the
			// value.
			const int SpaceChar = 32; // ' '
			const int ExtendedAsciiCharsStart = 128; // start of chars > 7-bit ascii
			const int LessThanChar = 60; // '<';
			const int ColonChar = 58; // ':';
			const int ZeroByte = 0;
			// A null array throws here. An empty array skips every check and counts as safe.
			int byteCount = bytes.Length;
			if (byteCount > 0)
			{
				// for each of the following if any of these conditions are true, then we can't export the string (return false)

				// can't hav : it could be interpreted as :: (signifying a value formatted in Base64)
				// we can't have any outliers in the ASCII set (all values 7 bit)
				// can't start with a space because we double up spaces at the start to avoid them being misinterpreted
				// can't hav the DN value begin with '<' as we don't double it up 
				int firstByte = bytes[0];
				// The first byte is checked here, so the loop below starts at index 1. For
				// example, " abc" fails on its leading space.
				if (firstByte == ZeroByte || firstByte == SpaceChar || firstByte == ColonChar || firstByte == LessThanChar || firstByte >= ExtendedAsciiCharsStart)
				{
					return false;
				}
                
				// can't end with a space because we double space
				// can't hav any bytes as zero because the LDAP server will interpret it as the end of the input stream
				if ( bytes[byteCount - 1] == SpaceChar)
				{
					return false;
				}

				if (byteCount > 1)
				{
					for (int i = 1; i < bytes.Length; i++)
					{
						int currentByte = bytes[i];
						if (currentByte == ZeroByte)
							return false;
					}
				}
			}
			return true;
		}
		#endregion
		
		public static TestLocationConfigurationResult TestLocationConfiguration(DirectoryLocation location)
		{
			TestLocationConfigurationResult result;

			try
			{
				using LdapConnection connection = CreateLdapConnection(location);
				connection.Bind();

				using DirectoryEntry searchRoot = GetDirectoryEntry( location );
				//find root
				string name = searchRoot.Name;

				// Only when both binds succeed are object searches run.
				result = ValidateLocationAndObjectClass(location);
			}
			catch (ActiveDirectoryObjectNotFoundException e)
			{
				result = TestLocationConfigurationResult.ResultBadDomainName;
				Log.Error(e, @"Testing location configuration. Result: {0}", result);
			}
			catch ( ActiveDirectoryOperationException ex )
			{
				// Only this error code counts as an authentication failure. Every other Active
				// Directory operation error is reported as a bad domain name.
				if ( ex.ErrorCode == ADAuthenticationErrorCode )
				{
				    result = TestLocationConfigurationResult.ResultAuthenticationFailed;
				}
				else
				{
                    result = TestLocationConfigurationResult.ResultBadDomainName;
				}
                    Log.Error(ex, @"Testing location configuration. Result: {0}", result);
			}
			catch( LdapException ex )
			{
				// Bad credentials and an unknown authentication method mean an authentication
				// failure. Every other LDAP error, including ServerDown, means a connection
				// failure.
				switch ((LdapError)ex.ErrorCode)
				{
                    case LdapError.InvalidCredentials:
                    case LdapError.AuthUnknown:
						result = TestLocationConfigurationResult.ResultAuthenticationFailed;
						break;
					case LdapError.ServerDown:
						result = TestLocationConfigurationResult.ResultServerConnectionFailed;
						break;
					default:
						result = TestLocationConfigurationResult.ResultServerConnectionFailed;
						break;
				}
				Log.Error(ex, "Testing location configuration. ErrorCode: {0}, result: {1}", ex.ErrorCode, result);
			}
			catch (DirectoryOperationException ex)
			{
				result = TestLocationConfigurationResult.ResultInvalidUsernameFormat;
				Log.Error(ex, @"Testing location configuration. Result: {0}", result);
			}
			catch (COMException ex)
			{
				result = TestLocationConfigurationResult.ResultAuthenticationFailed;
				Log.Error(ex, @"Testing location configuration. Result: {0}", result);
			}
            catch (Exception ex)
            {
                result = TestLocationConfigurationResult.ResultAuthenticationFailed;
                Log.Error(ex, @"Testing location configuration. Result: {0}", result);
            }

			return result;
		}
		
		private static AuthType GetAuthenticationType(DirectoryLocation location)
		{
			if (location.UserName.IsEmptyOrNullString())
			{
				// With no username, Active Directory uses Negotiate and other directories bind
				// anonymously. With a username, Basic is used for both.
				return location.DirectoryType != DirectoryType.ActiveDirectory ? AuthType.Anonymous : AuthType.Negotiate;
			}
			return AuthType.Basic;
		}

		private static string GetComputerDomainName()
		{
			try
			{
				return Domain.GetComputerDomain().Name;
			}
			catch (Exception e)
			{
			    Log.Error(e, "Retrieving name of the domain for the computer");
			}
			return null;
		}

		private static string GetLoggedOnDomainName()
		{
			try
			{
				return Domain.GetCurrentDomain().Name;
			}
			catch (Exception e)
			{
				Log.Error(e, "Retrieving name of the current domain for the user");
			}
			return null;
		}
		
		private static TestLocationConfigurationResult ValidateLocationAndObjectClass(DirectoryLocation directoryLocation)
		{
			TestLocationConfigurationResult result = TestLocationConfigurationResult.ResultSuccess;

			// Active Directory locations skip these searches and are reported as a success.
			if (directoryLocation.DirectoryType != DirectoryType.ActiveDirectory)
			{
			    using DirectoryEntry root = GetDirectoryEntry(directoryLocation);
			    // First checks that the location holds any object at all, then checks for the
			    // configured user object class unless extra validation is turned off.
			    if (!CanFindAnObject(root, "*"))
			    {
			        result = TestLocationConfigurationResult.ResultBadServerPath;
			    }
			    else if (!directoryLocation.SkipExtraValidation &&
			             !CanFindAnObject(root, directoryLocation.GetUserObjectClass()))
			    {
			        result = TestLocationConfigurationResult.ResultBadUserObjectClass;
			    }
			}
			return result;
		}

		private static bool CanFindAnObject(DirectoryEntry root, string userObjectClass)
		{
			// For example, "*" gives "objectClass=*", which matches any object under root.
			string filter = String.Format("objectClass={0}", userObjectClass);

			try
			{
				using (DirectorySearcher elemSearcher = new DirectorySearcher (root, filter))
				{
					return elemSearcher.FindOne() != null;
				}
			}
			catch (Exception e)
			{
				// Search failures are logged and count as not found.
				Log.Error(e, "Looking for an object of class {0} at {1}", userObjectClass, root.Path);
			}
			return false;
		}

		public static string EscapeFilterCharacters(string s)
        {
            // The backslash is replaced first, so the backslashes that the later replacements
            // insert are not escaped again. For example, "a(b" becomes "a\28b".
            string[] stringsToEscape = { "\\", "(", ")", "*", "/" };
            string[] valuesToSubstitute = { "\\5C", @"\28", @"\29", @"\2A", @"\2F" };

            for (int i = 0; i < stringsToEscape.Length; i++)
            {
                s = s.Replace(stringsToEscape[i], valuesToSubstitute[i]);
            }
            return s;
        }

        public static string EscapeDirectorySearchString(string s)
        {
            // Same as EscapeFilterCharacters except that '*' is kept, so it still acts as a
            // wildcard in the search string.
            string[] stringsToEscape = { "\\", "(", ")", "/" };
            string[] valuesToSubstitute = { "\\5C", @"\28", @"\29", @"\2F" };

            for (int i = 0; i < stringsToEscape.Length; i++)
            {
                s = s.Replace(stringsToEscape[i], valuesToSubstitute[i]);
            }
            return s;
        }

        /// <summary>
        /// Sequential layout with Unicode strings, so the fields line up with the native structure
        /// that DsGetDcName returns. The field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOMAIN_CONTROLLER_INFO
        {
            [MarshalAs(UnmanagedType.LPTStr)] public string DomainControllerName;
            [MarshalAs(UnmanagedType.LPTStr)] public string DomainControllerAddress;
            public uint DomainControllerAddressType;
            public Guid DomainGuid;
            [MarshalAs(UnmanagedType.LPTStr)] public string DomainName;
            [MarshalAs(UnmanagedType.LPTStr)] public string DnsForestName;
            public uint Flags;
            [MarshalAs(UnmanagedType.LPTStr)] public string DcSiteName;
            [MarshalAs(UnmanagedType.LPTStr)] public string ClientSiteName;
        }

        [Flags]
        internal enum DSGETDCNAME_FLAGS : uint
        {
            DS_FORCE_REDISCOVERY = 0x00000001,
            DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010,
            DS_DIRECTORY_SERVICE_PREFERRED = 0x00000020,
            DS_GC_SERVER_REQUIRED = 0x00000040,
            DS_PDC_REQUIRED = 0x00000080,
            DS_BACKGROUND_ONLY = 0x00000100,
            DS_IP_REQUIRED = 0x00000200,
            DS_KDC_REQUIRED = 0x00000400,
            DS_TIMESERV_REQUIRED = 0x00000800,
            DS_WRITABLE_REQUIRED = 0x00001000,
            DS_GOOD_TIMESERV_PREFERRED = 0x00002000,
            DS_AVOID_SELF = 0x00004000,
            DS_ONLY_LDAP_NEEDED = 0x00008000,
            DS_IS_FLAT_NAME = 0x00010000,
            DS_IS_DNS_NAME = 0x00020000,
            DS_RETURN_DNS_NAME = 0x40000000,
            DS_RETURN_FLAT_NAME = 0x80000000,
        }
    }
}
