/*
 * Tests how per-object import results are counted into a DirectoryImportState, how
 * LogImportResults turns those counts and value maps into system log text, and how a
 * DirectoryObject composes field values. The log is captured with DirectoryServer.SystemLogOf
 * around the call and compared as text. Each logging test first resets the shared directory
 * configuration. The "Directory" collection keeps these tests from running in parallel with other
 * tests in that collection.
 */
using System.Collections.Specialized;
using TrackIt.Core.DirectoryImporter;
using Xunit;

namespace TrackIt.Core.DirectoryImporter.Tests
{
    [Collection("Directory")]
    public class ResultsTests
    {
        /// <summary>
        /// Reads nameValues as alternating attribute name and value, so it needs an even count;
        /// each pair becomes a property holding one value.
        /// </summary>
        private static DirectoryObject Person(ItemType type, params string[] nameValues)
        {
            var directoryObject = new DirectoryObject(type);
            for (int index = 0; index < nameValues.Length; index += 2)
            {
                var property = new MultiValuedProperty(nameValues[index]);
                property.Values.Add(nameValues[index + 1]);
                directoryObject.AddProperty(property);
            }
            return directoryObject;
        }

        /// <summary>
        /// The column is passed as both the first and second argument and the other arguments are
        /// fixed, so tests vary only the column, the directory attribute and the fallback
        /// expression.
        /// </summary>
        private static ImportField Field(string column, string externalName, string fallback = null)
        {
            return new ImportField(column, column, externalName, fallback, null, false, true, true, false, -1);
        }

        [Fact]
        public void ResultsAreCountedAndLoggedWithTheirValueTables()
        {
            DirectoryServer.ResetConfiguration();
            DirectoryLocation location = DirectoryServer.LdapLocation("127.0.0.1/dc=example,dc=test");
            location.UserFields.Add(Field("FULLNAME", "displayName", "givenName+[ ]+sn"));
            location.UserFields.Add(Field("TITLE", "title"));
            // TITLE is marked invalid so its column in the logged user table reads "<invalid
            // mapping>" rather than a value.
            location.UserFields[1].IsMappingValid = false;
            location.TechnicianFields.Add(Field("NAME", "uid"));
            var state = new DirectoryImportState();
            var results = new[]
            {
                DirectoryObjectProcessResult.Created, DirectoryObjectProcessResult.Updated, DirectoryObjectProcessResult.Failed,
                DirectoryObjectProcessResult.Duplicate, DirectoryObjectProcessResult.SkippedDisabled,
                DirectoryObjectProcessResult.SkippedVBScript, DirectoryObjectProcessResult.SkippedUnchanged
            };
            // Seven outcomes with the flag set and then Created and Updated with it cleared give 9
            // processed. The flag decides whether Created and Updated go to the user or the
            // technician counter, so each of those four counters ends at 1.
            foreach (DirectoryObjectProcessResult result in results)
            {
                DirectoryImportManager.UpdateImportStateResult(state, result, true);
            }
            DirectoryImportManager.UpdateImportStateResult(state, DirectoryObjectProcessResult.Created, false);
            DirectoryImportManager.UpdateImportStateResult(state, DirectoryObjectProcessResult.Updated, false);

            Assert.Equal(new[] { 9, 1, 1, 1, 1, 1, 1, 1, 1, 1 }, new[] { state.TotalProcessed, state.CreatedUsers, state.CreatedTechnicians, state.UpdatedUsers,
                state.UpdatedTechnicians, state.FailedImports, state.DuplicateImports, state.DisabledImports, state.SkippedVBScript, state.UnchangedImports });

            DirectoryObject technician = Person(ItemType.Technician, "uid", "tjones");
            // This user has no displayName, so its FULLNAME cell comes from the fallback
            // "givenName+[ ]+sn", which gives "Ann Lee".
            state.UpdatedObjectValuesMap[Person(ItemType.User, "givenname", "Ann", "sn", "Lee")] = new StringDictionary { { "ID", "7" } };
            state.UpdatedObjectValuesMap[technician] = new StringDictionary { { "name", "tjones" }, { "id", "8" } };
            // Only the technician has previous values, so only a technician "Previous" table is
            // expected.
            state.PreviousObjectValuesMap[technician] = new StringDictionary { { "name", "tj" } };
            string log = DirectoryServer.SystemLogOf(() => DirectoryImportManager.LogImportResults(location, state, false));

            // The 9 split as 1 unchanged, 1 failed, 2 created and 2 updated, leaving the 3
            // ignored: duplicate, disabled and VBScript-skipped.
            Assert.Contains("BusinessLogic\tInformation\tDirectory import from 127.0.0.1/dc=example,dc=test: 9 processed, 1 unchanged, 3 ignored, 1 failed, " +
                "1 technicians created, 1 users created, 1 technicians updated, 1 users updated.", log);
            // Each column except the last is padded to its widest cell. "Ann Lee" is padded to the
            // 8 characters of "FULLNAME", and "TITLE" is padded to the 17 of "<invalid mapping>".
            Assert.Contains("New user values:\nFULLNAME\tTITLE            \tID\nAnn Lee \t<invalid mapping>\t7\n", log.Replace("\r", ""));
            Assert.DoesNotContain("Previous user values:", log);
            // The map keys "name" and "id" print in upper case. NAME is padded to the 6 characters
            // of "tjones".
            Assert.Contains("New technician values:\nNAME  \tID\ntjones\t8\n", log.Replace("\r", ""));
            // A key missing from the previous values prints as "-". "tj" is padded to the 4
            // characters of "NAME".
            Assert.Contains("Previous technician values:\nNAME\tID\ntj  \t-\n", log.Replace("\r", ""));
        }

