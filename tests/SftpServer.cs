/*
 * Runs as an xUnit collection fixture, created once for every test class in the "sftp" collection.
 * The constructor finds the server script by walking up from the test output folder and starts the
 * server in a fresh temp folder. It then reads back the port, user and key file that the script
 * prints. Dispose stops the server and deletes the whole temp folder. The helper methods create
 * unique folders, write files with old modification times and list folder entries in a stable
 * order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PriraTor.Connectors.Sdk.Host;
using PriraTor.Connectors.Sftp.Library;
using Xunit;

namespace PriraTor.Connectors.Sftp.Tests
{
    /// <summary>
    /// The local OpenSSH server, started once for all tests by scripts/sftp-server.sh. Remote
    /// paths are absolute local paths under Root.
    /// </summary>
    public class SftpServer : IDisposable
    {
        /// <summary>
        /// A unique temp folder for each fixture, holding the server root and whatever the script
        /// keeps there.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sftp-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _script;

        public SftpServer()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up parent folders until scripts/sftp-server.sh is found; reaching the
            // filesystem root without it makes dir null and throws.
            while (!File.Exists(Path.Combine(dir.FullName, "scripts", "sftp-server.sh")))
            {
                dir = dir.Parent;
            }
            _script = Path.Combine(dir.FullName, "scripts", "sftp-server.sh");
            Root = Directory.CreateDirectory(Path.Combine(_folder, "root")).FullName;

            // Expects one line of space-separated Key=Value pairs, such as "Port=2222 Username=u
            // KeyFile=/k". ToDictionary throws on a repeated key, and a missing key throws when it
            // is indexed below.
            var values = Script("start").Trim().Split(' ').Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]);
            Port = int.Parse(values["Port"]);
            Username = values["Username"];
            KeyFile = values["KeyFile"];
        }

        public string Root { get; }
        public int Port { get; }
        public string Username { get; }
        public string KeyFile { get; }

        public ConnectionParams Parameters => new ConnectionParams { Server = "127.0.0.1", Port = Port, Username = Username, KeyFile = KeyFile };

        /// <summary>
        /// Fills the connection settings that a connector defined.
        /// </summary>
        public void Fill(SettingCollection connection_settings)
        {
            connection_settings["Server"].Value = "127.0.0.1";
            connection_settings["Port"].Value = Port.ToString();
            connection_settings["Username"].Value = Username;
            connection_settings["KeyFile"].Value = KeyFile;
        }

        /// <summary>
        /// A new empty folder under Root.
        /// </summary>
        public string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Writes a file whose modification time is a minute ago, so the client does not take it
        /// for one being written.
        /// </summary>
        public static string AddFile(string folder, string name, string content = null)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, content ?? name);
            // One minute old is beyond the 30-second window in which the client refuses a file as
            // still changing.
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-1));
            return path;
        }

        public static string[] Names(string folder)
        {
            // Ordinal sorting gives the same order on any culture, with uppercase before
            // lowercase, so "a.PDF" comes before "b.txt".
            return Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(x => x, System.StringComparer.Ordinal).ToArray();
        }

        private string Script(string command)
        {
            // The script path and the folder are quoted, while the command word is passed as it
            // is.
            var info = new ProcessStartInfo("bash", $"\"{_script}\" {command} \"{_folder}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                // The output is read fully before WaitForExit, so a full output pipe cannot block
                // the script.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            Script("stop");
            Directory.Delete(_folder, true);
        }
    }

    /// <summary>
    /// Ties the "sftp" collection name to the SftpServer fixture.
    /// </summary>
    [CollectionDefinition("sftp")]
    public class SftpCollection : ICollectionFixture<SftpServer>
    {
    }
}
