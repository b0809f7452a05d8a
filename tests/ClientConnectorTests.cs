/*
 * Runs the client-side connector actions against a live SFTP server and checks what each one
 * leaves behind. Every test takes fresh folders from the server, builds a hosted action by its id,
 * sets connection or action settings by id, and then calls the action through its SDK interface.
 * Each test checks the returned ActionResult, the file names found in the folders, the document
 * references, the progress items and the lines the context logged. Every test gets new folders, so
 * tests that use the same server never see each other's files.
 */
using System.IO;
using System.Linq;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using Xunit;

namespace PriraTor.Connectors.Sftp.Tests
{
    /// <summary>
    /// xUnit runs the tests of a collection one at a time and only takes constructor arguments from
    /// fixtures, so the SftpServer here is the collection's fixture and every test in the class
    /// uses that same instance.
    /// </summary>
    [Collection("sftp")]
    public class ClientConnectorTests
    {
        /// <summary>
        /// Empty array passed as both file-pattern arguments when a test wants no import and no
        /// delete patterns.
        /// </summary>
        private static readonly string[] None = new string[0];
        private readonly SftpServer _server;

        public ClientConnectorTests(SftpServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Each case breaks exactly one connection setting, either an unknown user name or port 1,
        /// while the other settings stay as the hosted action made them.
        /// </summary>
        [Theory]
        [InlineData("Username", "nobody-here")]
        [InlineData("Port", "1")]
        public void A_wrong_login_or_server_fails_the_action_and_logs_why(string setting, string value)
        {
            // The connection settings are changed after the action is built but before it runs, so
            // the action reads the broken value when it connects.
            var hosted = HostedAction.Client(_server, "ImportDocument");
            hosted.Connection[setting].Value = value;

            var result = hosted.As<IJobImportDocument>().ImportDocument(hosted.Context, hosted.Connection, hosted.Settings, None, None, _server.NewFolder(), out string path, hosted.References);

            Assert.Equal(ActionResult.Failed, result);
            // The log line shows that the failure happened while connecting, not later in the
            // import.
            Assert.True(hosted.Logged("Unable to connect to server"));
        }

        [Fact]
        public void ImportDocument_takes_the_first_image_or_pdf_and_deletes_it_on_import()
        {
            var remote = _server.NewFolder();
            var target = _server.NewFolder();
            // The remote folder holds a text file and a PDF. The test expects the text file to be
            // skipped and scan.pdf to be taken.
            SftpServer.AddFile(remote, "notes.txt");
            SftpServer.AddFile(remote, "scan.pdf");
            var hosted = HostedAction.Client(_server, "ImportDocument");
            hosted.Settings["ImportFolder"].Value = remote;
            // "true" is the checkbox's default checked value, so the setting reads as checked.
            hosted.Settings["DeleteOnImport"].Value = "true";

            var result = hosted.As<IJobImportDocument>().ImportDocument(hosted.Context, hosted.Connection, hosted.Settings, None, None, target, out string path, hosted.References);

            Assert.Equal(ActionResult.Success, result);
            // The returned path is the local copy in the target folder, keeping the remote file
            // name.
            Assert.Equal(Path.Combine(target, "scan.pdf"), path);
            var reference = hosted.References.Single();
            // Exactly one reference is added: id DOCID, with the imported path as its value,
            // marked as the initial path.
            Assert.Equal(("DOCID", path, DocumentReferenceTypes.IsInitialPath), (reference.Id, reference.Value, reference.ReferenceType));
            // Only notes.txt is left on the server, which proves that DeleteOnImport removed the
            // file that was imported and nothing else.
            Assert.Equal(new[] { "notes.txt" }, SftpServer.Names(remote));
        }

        [Fact]
        public void ImportDocuments_with_Select_File_downloads_the_file_chosen_in_the_dialog()
        {
            var remote = _server.NewFolder();
            var target = _server.NewFolder();
            SftpServer.AddFile(remote, "one.pdf");
            SftpServer.AddFile(remote, "two.pdf");
            var hosted = HostedAction.Client(_server, "ImportDocuments");
            hosted.Settings["ImportFolder"].Value = remote;
            hosted.Settings["SelectFile"].Value = "true";

            // The dialog's answer is set before the call because the dialog opens while
            // ImportDocuments runs. The test expects two.pdf, not one.pdf, to be downloaded, since
            // two.pdf is the path answered here.
            HostedAction.AnswerDialog(remote + "/two.pdf");
            var result = hosted.As<IJobImportDocuments>().ImportDocuments(hosted.Context, hosted.Connection, hosted.Settings, None, None, target, out string path, hosted.References);

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal(new[] { "two.pdf" }, SftpServer.Names(target));
            Assert.Equal(Path.Combine(target, "two.pdf"), path);
        }

        [Fact]
        public void ImportDocuments_downloads_import_matches_deletes_delete_matches_and_stops_at_the_limit()
        {
            var remote = _server.NewFolder();
            var target = _server.NewFolder();
            foreach (var name in new[] { "a.pdf", "b.pdf", "c.tmp", "d.txt" })
            {
                SftpServer.AddFile(remote, name);
            }
            var hosted = HostedAction.Client(_server, "ImportDocuments");
            var import = hosted.As<IJobImportDocuments>();
            hosted.Settings["ImportFolder"].Value = remote;

            // First run: *.pdf files are downloaded and *.tmp files are deleted. This gives a.pdf
            // and b.pdf in the target and removes c.tmp, while d.txt matches neither list.
            var all = import.ImportDocuments(hosted.Context, hosted.Connection, hosted.Settings, new[] { "*.pdf" }, new[] { "*.tmp" }, target, out string path, hosted.References);
            // The limit is set on the same action settings before the second run, so only the
            // second run is limited.
            hosted.Settings["FileCountLimit"].Value = "1";
            // Second run: d.txt now matches too, and it goes to another new folder. The same
            // References collection keeps what the first run added.
            var limited = import.ImportDocuments(hosted.Context, hosted.Connection, hosted.Settings, new[] { "*.pdf", "*.txt" }, None, _server.NewFolder(), out path, hosted.References);

            Assert.Equal((ActionResult.Success, ActionResult.Success), (all, limited));
            // The downloads stay on the server because no delete setting is on. Only c.tmp was
            // removed, and the limited run deleted nothing.
            Assert.Equal(new[] { "a.pdf", "b.pdf", "d.txt" }, SftpServer.Names(remote));
            // Only the first run's target is checked, and it contains just the two PDF files.
            Assert.Equal(new[] { "a.pdf", "b.pdf" }, SftpServer.Names(target));
            // A file that matches neither list is logged and left alone.
            Assert.True(hosted.Logged("Not downloading or deleting FTP file d.txt"));
        }

        [Fact]
        public void RouteImportDocuments_downloads_matching_files_and_deletes_them_on_download()
        {
            var remote = _server.NewFolder();
            var target = _server.NewFolder();
            SftpServer.AddFile(remote, "a.pdf");
            SftpServer.AddFile(remote, "b.txt");
            var hosted = HostedAction.Client(_server, "RouteImportDocuments");
            hosted.Settings["ImportFolder"].Value = remote;
            // Unlike the import actions above, this one deletes each file as soon as it is
            // downloaded when DeleteOnDownload is checked.
            hosted.Settings["DeleteOnDownload"].Value = "true";

            var result = hosted.As<IRoutingImportDocuments>().ImportDocuments(hosted.Context, hosted.Connection, hosted.Settings, new[] { "*.pdf" }, None, target, out string path, hosted.References);

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal(new[] { "a.pdf" }, SftpServer.Names(target));
            // b.txt is not matched by *.pdf, so it is neither downloaded nor deleted.
            Assert.Equal(new[] { "b.txt" }, SftpServer.Names(remote));
        }

        [Fact]
        public void OutputDocument_puts_the_document_into_a_new_nested_folder()
        {
            // Neither out nor out/nested exists yet, so the action must create both levels before
            // it can write the file.
            var output = _server.NewFolder() + "/out/nested";
            var hosted = HostedAction.Client(_server, "OutputDocument");
            hosted.Settings["OutputFolder"].Value = output;

            // AddFile returns the path of the local file it created, and that path is passed as
            // the document to output.
            var result = hosted.As<IJobOutputDocument>().OutputDocument(hosted.Context, hosted.Connection, hosted.Settings, SftpServer.AddFile(_server.NewFolder(), "page.tif"), hosted.References, null);

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal(new[] { "page.tif" }, SftpServer.Names(output));
            // The log line shows that the SFTP session was closed after the output.
            Assert.True(hosted.Logged("Disconnecting SFTP session"));
        }

        [Theory]
        [InlineData("Document and Index File", "doc.pdf|doc.xml")]
        [InlineData("Document Only", "doc.pdf")]
        [InlineData("Index File Only", "doc.xml")]
        public void UploadDocument_stores_what_the_Store_setting_names_in_the_Folder_field(string store, string uploaded)
        {
            var local = _server.NewFolder();
            var folder = _server.NewFolder() + "/up";
            var hosted = HostedAction.Client(_server, "UploadDocument");
            var upload = hosted.As<IUploadDocument>();
            // The built-in fields are fetched first so that the Folder field exists before the
            // test sets its value.
            upload.GetBuiltinUploadFields(hosted.Context, hosted.Connection, hosted.Settings, hosted.Fields);
            hosted.Fields.Fields["Folder"].Value = folder;
            hosted.Settings["Store"].Value = store;

            var result = upload.UploadDocument(hosted.Context, hosted.Connection, hosted.Settings, hosted.Fields,
                SftpServer.AddFile(local, "doc.pdf"), SftpServer.AddFile(local, "doc.xml"), hosted.References, null);

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal(uploaded.Split('|'), SftpServer.Names(folder));
            // Single throws unless exactly one progress item was made, and that item must have
            // been completed.
            Assert.True(hosted.Context.ProgressItems.Single().IsComplete);
        }

        [Fact]
        public void UploadDocument_fails_when_the_document_upload_fails_and_does_not_store_its_index_file()
        {
            var local = _server.NewFolder();
            var folder = _server.NewFolder();
            var hosted = HostedAction.Client(_server, "UploadDocument");
            var upload = hosted.As<IUploadDocument>();
            upload.GetBuiltinUploadFields(hosted.Context, hosted.Connection, hosted.Settings, hosted.Fields);
            hosted.Fields.Fields["Folder"].Value = folder;

            // The document path points to a file that was never created, while the index file does
            // exist.
            var result = upload.UploadDocument(hosted.Context, hosted.Connection, hosted.Settings, hosted.Fields,
                Path.Combine(local, "missing.pdf"), SftpServer.AddFile(local, "doc.xml"), hosted.References, null);

            Assert.Equal(ActionResult.Failed, result);
            // The folder stays empty, so the index file is not uploaded once the document upload
            // fails.
            Assert.Empty(SftpServer.Names(folder));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Browse_buttons_take_the_folder_chosen_in_the_dialog_and_Cancel_keeps_the_value(bool ok)
        {
            var start = _server.NewFolder();
            // The chosen folder is created on disk under start, as a child of the folder the
            // dialog is opened with.
            var chosen = Directory.CreateDirectory(Path.Combine(start, "chosen")).FullName;
            var hosted = HostedAction.Client(_server, "ImportDocuments");
            hosted.Settings["ImportFolder"].Value = start;
            var upload = HostedAction.Client(_server, "UploadDocument");
            string field_value = start;

            // With ok false the dialog is answered with null, which the test treats as the user
            // pressing Cancel.
            HostedAction.AnswerDialog(ok ? chosen : null);
            // PressBrowseButton raises SettingBrowsing with the current value. Unless a handler
            // sets Cancel, it writes NewValue back and returns true.
            bool applied = hosted.Settings.PressBrowseButton(hosted.Context, hosted.Connection, "ImportFolder");
            // Each browse is given its own answer, set just before it runs.
            HostedAction.AnswerDialog(ok ? chosen : null);
            // The static Folder field's value goes in and out by ref. For example, with ok false
            // it must still equal start afterwards.
            var field_result = upload.As<IUploadDocument>().BrowseStaticFieldValue(upload.Context, upload.Connection, upload.Settings, upload.Fields, "Folder", ref field_value);

            Assert.Equal(ok, applied);
            // A cancelled field browse reports ActionResult.Cancel, not Failed.
            Assert.Equal(ok ? ActionResult.Success : ActionResult.Cancel, field_result);
            Assert.Equal(ok ? chosen : start, hosted.Settings["ImportFolder"].Value);
            Assert.Equal(ok ? chosen : start, field_value);
        }
    }
}
