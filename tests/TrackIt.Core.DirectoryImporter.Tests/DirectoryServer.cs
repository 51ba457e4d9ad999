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
        /// The connections to the directory server that this process holds open: its sockets that
        /// /proc/net/tcp lists as established (01) to port 389 (0185).
        /// </summary>
        public static int OpenConnections()
        {
            var sockets = File.ReadLines("/proc/net/tcp").Skip(1)
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields[2].EndsWith(":0185") && fields[3] == "01")
                .Select(fields => "socket:[" + fields[9] + "]").ToList();
            return new DirectoryInfo("/proc/self/fd").GetFileSystemInfos().Count(fd => sockets.Contains(fd.LinkTarget));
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
