/*
 * Checks that the importer's XML configuration in the output folder is read, saved and defaulted
 * as expected. The first test copies in the example configuration and reads its locations, its
 * import settings and the default per-type mappings. The second deletes the file, saves two
 * locations through the configuration manager, reads them back and then removes one. The third
 * writes a hand-made file with unusable values and checks which settings keep what was written and
 * which fall back. All three overwrite or delete the same config file, so they depend on the
 * shared collection running them one at a time.
 */
using System;
using System.IO;
using System.Linq;
using TrackIt.Core.DirectoryImporter;
using Xunit;

namespace TrackIt.Core.DirectoryImporter.Tests
{
    /// <summary>
    /// Joining the "Directory" collection shares the DirectoryServer fixture and serializes these
    /// tests with the other suites that touch the same config and system log files.
    /// </summary>
    [Collection("Directory")]
    public class ConfigurationTests
    {
        [Fact]
        public void LocationsImportSettingsAndDefaultMappingsAreReadFromConfiguration()
        {
            // ResetConfiguration overwrites the config file with ExampleConfiguration.xml before
            // reading, so locations saved by other tests cannot leak in.
            DirectoryLocationCollection locations = DirectoryServer.ResetConfiguration();

            Assert.Equal(new[] { "LDAP People", "AD Corp" }, locations.Select(location => location.Name));
            DirectoryLocation ad = locations[1];
            Assert.Equal(DirectoryType.ActiveDirectory, ad.DirectoryType);
            Assert.True(ad.IsEnabled && ad.IncrementalImport && !ad.UseAnonymousAuthentication);
            // The example stores the password in a form the manager decrypts on read, and the
            // result must equal the fixture's password.
            Assert.Equal(DirectoryServer.Password, ad.DecryptedPassword);
            Assert.Equal("IT Staff", ad.TechnicianItems.Single().Name);
            Assert.Equal(LicenseAllocationType.Named, ad.TechnicianItems[0].LicenseAllocation);
            Assert.Equal(DirectoryObjectClass.Group, ad.TechnicianItems[0].ObjectClass);
            ImportField fullName = ad.UserFields.GetImportFieldByColumnName("FULLNAME");
            // The FULLNAME field reads back with its fallback expression joining two attributes
            // and a metadata id of -1.
            Assert.Equal("givenName+[ ]+sn", fullName.ExternalNameFallback);
            Assert.Equal(-1, fullName.MetadataId);

            ImportSettings settings = DirectoryImportManager.GetImportSettings();
            // The example's import settings resolve to the class defaults for both separator and
            // timeout.
            Assert.Equal(ImportSettings.DefaultSeparator, settings.LogValueSeparator);
            Assert.Equal(ImportSettings.DefaultImportTimeout, settings.ImportTimeoutMinutes);

            // A fresh manager exposes the default mapping per directory type; Novell shares the
            // LDAP reader while Active Directory has its own.
            DirectoryMappingCollection mappings = new DirectoryImporterConfigurationManager().DefaultMappingConfiguration.DirectoryMappings;
            Assert.Equal(typeof(ActiveDirectoryReader).FullName, mappings[DirectoryType.ActiveDirectory].ImporterClassName);
            Assert.Equal(typeof(LDAPReader).FullName, mappings[DirectoryType.Novell].ImporterClassName);
            Assert.Equal(new[] { "inetOrgPerson", "organizationalPerson", "person" }, LDAPReader.GetDefaultUserClasses());
            Assert.Equal("sAMAccountName", mappings[DirectoryType.ActiveDirectory].TechnicianFields.GetImportFieldByColumnName("NAME").ExternalName);
        }

