/*
 * Loads import scripts and runs them through DirectoryImporterScriptController. The script reads
 * directory attributes through GetField, writes record fields through SetField and can flag the
 * object to be skipped. Script errors are expected in the system log with their position.
 */
using System.Collections.Generic;
using System.IO;
using TrackIt.Core.DirectoryImporter;
using Xunit;

namespace TrackIt.Core.DirectoryImporter.Tests
{
    [Collection("Directory")]
    public class ScriptTests
    {
        /// <summary>
        /// GetField answers only "mail". SetField writes into the caller's record, so runs that
        /// share a record overwrite each other's fields.
        /// </summary>
        private static DirectoryImporterScriptController Run(string scriptText, Dictionary<string, string> record)
        {
            var script = new DirectoryImporterScriptController { ScriptText = scriptText };
            script.GetField += name => name == "mail" ? "jsmith@example.test" : null;
            script.SetField += (name, value) => record[name] = value;
            script.Run();
            return script;
        }

        [Fact]
        public void ImportScriptIsLoadedAndRun()
        {
            DirectoryLocation ldap = DirectoryServer.Location("LDAP People");
            // The configured script path is made relative to the test output directory.
            ldap.ScriptPath = Path.Combine(System.AppContext.BaseDirectory, ldap.ScriptPath);
            var record = new Dictionary<string, string>();

            DirectoryImporterScriptController script = Run(DirectoryImportManager.LoadScriptText(ldap), record);

            Assert.Equal("jsmith@example.test", record["USERDEF_2"]);
            Assert.False(script.ShouldSkip);
            // The script contains a comment line, the "Call" form and a trailing comment after the
            // statement. The doubled quotes in the string are expected to become a single quote.
            Assert.True(Run("' skip this one\r\nCall SetSkip(True)\r\nSetTIField \"TITLE\", \"Say \"\"hi\"\"\" ' a note", record).ShouldSkip);
            Assert.Equal("Say \"hi\"", record["TITLE"]);
            // A missing script file yields null rather than an exception.
            ldap.ScriptPath = "no-such-script.vbs";
            Assert.Null(DirectoryImportManager.LoadScriptText(ldap));
        }

        [Fact]
        public void ScriptErrorIsLoggedWithItsLineAndColumn()
        {
            var record = new Dictionary<string, string>();
            DirectoryImporterScriptController script = null;

            string log = DirectoryServer.SystemLogOf(() => script = Run("SetSkip True\nSetTIField \"TITLE\" GetDsField(\"mail\")\nSetSkip False", record));

            Assert.True(script.ShouldSkip);
            Assert.Contains("GenericError\tError\tThe import script failed.", log);
            Assert.Contains("Import script error at line 2, column 20: Expected end of statement", log);
        }
    }
}
