/*
 * Runs readers against the shared directory server and checks what they import. The Import helper
 * runs a reader, copies its Results and disposes it, and Values projects one field of one item
 * type in sorted order so assertions do not depend on search order. The tests cover choosing a
 * reader per directory type, the contents of LDAP and Active Directory imports, and the
 * asynchronous paged searcher's recovery after a failed search. They also cover how the
 * {Incremental} filter marker is kept, resolved or removed.
 */
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading;
using TrackIt.Core.DirectoryImporter;
using Xunit;

namespace TrackIt.Core.DirectoryImporter.Tests
{
    [Collection("Directory")]
    public class ImportTests
    {
        /// <summary>
        /// Base DN of the Corp container, reused for item paths and expected search bases.
        /// </summary>
        private const string Corp = "ou=Corp,dc=example,dc=test";

        private static DirectoryObjectCollection Import(DirectoryReaderBase reader)
        {
            // The using block disposes the reader even if Import throws; Results are copied into a
            // new collection before disposal.
            using (reader)
            {
                reader.Import();
                return new DirectoryObjectCollection(reader.Results);
            }
        }

        private static string[] Values(IEnumerable<DirectoryObject> objects, ItemType type, string field)
        {
            // Sorting makes the comparison independent of the order entries come back from the
            // server.
            return objects.Where(o => o.ItemType == type).Select(o => o.GetFieldValue(field)).OrderBy(v => v).ToArray();
        }

        [Fact]
        public void ReadersAreCreatedForEachDirectoryTypeWithOrWithoutAnOverrideFilter()
        {
            DirectoryLocation ldap = DirectoryServer.Location("LDAP People");
            DirectoryLocation ad = DirectoryServer.Location("AD Corp");
            var novell = new DirectoryLocation(DirectoryType.Novell, "127.0.0.1/dc=example,dc=test", null, null);

            Assert.IsType<LDAPReader>(DirectoryImportManager.CreateReader(ldap));
            Assert.IsType<ActiveDirectoryReader>(DirectoryImportManager.CreateReader(ad));
            Assert.IsType<LDAPReader>(DirectoryImportManager.CreateReader(novell));
            // WinNT has no reader, so CreateReader returns null.
            Assert.Null(DirectoryImportManager.CreateReader(new DirectoryLocation(DirectoryType.WinNT, "host", null, null)));

            // With technician items cleared, the final full import counts only the five users
            // found under "LDAP People".
            ldap.TechnicianItems.Clear();
            ad.TechnicianItems.Clear();
            // Each override filter carries the {Incremental} marker and still returns just the one
            // matching entry.
            DirectoryReaderBase ldapReader = DirectoryImportManager.CreateReader(ldap, "(&(objectClass=inetOrgPerson)(sn=Smith){Incremental})");
            DirectoryReaderBase adReader = DirectoryImportManager.CreateReader(ad, "(&(objectClass=user)(sn=Admin){Incremental})");

            Assert.IsType<LDAPReader>(ldapReader);
            Assert.Equal(new[] { "jsmith" }, Values(Import(ldapReader), ItemType.User, "uid"));
            Assert.IsType<ActiveDirectoryReader>(adReader);
            Assert.Equal(new[] { "aadmin" }, Values(Import(adReader), ItemType.User, "sAMAccountName"));
            Assert.Equal(5, Import(DirectoryImportManager.CreateReader(ldap)).Count);
        }

