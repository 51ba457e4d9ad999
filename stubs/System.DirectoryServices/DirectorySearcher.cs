// Stand-in for Windows-only System.DirectoryServices (ADSI): DirectorySearcher.FindOne and
// SearchResult, working over System.DirectoryServices.Protocols.
using System;
using System.DirectoryServices.Protocols;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    /// <summary>
    /// FindOne asks the server for only the DN of the first match below the root, so this stub's
    /// SearchResult offers just GetDirectoryEntry, unlike the real one, which also carries the
    /// found entry's Properties.
    /// </summary>
    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry _searchRoot;
        private readonly string _filter;

        public DirectorySearcher(DirectoryEntry searchRoot, string filter)
        {
            _searchRoot = searchRoot;
            _filter = filter;
        }

        /// <summary>
        /// The first entry matching the filter in the subtree below the root, or null.
        /// </summary>
        public SearchResult FindOne()
        {
            string filter = _filter.StartsWith("(") ? _filter : "(" + _filter + ")";
            var request = new SearchRequest(_searchRoot.DistinguishedName, filter, SearchScope.Subtree, "1.1");
            request.Controls.Add(new PageResultRequestControl(1));
            try
            {
                var response = (SearchResponse)_searchRoot.Connection.SendRequest(request);
                return response.Entries.Count == 0 ? null : new SearchResult(_searchRoot, response.Entries[0].DistinguishedName);
            }
            catch (DirectoryOperationException e)
            {
                throw new COMException(e.Message, e.Response != null && e.Response.ResultCode == ResultCode.NoSuchObject ? LdapServer.NoSuchObject : e.HResult);
            }
            catch (LdapException e)
            {
                throw LdapServer.ToComException(e);
            }
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry _searchRoot;
        private readonly string _dn;

        internal SearchResult(DirectoryEntry searchRoot, string dn)
        {
            _searchRoot = searchRoot;
            _dn = dn;
        }

        /// <summary>
        /// The found entry, with the search root's credentials.
        /// </summary>
        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry("LDAP://" + _searchRoot.Server + "/" + _dn.Replace("/", "\\/"),
                _searchRoot.Username, _searchRoot.Password, _searchRoot.AuthenticationType);
        }
    }
}
