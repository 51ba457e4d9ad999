// Part of the stand-in for Windows-only System.DirectoryServices: what the stand-in's classes
// share to reach an LDAP server over System.DirectoryServices.Protocols.
using System;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    internal static class LdapServer
    {
        /// <summary>ADSI's code for a failed logon.</summary>
        internal const int LogonFailure = unchecked((int)0x8007052E);
        /// <summary>ADSI's code for an entry that does not exist.</summary>
        internal const int NoSuchObject = unchecked((int)0x80072030);
        private const string DefaultNamingContext = "defaultNamingContext";
        private const string NamingContexts = "namingContexts";

        /// <summary>
        /// Connects to host[:port] (389 by default) with a simple bind for a user name, else an
        /// anonymous one. A failed bind throws LdapException.
        /// </summary>
        internal static LdapConnection Connect(string server, string username, string password)
        {
            int port = 389;
            string host = server;
            int colon = server.LastIndexOf(':');
            if (colon > 0 && int.TryParse(server.Substring(colon + 1), out port))
            {
                host = server.Substring(0, colon);
            }
            else
            {
                port = 389;
            }

            var connection = new LdapConnection(new LdapDirectoryIdentifier(host, port));
            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
            if (string.IsNullOrEmpty(username))
            {
                connection.AuthType = AuthType.Anonymous;
            }
            else
            {
                connection.AuthType = AuthType.Basic;
                connection.Credential = new NetworkCredential(username, password);
            }
            connection.Bind();
            return connection;
        }

        /// <summary>
        /// Reads one entry with the given attributes, or null when it does not exist.
        /// </summary>
        internal static SearchResultEntry ReadEntry(LdapConnection connection, string dn, params string[] attributes)
        {
            try
            {
                var response = (SearchResponse)connection.SendRequest(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, attributes));
                return response.Entries.Count == 0 ? null : response.Entries[0];
            }
            catch (DirectoryOperationException e) when (e.Response != null && e.Response.ResultCode == ResultCode.NoSuchObject)
            {
                return null;
            }
        }

        /// <summary>
        /// The server's default naming context: the root DSE's defaultNamingContext, else its first
        /// namingContexts value.
        /// </summary>
        internal static string GetDefaultNamingContext(LdapConnection connection)
        {
            SearchResultEntry rootDse = ReadEntry(connection, string.Empty, DefaultNamingContext, NamingContexts);
            string[] values = GetStrings(rootDse, DefaultNamingContext);
            if (values.Length == 0)
            {
                values = GetStrings(rootDse, NamingContexts);
            }
            return values.Length == 0 ? null : values[0];
        }

        internal static string[] GetStrings(SearchResultEntry entry, string attributeName)
        {
            DirectoryAttribute attribute = Find(entry, attributeName);
            return attribute == null ? new string[0] : (string[])attribute.GetValues(typeof(string));
        }

        /// <summary>
        /// The attribute of that name, matched without regard to case, or null.
        /// </summary>
        internal static DirectoryAttribute Find(SearchResultEntry entry, string attributeName)
        {
            if (entry != null)
            {
                foreach (DirectoryAttribute attribute in entry.Attributes.Values)
                {
                    if (string.Equals(attribute.Name, attributeName, StringComparison.OrdinalIgnoreCase))
                    {
                        return attribute;
                    }
                }
            }
            return null;
        }

        internal static COMException ToComException(LdapException e)
        {
            return new COMException(e.Message, e.ErrorCode == 49 ? LogonFailure : e.HResult);
        }
    }
}
