/*
 * Tests SftpClient directly over a live connection to the shared local server. Remote paths are
 * plain local folders under the server root, so each test sets up and checks remote files with
 * File and Directory. The tests cover download filtering, limits and deletion, local name clashes,
 * refusing recently changed files, upload folder creation, folder listing and a refused login.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using PriraTor.Connectors.Sdk.Host;
using PriraTor.Connectors.Sftp.Library;
using Xunit;

namespace PriraTor.Connectors.Sftp.Tests
{
    [Collection("sftp")]
    public class SftpClientTests
    {
        private readonly SftpServer _server;
        private readonly SftpClient _client;

        public SftpClientTests(SftpServer server)
        {
            _server = server;
            _client = new SftpClient(new ConsoleContext());
            // xUnit creates a new instance for each test, so every test gets its own connected
            // client and fails early if the connection fails.
            Assert.True(_client.Connect(server.Parameters).Success);
        }

        [Fact]
        public void DownloadFiles_takes_matching_files_and_deletes_delete_only_matches()
        {
            var remote = _server.NewFolder();
            var local = _server.NewFolder();
            SftpServer.AddFile(remote, "a.PDF");
            SftpServer.AddFile(remote, "b.txt");
            SftpServer.AddFile(remote, "c.tmp");
            Directory.CreateDirectory(Path.Combine(remote, "sub.pdf"));
            // Makes a symbolic link with the host's ln command; the test expects it to stay on the
            // server and not be downloaded.
            Process.Start("ln", $"-s a.PDF \"{Path.Combine(remote, "link.pdf")}\"").WaitForExit();
            // Written without AddFile, so its modification time is now and the client is expected
            // to treat it as still being written.
            File.WriteAllText(Path.Combine(remote, "new.pdf"), "being written");

            // Include patterns are separated by '|', and "*.tmp" is the delete-only pattern. The
            // assertions expect a.PDF to match "*.pdf" regardless of case, c.tmp to be deleted
            // without being downloaded, and b.txt, the folder, the link and new.pdf to be left
            // alone.
            var result = _client.DownloadFiles(remote, "*.pdf|*.png", "*.tmp", local, false, 0);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(new[] { Path.Combine(local, "a.PDF") }, result.Value);
            // The downloaded copy holds the file's own name, because AddFile wrote the name as
            // content.
            Assert.Equal("a.PDF", File.ReadAllText(result.Value[0]));
            Assert.Equal(new[] { "a.PDF", "b.txt", "link.pdf", "new.pdf", "sub.pdf" }, SftpServer.Names(remote));
        }

        [Fact]
        public void DownloadFiles_defaults_to_all_files_and_stops_at_the_limit()
        {
            var remote = _server.NewFolder();
            var local = _server.NewFolder();
            SftpServer.AddFile(remote, "README");
            SftpServer.AddFile(remote, "a.txt");
            SftpServer.AddFile(remote, "b.txt");

            // Empty patterns and a limit of 0 are expected to download all three files.
            var all = _client.DownloadFiles(remote, "", "", local, false, 0);
            // Null patterns with delete on and a limit of 2 should take two of the three files off
            // the server, leaving one.
            var limited = _client.DownloadFiles(remote, null, null, _server.NewFolder(), true, 2);

            Assert.Equal(new[] { "README", "a.txt", "b.txt" }, all.Value.Select(Path.GetFileName).OrderBy(x => x, System.StringComparer.Ordinal));
            Assert.Equal(2, limited.Value.Count);
            Assert.Single(SftpServer.Names(remote));
        }

        [Fact]
        public void DownloadFile_adds_a_suffix_to_an_existing_local_name_and_deletes_the_server_file()
        {
            var remote = _server.NewFolder();
            var local = _server.NewFolder();
            var remote_file = SftpServer.AddFile(remote, "doc.pdf", "remote");
            File.WriteAllText(Path.Combine(local, "doc.pdf"), "local");

            // A local doc.pdf already exists, so the download is expected to be saved as doc_1.pdf
            // without touching the local file.
            var result = _client.DownloadFile(remote_file, local, true);

            Assert.Equal(Path.Combine(local, "doc_1.pdf"), result.Value);
            Assert.Equal("remote", File.ReadAllText(result.Value));
            Assert.Equal("local", File.ReadAllText(Path.Combine(local, "doc.pdf")));
            Assert.False(File.Exists(remote_file));
        }

        [Fact]
        public void DownloadFile_refuses_a_file_changed_in_the_last_30_seconds()
        {
            var remote = _server.NewFolder();
            File.WriteAllText(Path.Combine(remote, "new.pdf"), "x");

            // new.pdf was just written, so the download is refused and the file stays on the
            // server.
            var result = _client.DownloadFile(Path.Combine(remote, "new.pdf"), _server.NewFolder(), true);

            // A file changed while it is downloaded is kept on the server, and its local copy removed.
            var changing = SftpServer.AddFile(remote, "changing.pdf");
            var local = _server.NewFolder();
            // When the client logs that it is about to delete the remote file, the callback
            // touches that file, making it count as changed just before the delete.
            var client = new SftpClient((level, message, args) =>
            {
                if (message.StartsWith("Deleting FTP file - "))
                {
                    File.SetLastWriteTime(changing, System.DateTime.Now);
                }
            });
            client.Connect(_server.Parameters);
            var changed = client.DownloadFile(changing, local, true);

            Assert.False(result.Success);
            Assert.True(File.Exists(Path.Combine(remote, "new.pdf")));
            Assert.Equal((false, "Unable to delete FTP file " + changing), (changed.Success, changed.ErrorMessage));
            Assert.True(File.Exists(changing));
            Assert.Empty(SftpServer.Names(local));
        }

        [Fact]
        public void UploadFile_creates_each_missing_folder_level()
        {
            var remote = _server.NewFolder();
            var document = SftpServer.AddFile(_server.NewFolder(), "up.txt", "content");

            Assert.True(_client.UploadFile(document, remote + "/one/two").Success);
            // The same upload with backslash separators must also create the missing folder.
            Assert.True(_client.UploadFile(document, remote.Replace('/', '\\') + @"\three").Success);

            Assert.Equal("content", File.ReadAllText(Path.Combine(remote, "one", "two", "up.txt")));
            Assert.True(File.Exists(Path.Combine(remote, "three", "up.txt")));
        }

        [Fact]
        public void GetFolderChildren_gives_full_node_paths()
        {
            var remote = _server.NewFolder();
            SftpServer.AddFile(remote, "f.pdf", "12345");
            Directory.CreateDirectory(Path.Combine(remote, "d"));

            // The path is passed with a trailing slash, yet the node paths are expected without a
            // doubled separator.
            var nodes = _client.GetFolderChildren(remote + "/").Value.OrderBy(x => x.Name).ToList();

            Assert.Equal(new[] { remote + "/d", remote + "/f.pdf" }, nodes.Select(x => x.Path));
            Assert.True(nodes[0].IsDirectory);
            Assert.Equal(5, nodes[1].Size);
            Assert.Equal(".pdf", nodes[1].Extension);
        }

        [Fact]
        public void Connect_gives_an_error_for_a_refused_login()
        {
            var parameters = _server.Parameters;
            // Parameters builds a new ConnectionParams on every read, so changing this copy leaves
            // the fixture untouched.
            parameters.Username = "nobody-here";

            var result = new SftpClient(new ConsoleContext()).Connect(parameters);

            Assert.False(result.Success);
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
        }
    }
}