        [Fact]
        public void LdapImportReadsAContainerAndNestedGroupsOfBothKinds()
        {
            DirectoryLocation ldap = DirectoryServer.Location("LDAP People");
            // The connection count is taken before importing; afterwards it must not have grown,
            // showing the disposed reader releases its connection.
            int openConnections = DirectoryServer.OpenConnections();

            DirectoryObjectCollection results = Import(DirectoryImportManager.CreateReader(ldap));

            Assert.InRange(DirectoryServer.OpenConnections(), 0, openConnections);
            Assert.Equal(new[] { "alee", "bwhite", "ckim", "jsmith", "mjones" }, Values(results, ItemType.User, "uid"));
            Assert.Equal(new[] { "alee", "jsmith", "mjones" }, Values(results, ItemType.Technician, "uid"));
            Assert.All(results.Where(o => o.ItemType == ItemType.Technician), o => Assert.Equal(LicenseAllocationType.Named, o.LicenseAllocation));
            Assert.Equal("uid=jsmith,ou=People,dc=example,dc=test", results.First(o => o.GetFieldValue("uid") == "jsmith").Path);

            // With a SynchronizeOne handler attached, objects go to the handler instead of
            // Results; the 8 are the 5 users plus the 3 technicians.
            var synchronized = new List<DirectoryObject>();
            using (DirectoryReaderBase reader = DirectoryImportManager.CreateReader(ldap))
            {
                reader.SynchronizeOne += args => synchronized.Add(args.DirectoryObject);
                reader.Import();
                Assert.Empty(reader.Results);
            }
            Assert.Equal(8, synchronized.Count);
        }

        [Fact]
        public void ActiveDirectoryImportFollowsMemberOfPrimaryGroupAndNestedGroups()
        {
            DirectoryLocation ad = DirectoryServer.Location("AD Corp");
            // Technicians come from every user in the Corp container and users from the members of
            // two groups, so every account should appear once of each type.
            ad.TechnicianItems = new ImportItemCollection { new TechnicianImportItem(DirectoryObjectClass.User, "Corp", "LDAP://localhost/" + Corp, LicenseAllocationType.Named) };
            ad.UserItems = new ImportItemCollection
            {
                new UserImportItem(DirectoryObjectClass.Group, "IT Staff", "LDAP://localhost/cn=IT Staff," + Corp, LicenseAllocationType.SelfService),
                new UserImportItem(DirectoryObjectClass.Group, "Support", "LDAP://localhost/cn=Support," + Corp, LicenseAllocationType.SelfService)
            };
            DirectoryReaderBase reader = DirectoryImportManager.CreateReader(ad);

            DirectoryObjectCollection results = Import(reader);

            // Per the test name, group membership is found through memberOf, through the primary
            // group and through nested groups.
            Assert.Equal(new[] { "aadmin", "ddisabled", "nnested", "pprimary" }, Values(results, ItemType.User, "sAMAccountName"));
            Assert.Equal(new[] { "aadmin", "ddisabled", "nnested", "pprimary" }, Values(results, ItemType.Technician, "sAMAccountName"));
            // The disabled account is flagged once as a user and once as a technician.
            Assert.Equal(new[] { "ddisabled", "ddisabled" }, results.Where(o => o.IsDisabled).Select(o => o.GetFieldValue("sAMAccountName")));
            DirectoryObject ann = results.First(o => o.GetFieldValue("sAMAccountName") == "aadmin");
            // The key is built from objectSid in its S-1-... string form.
            Assert.Equal("|objectSid='S-1-5-21-1000-2000-3000-1104'|", reader.BuildKey(ann));
            // Reading the saved configuration shows the import stored a new incremental cookie
            // from the server.
            Assert.Equal("20240107120001.0Z", DirectoryImportManager.GetAllDirectoryLocations().Single(l => l.Name == "AD Corp").IncrementalImportCookie);
        }

