/*
 * Tests the service connector against the shared local server, building a fresh
 * HostedAction.Service in each test and calling the action interfaces (IBrowse, IDownload,
 * IUpload) directly. The tests check the authorisation check and connection reuse, browsing with
 * its selectability settings, downloading with optional delete, and uploading for each Store
 * option. Each test works in its own NewFolder, so files from other tests on the same server never
 * show up in its listings.
 */
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using Xunit;

namespace PriraTor.Connectors.Sftp.Tests
{
    /// <summary>
    /// Joins the "sftp" collection, so these tests share the single SftpServer fixture, and xUnit
    /// does not run them in parallel with the other tests in that collection.
    /// </summary>
    [Collection("sftp")]
    public class ServiceConnectorTests
    {
        private readonly SftpServer _server;
        /// <summary>
        /// A default authorisation, which the connector is expected to accept; the second test
        /// swaps in an OAuth type to get a refusal.
        /// </summary>
        private readonly ClientAuthorisation _authorisation = new ClientAuthorisation();

        public ServiceConnectorTests(SftpServer server)
        {
            _server = server;
        }

        [Fact]
        public void CheckUserAuth_logs_in_with_the_key_file_and_reuses_the_pooled_connection()
        {
            var hosted = HostedAction.Service(_server, null);

            var first = hosted.ServiceConnector.CheckUserAuth(hosted.Context, hosted.Connection, _authorisation);
            var second = hosted.ServiceConnector.CheckUserAuth(hosted.Context, hosted.Connection, _authorisation);

            Assert.Equal(StatusCodes.Success, first.Status);
            Assert.Equal(StatusCodes.Success, second.Status);
            // The second check is expected to reuse the pooled connection from the first, and this
            // log line is the only sign of that.
            Assert.True(hosted.Logged("Using existing connection"));
        }

        [Fact]
        public void CheckUserAuth_gives_an_error_for_a_wrong_login_or_an_interactive_authorisation()
        {
            var hosted = HostedAction.Service(_server, null);
            // Run before the username is changed, so the authorisation type is the only thing that
            // differs from a working login.
            var interactive = hosted.ServiceConnector.CheckUserAuth(hosted.Context, hosted.Connection, new ClientAuthorisation { Type = InteractiveAuthorisationTypes.OAuth });
            // Changing a setting after Fill makes the server refuse the key login for this user.
            hosted.Connection["Username"].Value = "nobody-here";
            var wrong = hosted.ServiceConnector.CheckUserAuth(hosted.Context, hosted.Connection, _authorisation);

            Assert.Equal(new[] { "Not supported" }, interactive.Errors);
            Assert.Equal(StatusCodes.Error, wrong.Status);
            Assert.NotEmpty(wrong.Errors);
        }

        [Fact]
        public async Task Browse_gives_the_node_and_its_children_selectable_as_the_settings_say()
        {
            var folder = _server.NewFolder();
            SftpServer.AddFile(folder, "f.pdf", "12345");
            Directory.CreateDirectory(Path.Combine(folder, "d"));
            var hosted = HostedAction.Service(_server, "DocumentAndFolder");
            var browse = hosted.As<IBrowse>();

            // A null node asks for the root, which is expected to come back with Id "/" and Name
            // "Root".
            var root = await browse.GetNodeAsync(hosted.Context, hosted.Connection, _authorisation, hosted.Settings, null, CancellationToken.None);
            var node = await browse.GetNodeAsync(hosted.Context, hosted.Connection, _authorisation, hosted.Settings, folder, CancellationToken.None);
            var children = await browse.GetChildrenAsync(hosted.Context, hosted.Connection, _authorisation, hosted.Settings, folder, CancellationToken.None);
            // Flips the defaults, so folders become selectable and documents do not.
            hosted.Settings["BrowseDocuments"].Value = "false";
            hosted.Settings["BrowseFolders"].Value = "true";
            var folders_only = await browse.GetChildrenAsync(hosted.Context, hosted.Connection, _authorisation, hosted.Settings, folder, CancellationToken.None);
            // Asking for children of a file rather than a folder is expected to give an error
            // result instead of nodes.
            var not_folder = await browse.GetChildrenAsync(hosted.Context, hosted.Connection, _authorisation, hosted.Settings, folder + "/f.pdf", CancellationToken.None);

            Assert.Equal(("/", "Root"), (root.Node.Id, root.Node.Name));
            Assert.Equal(Path.GetFileName(folder), node.Node.Name);
            var file = children.Nodes.Single(x => x.Name == "f.pdf");
            var sub = children.Nodes.Single(x => x.Name == "d");
            Assert.Equal(new[] { "Id", "Name", "Size", "Type" }, children.Properties.Select(x => x.Id));
            // The size text comes from the 5-character content written above, so it reads "5
            // bytes".
            Assert.Equal(new[] { folder + "/f.pdf", "f.pdf", "5 bytes", "Document" }, file.Properties.Values);
            Assert.Equal(("Folder", true), (sub.Properties["Type"], sub.IsContainer));
            // With the default settings, documents are selectable and folders are not.
            Assert.Equal((true, false), (file.CanSelect, sub.CanSelect));
            // OrderBy puts false before true, so f.pdf comes first and d second, giving false then
            // true.
            Assert.Equal(new[] { false, true }, folders_only.Nodes.OrderBy(x => x.Name == "d").Select(x => x.CanSelect));
            Assert.Equal(new[] { "Path was not a folder" }, not_folder.Errors);
        }

