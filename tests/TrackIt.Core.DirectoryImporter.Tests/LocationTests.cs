/*
 * Checks the result codes of DirectorySearchHelper.TestLocationConfiguration and the gate
 * DirectoryImportManager.CanProcessLocation puts before processing. A location that fails
 * validation is rejected with an error written to the system log. Unconfigured, disabled or
 * unreachable locations are rejected without writing any log text.
 */
using System;
using TrackIt.Core.DirectoryImporter;
using Xunit;

namespace TrackIt.Core.DirectoryImporter.Tests
{
    [Collection("Directory")]
    public class LocationTests
    {
        [Fact]
        public void LocationsAreTestedAndAFailureIsLoggedBeforeProcessing()
        {
            // Each Location call resets the configuration and reads it again, so these are
            // separate copies that tests can modify freely.
            DirectoryLocation ldap = DirectoryServer.Location("LDAP People");
            DirectoryLocation ad = DirectoryServer.Location("AD Corp");
            var adByPath = new DirectoryLocation(DirectoryType.ActiveDirectory, "LDAP://127.0.0.1/dc=example,dc=test", DirectoryServer.AdminDn, DirectoryServer.Password);

            Assert.Equal(TestLocationConfigurationResult.ResultSuccess, DirectorySearchHelper.TestLocationConfiguration(ldap));
            Assert.Equal(TestLocationConfigurationResult.ResultSuccess, DirectorySearchHelper.TestLocationConfiguration(ad));
            Assert.Equal(TestLocationConfigurationResult.ResultSuccess, DirectorySearchHelper.TestLocationConfiguration(adByPath));
            Assert.True(DirectoryImportManager.CanProcessLocation(ldap));

            // A wrong password makes validation fail; the log entry holds category, severity and a
            // message naming the location, followed by the server's reason.
            ldap.DecryptedPassword = "wrong";
            bool canProcess = true;
            string log = DirectoryServer.SystemLogOf(() => canProcess = DirectoryImportManager.CanProcessLocation(ldap));

            Assert.False(canProcess);
            Assert.Contains("BusinessLogic\tError\tThe directory location 127.0.0.1/dc=example,dc=test failed validation and was skipped.", log);
            Assert.Contains("The directory server rejected the user name or password.", log);
        }

        [Fact]
        public void LocationTestGivesTheFailingSetting()
        {
            // Resetting keeps locations saved by other tests from affecting the checks below.
            DirectoryServer.ResetConfiguration();
            DirectoryLocation wrongPassword = DirectoryServer.LdapLocation("127.0.0.1/dc=example,dc=test");
            wrongPassword.DecryptedPassword = "wrong";
            DirectoryLocation badClass = DirectoryServer.LdapLocation("127.0.0.1/dc=example,dc=test");
            badClass.UserObjectClass = "noSuchClass";
            DirectoryLocation skippedClassCheck = DirectoryServer.LdapLocation("127.0.0.1/dc=example,dc=test");
            skippedClassCheck.UserObjectClass = "noSuchClass";
            skippedClassCheck.SkipExtraValidation = true;

            // Each check isolates one setting: a wrong password, port 1 with nothing listening, a
            // missing OU, and an unknown user object class.
            Assert.Equal(TestLocationConfigurationResult.ResultAuthenticationFailed, DirectorySearchHelper.TestLocationConfiguration(wrongPassword));
            Assert.Equal(TestLocationConfigurationResult.ResultServerConnectionFailed,
                DirectorySearchHelper.TestLocationConfiguration(DirectoryServer.LdapLocation("127.0.0.1:1/dc=example,dc=test")));
            Assert.Equal(TestLocationConfigurationResult.ResultBadServerPath,
                DirectorySearchHelper.TestLocationConfiguration(DirectoryServer.LdapLocation("127.0.0.1/ou=Nowhere,dc=example,dc=test")));
            Assert.Equal(TestLocationConfigurationResult.ResultBadUserObjectClass, DirectorySearchHelper.TestLocationConfiguration(badClass));
            // SkipExtraValidation skips the object class check, so the bad class passes.
            Assert.Equal(TestLocationConfigurationResult.ResultSuccess, DirectorySearchHelper.TestLocationConfiguration(skippedClassCheck));
            // A location built without a user object class also passes.
            Assert.Equal(TestLocationConfigurationResult.ResultSuccess, DirectorySearchHelper.TestLocationConfiguration(
                new DirectoryLocation(DirectoryType.LDAP, "127.0.0.1/dc=example,dc=test", DirectoryServer.AdminDn, DirectoryServer.Password)));
            // An Active Directory location whose domain cannot be resolved reports a bad domain
            // name.
            Assert.Equal(TestLocationConfigurationResult.ResultBadDomainName, DirectorySearchHelper.TestLocationConfiguration(
                new DirectoryLocation(DirectoryType.ActiveDirectory, "no-such-domain.invalid", DirectoryServer.AdminDn, DirectoryServer.Password)));
        }

        [Fact]
        public void UnconfiguredDisabledOrEmptyLocationsAreNotProcessed()
        {
            DirectoryLocation ldap = DirectoryServer.Location("LDAP People");
            // A default-constructed location, a disabled copy and a location on port 1 are all
            // rejected.
            var unconfigured = new DirectoryLocation();
            var disabled = DirectoryServer.Location("LDAP People");
            disabled.IsEnabled = false;
            var empty = DirectoryServer.LdapLocation("127.0.0.1:1/dc=example,dc=test");

            string log = DirectoryServer.SystemLogOf(() =>
            {
                Assert.False(DirectoryImportManager.CanProcessLocation(unconfigured));
                Assert.False(DirectoryImportManager.CanProcessLocation(disabled));
                Assert.False(DirectoryImportManager.CanProcessLocation(empty));
            });

            // None of these rejections writes anything to the system log, unlike the failed
            // validation above.
            Assert.Equal(string.Empty, log);
            // The enabled example location still passes afterwards.
            Assert.True(DirectoryImportManager.CanProcessLocation(ldap));
        }
    }
}