        [Fact]
        public void StreamingSearcherReportsAFailureOnceAndSearchesAgain()
        {
            // The handlers run asynchronously, so failures are counted with Interlocked and waits
            // go through events with 10-second timeouts.
            int failures = 0;
            var failed = new ManualResetEvent(false);
            var completed = new ManualResetEvent(false);
            using (LdapConnection connection = DirectorySearchHelper.CreateLdapConnection(DirectoryServer.LdapLocation("127.0.0.1/dc=example,dc=test")))
            {
                var searcher = new DirectoryAsyncSearcher(connection);
                searcher.PageCompleted += (sender, e) =>
                {
                    // A page with null SearchResults signals a failed search.
                    if (e.SearchResults == null)
                    {
                        Interlocked.Increment(ref failures);
                        failed.Set();
                    }
                };
                searcher.SearchCompleted += (sender, e) => completed.Set();

                // A search under a missing OU fails and sets SearchFailed; the same searcher must
                // then complete a second search, and failures must stay at one.
                searcher.BeginPagedSearch("ou=Nowhere,dc=example,dc=test", "(objectClass=*)", null, 50, new DirectoryAsyncSearchInfo(null));
                Assert.True(failed.WaitOne(10000));
                Assert.True(searcher.SearchFailed);
                searcher.BeginPagedSearch("ou=People,dc=example,dc=test", "(uid=jsmith)", null, 50, new DirectoryAsyncSearchInfo(null));

                Assert.True(completed.WaitOne(10000));
                Assert.Equal(1, failures);
                // The searcher is disposed before the connection it was built on.
                searcher.Dispose();
            }
        }

        [Fact]
        public void FilterMarkersAreResolvedForEachItem()
        {
            DirectoryLocation ad = DirectoryServer.Location("AD Corp");
            // A cookie is set so the marker has a date to resolve to.
            ad.IncrementalImportCookie = "20250101000000.0Z";
            var reader = (ActiveDirectoryReader)DirectoryImportManager.CreateReader(ad);
            var user = new UserImportItem(DirectoryObjectClass.User, "Corp", "LDAP://localhost/" + Corp, LicenseAllocationType.SelfService);
            var group = new UserImportItem(DirectoryObjectClass.Group, "IT Staff", "LDAP://localhost/cn=IT Staff," + Corp, LicenseAllocationType.SelfService);
            var recent = new UserImportItem(DirectoryObjectClass.User, DirectoryImporterConstants.RecentlyModifiedItem, user.FullPath, LicenseAllocationType.SelfService);
            string incremental = "(|(modifyTimeStamp>=20250101000000.0Z)(createTimeStamp>=20250101000000.0Z))";

            // CalculateItemFilter leaves the {Incremental} marker in place for BuildFilter to
            // resolve later.
            Assert.Equal("(&(|(&(objectCategory=person)(objectClass=user)(sAMAccountName=*){Incremental})(objectClass=group)))", reader.CalculateItemFilter(user));
            // The recently-modified item's filter never carries the marker.
            Assert.DoesNotContain("{Incremental}", reader.CalculateItemFilter(recent));
            string groupFilter = reader.CalculateItemFilter(group);
            // A group item matches users by primaryGroupID or memberOf, and its search base widens
            // to the domain root, while a user item searches its own container.
            Assert.EndsWith("(|(primaryGroupID=1200)(memberOf=cn=IT Staff," + Corp + ")))", groupFilter);
            Assert.Contains("{Incremental}", groupFilter);
            Assert.Equal("dc=example,dc=test", reader.GetSearchBase(group));
            Assert.Equal(Corp, reader.GetSearchBase(user));

            // BuildFilter replaces the marker with the clause format applied to the cookie,
            // covering both modified and created timestamps.
            Assert.Contains(incremental, DirectorySearchHelper.BuildFilter(groupFilter, ad, DirectoryImporterConstants.IncrementalImportClauseFormat));
            // A null format removes the marker, as does turning incremental import off.
            Assert.Equal("(&(objectClass=*))", DirectorySearchHelper.BuildFilter("(&(objectClass=*){Incremental})", ad, null));
            ad.IncrementalImport = false;
            Assert.Equal("(&(objectClass=*))", DirectorySearchHelper.BuildFilter("(&(objectClass=*){Incremental})", ad, DirectoryImporterConstants.IncrementalImportClauseFormat));
            // With incremental import off and an older cookie, the group filter no longer carries
            // the marker.
            ad.IncrementalImportCookie = "20000101000000.0Z";
            Assert.DoesNotContain("{Incremental}", reader.CalculateItemFilter(group));
        }
    }
}
