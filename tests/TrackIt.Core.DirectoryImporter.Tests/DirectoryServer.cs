using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TrackIt.Core.DirectoryImporter;
using TrackIt.Core.SystemLog;
using Xunit;

namespace TrackIt.Core.DirectoryImporter.Tests
{
    /// <summary>
    /// Starts the directory server of stubs/directory once for the run. The tests share the
    /// configuration and system log files of the output folder, so they run one at a time.
    /// </summary>
    public class DirectoryServer
    {
        public const string AdminDn = "cn=admin,dc=example,dc=test";
        public const string Password = "secret";

        public DirectoryServer()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "directory", "start.sh")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            using (Process start = Process.Start("bash", Path.Combine(root, "stubs", "directory", "start.sh")))
            {
                start.WaitForExit();
                Assert.Equal(0, start.ExitCode);
            }
        }

        /// <summary>
        /// Puts the example's configuration in place and returns its locations.
        /// </summary>
        public static DirectoryLocationCollection ResetConfiguration()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ExampleConfiguration.xml"),
                Path.Combine(AppContext.BaseDirectory, "TrackIt.Core.DirectoryImporter.config.xml"), true);
            return DirectoryImportManager.GetAllDirectoryLocations();
        }

        public static DirectoryLocation Location(string name)
        {
            return ResetConfiguration().Single(location => location.Name == name);
        }

        public static DirectoryLocation LdapLocation(string path)
        {
            return new DirectoryLocation(DirectoryType.LDAP, path, AdminDn, Password, "inetOrgPerson") { IsEnabled = true };
        }

        /// <summary>
        /// The system log entries written while the action ran.
        /// </summary>
        public static string SystemLogOf(Action action)
        {
            string path = Path.Combine(AppContext.BaseDirectory, SystemLogHelper.LogFileName);
            long start = File.Exists(path) ? new FileInfo(path).Length : 0;
            action();
            if (!File.Exists(path))
            {
                return string.Empty;
            }
            using (var log = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                log.Seek(start, SeekOrigin.Begin);
                return new StreamReader(log).ReadToEnd();
            }
        }
    }

    [CollectionDefinition("Directory")]
    public class DirectoryCollection : ICollectionFixture<DirectoryServer>
    {
    }
}
