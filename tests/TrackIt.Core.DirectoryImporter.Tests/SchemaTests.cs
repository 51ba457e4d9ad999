/*
 * Checks that schema attributes and user classes are read from the configured "LDAP People" and
 * "AD Corp" locations, and that ValidateFieldMappings flags mappings the schema cannot satisfy. It
 * also covers the two ways an unreachable server is reported: an exception for the LDAP location
 * and a logged error for the Active Directory one.
 */
using TrackIt.Core.DirectoryImporter;
using TrackIt.Utility.Common;
using Xunit;

namespace TrackIt.Core.DirectoryImporter.Tests
{
    [Collection("Directory")]
    public class SchemaTests
    {
        [Fact]
        public void DirectorySchemaIsReadForFieldMapping()
        {
            DirectoryLocation ldap = DirectoryServer.Location("LDAP People");
            DirectoryLocation ad = DirectoryServer.Location("AD Corp");

            // By default the list omits uniqueMember. Setting FetchAllSchemaFields adds it.
            StringList bySampleUser = DirectoryImportManager.FetchDirectorySchema(ldap);
            Assert.Contains("uid", bySampleUser);
            Assert.Contains("sn", bySampleUser);
            Assert.DoesNotContain("uniqueMember", bySampleUser);
            ldap.FetchAllSchemaFields = true;
            StringList allFields = DirectoryImportManager.FetchDirectorySchema(ldap);
            Assert.Contains("uid", allFields);
            Assert.Contains("uniqueMember", allFields);

            StringList adSchema = DirectoryImportManager.FetchDirectorySchema(ad);
            Assert.Contains("sAMAccountName", adSchema);
            Assert.Contains("objectSid", adSchema);
            Assert.Contains("givenName", adSchema);

            // The user class list is expected to hold both LDAP person classes and the Active
            // Directory "user" class.
            StringList userClasses = LDAPReader.FetchUserClasses(ldap);
            Assert.Contains("person", userClasses);
            Assert.Contains("inetOrgPerson", userClasses);
            Assert.Contains("user", userClasses);
        }

        [Fact]
        public void FieldMappingsAreValidatedAgainstTheSchema()
        {
            DirectoryLocation ldap = DirectoryServer.Location("LDAP People");
            var unknown = new ImportField("Phone", "USERDEF_1", "noSuchAttribute", null, null, false, true, true, false, -1);
            // An unknown attribute alone makes a mapping invalid. A fallback built from attributes
            // that exist keeps it valid.
            var fallback = new ImportField("Name", "FULLNAME", "noSuchAttribute", "givenName+[ ]+sn", null, false, true, true, false, -1);
            ldap.UserFields.Add(unknown);
            ldap.TechnicianFields.Add(fallback);

            DirectoryImportManager.ValidateFieldMappings(ldap);

            Assert.False(unknown.IsMappingValid);
            Assert.True(fallback.IsMappingValid);
            // The FULLNAME user mapping already configured on this location is validated in the
            // same pass.
            Assert.True(ldap.UserFields.GetImportFieldByColumnName("FULLNAME").IsMappingValid);

            // Port 1 is expected to refuse the connection. For this LDAP location the failure
            // surfaces as an exception.
            Assert.Throws<DirectoryConnectionFailedException>(() =>
                DirectoryImportManager.ValidateFieldMappings(DirectoryServer.LdapLocation("127.0.0.1:1/dc=example,dc=test")));
            var unreachable = new DirectoryLocation(DirectoryType.ActiveDirectory, "LDAP://127.0.0.1:1", DirectoryServer.AdminDn, DirectoryServer.Password);
            unreachable.UserFields.Add(unknown);
            // For the Active Directory location the same failure is logged instead of thrown, and
            // the mapping is still marked invalid.
            string log = DirectoryServer.SystemLogOf(() => DirectoryImportManager.ValidateFieldMappings(unreachable));
            Assert.Contains("BusinessLogic\tError\tThe directory schema could not be read.", log);
            Assert.False(unknown.IsMappingValid);
        }
    }
}