        [Fact]
        public void QuietScheduledCyclesAreNotLogged()
        {
            DirectoryServer.ResetConfiguration();
            DirectoryLocation location = DirectoryServer.LdapLocation("127.0.0.1/dc=example,dc=test");
            var state = new DirectoryImportState();
            DirectoryImportManager.UpdateImportStateResult(state, DirectoryObjectProcessResult.SkippedUnchanged, true);
            DirectoryImportManager.UpdateImportStateResult(state, DirectoryObjectProcessResult.Duplicate, false);

            // With only unchanged and duplicate results, nothing is logged when the last argument
            // is false. Setting it to true forces the summary out.
            Assert.Empty(DirectoryServer.SystemLogOf(() => DirectoryImportManager.LogImportResults(location, state, false)));
            Assert.Contains("2 processed", DirectoryServer.SystemLogOf(() => DirectoryImportManager.LogImportResults(location, state, true)));
            // A single failure is enough to make the summary log even with the last argument
            // false.
            DirectoryImportManager.UpdateImportStateResult(state, DirectoryObjectProcessResult.Failed, true);
            Assert.Contains("1 failed", DirectoryServer.SystemLogOf(() => DirectoryImportManager.LogImportResults(location, state, false)));
        }

        [Fact]
        public void FieldValuesJoinPartsWithStaticTextAndFallBack()
        {
            DirectoryObject person = Person(ItemType.User, "givenname", "Ann", "sn", "Lee");

            // Parts split on "+", names match regardless of case, and bracketed parts are literal
            // text.
            Assert.Equal("Ann Lee", person.GetFieldValue("givenName+[ ]+sn"));
            // Spaces around parts are trimmed, but spaces inside brackets are kept.
            Assert.Equal("Mr Lee", person.GetFieldValue(" [Mr ] + SN "));
            // If any referenced attribute is missing, the whole value is null.
            Assert.Null(person.GetFieldValue("displayName+title"));
            Assert.Equal("Ann Lee", person.GetFieldValue(Field("FULLNAME", "displayName", "givenName+[ ]+sn")));
            // The fallback is used only when the main attribute has no value. Here givenName
            // exists, so "sn" is ignored.
            Assert.Equal("Ann", person.GetFieldValue(Field("FULLNAME", "givenName", "sn")));
            // An empty fallback counts as no fallback, so a missing attribute yields null.
            Assert.Null(person.GetFieldValue(Field("TITLE", "title", "")));
        }
    }
}
