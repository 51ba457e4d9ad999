/*
 * Checks DirectorySearchHelper's domain and server lookups against the shared directory server,
 * and its string routines that split LDAP paths and escape path and filter characters. The first
 * test temporarily changes USERDNSDOMAIN and restores it in a finally block so later tests see the
 * original value.
 */
using System;
using TrackIt.Core.DirectoryImporter;
using Xunit;

namespace TrackIt.Core.DirectoryImporter.Tests
{
    [Collection("Directory")]
    public class HelperTests
    {
        [Fact]
        public void DomainHelpersFindTheServerAndTheDomainNames()
        {
            DirectoryLocation ad = DirectoryServer.Location("AD Corp");
            string loggedOnDomain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            try
            {
                // GetCurrentDomainName follows USERDNSDOMAIN: null when unset, the variable's
                // value when set.
                Environment.SetEnvironmentVariable("USERDNSDOMAIN", null);
                Assert.Null(DirectorySearchHelper.GetCurrentDomainName());
                Environment.SetEnvironmentVariable("USERDNSDOMAIN", "localhost");
                Assert.Equal("localhost", DirectorySearchHelper.GetCurrentDomainName());
                // An Active Directory location with a null path falls back to the current domain
                // name.
                Assert.Equal("localhost", DirectorySearchHelper.GetADServerName(new DirectoryLocation(DirectoryType.ActiveDirectory, null, null, null)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("USERDNSDOMAIN", loggedOnDomain);
            }

            Assert.Equal("localhost", DirectorySearchHelper.GetADServerName(ad));
            Assert.Equal("127.0.0.1:389", DirectorySearchHelper.GetADServerName(new DirectoryLocation(DirectoryType.ActiveDirectory, "LDAP://127.0.0.1:389/dc=example,dc=test", null, null)));
            Assert.Equal("localhost", DirectorySearchHelper.GetDomainController("localhost", DirectoryServer.AdminDn, DirectoryServer.Password));
            // An unresolvable domain makes GetDomainController throw, while GetFlatDomainName
            // hands the input back unchanged; for localhost it returns the upper-cased name.
            Assert.ThrowsAny<Exception>(() => DirectorySearchHelper.GetDomainController("no-such-domain.invalid", null, null));
            Assert.Equal("LOCALHOST", DirectorySearchHelper.GetFlatDomainName("localhost"));
            Assert.Equal("no-such-domain.invalid", DirectorySearchHelper.GetFlatDomainName("no-such-domain.invalid"));
            Assert.Equal("1200", DirectorySearchHelper.GetADPrimaryGroupSID("LDAP://localhost/cn=IT Staff,ou=Corp,dc=example,dc=test", DirectoryServer.AdminDn, DirectoryServer.Password));
            Assert.Equal("dc=example,dc=test", DirectorySearchHelper.RetrieveDistinguishedName(ad));
        }

        [Fact]
        public void PathAndFilterHelpersSplitAndEscape()
        {
            string rootPath, name;
            DirectorySearchHelper.SplitPath("LDAP://host:636/ou=A\\/B,dc=x", out rootPath, out name);
            Assert.Equal("host:636", rootPath);
            Assert.Equal("ou=A\\/B,dc=x", name);
            DirectorySearchHelper.SplitPath("host", out rootPath, out name);
            Assert.Equal("host", rootPath);
            Assert.Null(name);
            Assert.Equal("dc=x", DirectorySearchHelper.GetSearchBaseName("host/dc=x"));

            // A slash inside the distinguished name is escaped while the one after the host is
            // kept; filter escaping writes backslash plus two hex digits, e.g. "(" becomes \28 and
            // "*" becomes \2A.
            Assert.Equal("LDAP://host/ou=A\\/B,dc=x", DirectorySearchHelper.EscapeDirectoryPath("LDAP://host/ou=A/B,dc=x"));
            Assert.Equal("cn=a\\28b\\29\\2A\\5C\\2F", DirectorySearchHelper.EscapeFilterCharacters("cn=a(b)*\\/"));
        }
    }
}