        [Fact]
        public void SavedLocationReadsBackTheSameWithAnEntryInTheSystemLog()
        {
            // Deleting the file first means the read-back below sees only what this test saved.
            File.Delete(Path.Combine(AppContext.BaseDirectory, "TrackIt.Core.DirectoryImporter.config.xml"));
            var location = DirectoryServer.LdapLocation("127.0.0.1/ou=People,dc=example,dc=test");
            location.Name = "Saved";
            location.ScriptPath = "saved.vbs";
            location.FetchAllSchemaFields = true;
            location.SkipExtraValidation = true;
            location.UserItems.Add(new UserImportItem(DirectoryObjectClass.User, "People", "LDAP://127.0.0.1/ou=People,dc=example,dc=test", LicenseAllocationType.Concurrent));
            location.UserFields.Add(new ImportField("Title", "TITLE", "title", null, "none", false, true, false, true, 12));
            // This location is disabled, has no name, user or password, and reads back below named
            // location0.
            var anonymous = new DirectoryLocation(DirectoryType.LDAP, "127.0.0.1", null, null) { IsEnabled = false };

            var configuration = new DirectoryImporterConfigurationManager().LocationConfiguration;
            configuration.DirectoryLocations = new DirectoryLocationCollection { location, anonymous };
            // Save(true) writes a system log entry, and SystemLogOf returns only the log text
            // appended while the save ran.
            string log = DirectoryServer.SystemLogOf(() => configuration.Save(true));

            Assert.Contains("Configuration\tModified\tThe directory importer configuration was changed.", log);
            string stored = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "TrackIt.Core.DirectoryImporter.config.xml"));
            // The password must not appear as plain element text in the stored XML.
            Assert.DoesNotContain(">" + DirectoryServer.Password + "<", stored);
            DirectoryLocationCollection readBack = DirectoryImportManager.GetAllDirectoryLocations();
            Assert.Equal(new[] { "Saved", "location0" }, readBack.Select(l => l.Name));
            // Whole-location equality, then item and field collections, must survive the save and
            // reload.
            Assert.Equal(location, readBack[0]);
            Assert.Equal(DirectoryServer.Password, readBack[0].DecryptedPassword);
            Assert.True(readBack[0].FetchAllSchemaFields && readBack[0].SkipExtraValidation);
            Assert.Equal<ImportItem>(location.UserItems[0], readBack[0].UserItems[0]);
            Assert.True(location.UserFields.Equals(readBack[0].UserFields));
            Assert.Equal(anonymous, readBack[1]);

            // A new manager rereads the saved file; dropping the second location and saving again
            // must leave only "Saved".
            configuration = new DirectoryImporterConfigurationManager().LocationConfiguration;
            configuration.DirectoryLocations.RemoveAt(1);
            configuration.Save(false);
            Assert.Equal(new[] { "Saved" }, DirectoryImportManager.GetAllDirectoryLocations().Select(l => l.Name));
        }

        [Fact]
        public void ImportSettingsFallBackToTheirDefaults()
        {
            // An empty separator and a negative timeout are rejected in favour of the defaults,
            // "TRUE" in capitals still reads as true, and the wrapper, absent from the file, stays
            // null.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "TrackIt.Core.DirectoryImporter.config.xml"),
                "<section name=\"TrackIt.Core.DirectoryImporter\"><section name=\"ImportSettings\">" +
                "<parameter name=\"valueSeparator\"></parameter><parameter name=\"importTimeoutMinutes\">-5</parameter>" +
                "<parameter name=\"importResultsVerboseLogging\">TRUE</parameter><parameter name=\"missingValueString\">n/a</parameter>" +
                "</section></section>");

            ImportSettings settings = DirectoryImportManager.GetImportSettings();

            Assert.Equal(ImportSettings.DefaultSeparator, settings.LogValueSeparator);
            Assert.Equal(ImportSettings.DefaultImportTimeout, settings.ImportTimeoutMinutes);
            Assert.True(settings.ImportResultsVerboseLogging);
            Assert.Equal("n/a", settings.MissingValueString);
            Assert.Null(settings.LogValueWrapper);
        }
    }
}