        [Fact]
        public async Task Download_streams_the_remote_file_and_deletes_it_on_download()
        {
            var folder = _server.NewFolder();
            var kept = SftpServer.AddFile(folder, "kept.pdf", "kept bytes");
            var moved = SftpServer.AddFile(folder, "moved.pdf", "moved bytes");
            var hosted = HostedAction.Service(_server, "Document");
            var download = hosted.As<IDownload>();

            // Reads the whole content stream as text; disposing the reader also closes the stream.
            async Task<string> Read(string node)
            {
                var result = await download.GetContentStreamAsync(hosted.Context, hosted.Connection, _authorisation, hosted.Settings, node, CancellationToken.None);
                using (var reader = new StreamReader(result.ContentStream))
                {
                    return reader.ReadToEnd();
                }
            }

            // DeleteOnDownload is still at its default here, so kept.pdf stays on the server.
            Assert.Equal("kept bytes", await Read(kept));
            hosted.Settings["DeleteOnDownload"].Value = "true";
            Assert.Equal("moved bytes", await Read(moved));
            var missing = await download.GetContentStreamAsync(hosted.Context, hosted.Connection, _authorisation, hosted.Settings, folder + "/none.pdf", CancellationToken.None);

            // Only kept.pdf should remain, because moved.pdf was read after DeleteOnDownload was
            // turned on.
            Assert.Equal(new[] { "kept.pdf" }, SftpServer.Names(folder));
            // A missing remote file gives an Error status rather than an exception.
            Assert.Equal(StatusCodes.Error, missing.Status);
        }

        [Theory]
        [InlineData("Document and Index File", "doc.pdf|doc.xml")]
        [InlineData("Document Only", "doc.pdf")]
        [InlineData("Index File Only", "doc.xml")]
        public async Task Upload_stores_what_the_Store_setting_names_in_the_Folder_field(string store, string uploaded)
        {
            var local = _server.NewFolder();
            // Neither "new" nor "nested" exists yet, so the upload has to create both folder
            // levels.
            var target = _server.NewFolder() + "/new/nested";
            var hosted = HostedAction.Service(_server, "UploadDocument");
            var upload = hosted.As<IUpload>();
            // Defines the upload fields, which must exist before the "Folder" field can be
            // indexed.
            await upload.GetBuiltinUploadFieldsAsync(hosted.Context, hosted.Connection, _authorisation, hosted.Settings, hosted.Fields, CancellationToken.None);
            hosted.Fields.Fields["Folder"].Value = target;
            hosted.Settings["Store"].Value = store;

            var result = await upload.UploadDocumentAsync(hosted.Context, hosted.Connection, _authorisation, hosted.Settings, hosted.Fields,
                SftpServer.AddFile(local, "doc.pdf"), SftpServer.AddFile(local, "doc.xml"), hosted.References, CancellationToken.None);

            Assert.Equal(StatusCodes.Success, result.Status);
            // Names sorts with ordinal order, so "doc.pdf" comes before "doc.xml", matching the
            // order of the split string.
            Assert.Equal(uploaded.Split('|'), SftpServer.Names(target));
        }
    }
}
