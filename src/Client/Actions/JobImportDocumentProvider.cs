/*
 * Implements the single-document import action. It connects through the owning Connector, then
 * either lets the user pick one file in a browse dialog or downloads from the configured import
 * folder, and records the downloaded path as a document reference. The same Connector also
 * supplies a client when the Import Folder setting's browse button is pressed; SettingDefinitions
 * hooks OnBrowseSetting onto the settings object for that. The nested Settings class declares the
 * setting keys and reads them back with the same constants. Every call opens its own client and
 * disposes it in a finally block.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Tools;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sftp.Library;
using PriraTor.Connectors.Sftp.UI.Forms;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriraTor.Connectors.Sftp.Client.Actions
{
    [ActionDescriptor(nameof(Sdk.Client.Constants.IActionProvidersIds.ImportDocument), "Import Document", Description = "Import a Document for processing.")]
    internal class JobImportDocumentProvider : IJobImportDocument
    {
        /// <summary>
        /// The owning connector, used here only to open connected clients through CreateClient.
        /// </summary>
        readonly Connector _connector;

        public JobImportDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings import_document_settings)
        {
            // The handler is attached before the settings are defined so that browse clicks on
            // Import Folder reach OnBrowseSetting; each call attaches it to the settings object it
            // is given.
            import_document_settings.SettingBrowsing += OnBrowseSetting;
            return Settings.SettingDefinitions(context, import_document_settings);
        }

        public ActionResult ImportDocument(IContext context, ISettings connection_settings, ISettings import_document_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references)
        {
            // Assigned first so the out parameter has a value on every exit, including the
            // failure, cancel and exception paths.
            returned_document_path = null;
            ISftpClient client = null;
            try
            {
                var settings = new Settings(import_document_settings);

                // On false this returns Failed without logging again, since CreateClient logs its
                // own failure. client may still be non-null here, and the finally block disposes
                // it.
                if (!_connector.CreateClient(context, connection_settings, out client))
                {
                    return ActionResult.Failed;
                }

                // With Select File checked, the user chooses one file and the folder-wide download
                // below is skipped.
                if (settings.SelectFile)
                {
                    using (var form = new BrowseDialog(client, settings.ImportFolder, true))
                    {
                        // Any result other than OK ends the action with Cancel rather than Failed,
                        // and nothing is downloaded.
                        if (DialogHelper.ShowDialog(context, form, settings.FormPosition, context.OwnerWindow) == System.Windows.Forms.DialogResult.OK)
                        {
                            string node = form.NodePath;
                            context.LogDebugMessage(LogLevel.Debug, "Item returned = " + node);
                            var retValue = client.DownloadFile(node, target_folder, settings.DeleteOnImport);
                            if (retValue.Success)
                            {
                                returned_document_path = retValue.Value;
                                context.LogDebugMessage(LogLevel.Debug, "Download of file completed");

                                // The downloaded path fills the reference's value and both
                                // following arguments, and the reference is marked as the initial
                                // path.
                                document_references.Add("DOCID", "Document ID",
                                    returned_document_path, returned_document_path, returned_document_path, DocumentReferenceTypes.IsInitialPath);

                                return ActionResult.Success;
                            }

                            context.LogUserErrorMessage("Download of file from server failed - " + retValue.ErrorMessage);
                            return ActionResult.Failed;
                        }
                        return ActionResult.Cancel;
                    }
                }

                // The same pattern string goes in both pattern positions, e.g.
                // "*.bmp|*.gif|*.jpg|*.jp2|*.tif|*.tiff|*.pdf|*.png", and 1 is passed where the
                // multi-document provider passes its file count limit.
                var retValues = client.DownloadFiles(settings.ImportFolder, Settings.FileTypes, Settings.FileTypes, target_folder, settings.DeleteOnImport, 1);
                if (retValues.Success)
                {
                    // An empty result still counts as Success: returned_document_path stays null
                    // and no reference is added.
                    if (retValues.Value.Any())
                    {
                        // Only the first returned path is reported and referenced.
                        returned_document_path = retValues.Value.First();
                        context.LogDebugMessage(LogLevel.Verbose, "Adding document reference: DocumentId=" + returned_document_path);

                        document_references.Add("DOCID", "Document ID",
                                returned_document_path, returned_document_path, returned_document_path, DocumentReferenceTypes.IsInitialPath);
                    }
                    context.LogDebugMessage(LogLevel.Debug, "Download of files completed");
                    return ActionResult.Success;
                }

                context.LogUserErrorMessage("Download of files from server failed");
                return ActionResult.Failed;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while reading the settings, is logged and
                // turned into Failed.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("ImportDocument Ex: " + ex.Message);
                return ActionResult.Failed;
            }
            finally
            {
                // Runs on every exit, including the returns inside the using block, so each call
                // releases its own client.
                client?.Dispose();
            }
        }

        /// <summary>
        /// Runs when a browse button is pressed in the action settings. A new value is set only
        /// when the Import Folder dialog ends with OK; a failed connection, another setting id, a
        /// cancelled dialog or an exception all end with e.Cancel set to true.
        /// </summary>
        protected void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
        {
            ISftpClient client = null;
            try
            {
                // The dialog starts from the Import Folder value currently held in
                // e.ActionSettings.
                var settings = new Settings(e.ActionSettings);

                if (!_connector.CreateClient(e.Context, e.ConnectionSettings, out client))
                {
                    e.Cancel = true;
                    return;
                }

                switch (e.CurrentSetting.Id)
                {
                    case Settings.IMPORT_FOLDER_PARAM_ID:
                        using (var form = new BrowseDialog(client, settings.ImportFolder, false))
                        {
                            e.Context.LogDebugMessage(LogLevel.Debug, "Showing Browse Form");
                            if (DialogHelper.ShowDialog(e.Context, form, settings.FormPosition, e.Context.OwnerWindow) == System.Windows.Forms.DialogResult.OK)
                            {
                                // Returning here skips the e.Cancel assignment at the end, which
                                // is what lets the chosen folder be kept.
                                e.NewValue = form.NodePath;
                                e.Context.LogDebugMessage(LogLevel.Debug, "Item returned = " + form.NodePath);
                                return;
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                e.Context.LogException(LogLevel.Error, ex);
                e.Context.LogUserErrorMessage("OnBrowseSetting Ex: " + ex.Message);
            }
            finally
            {
                client?.Dispose();
            }
            // Reached on every path that did not return a new value, after the finally block has
            // disposed the client.
            e.Cancel = true;
        }

        class Settings
        {
            public const string FORM_POSITION = "FormPosition";
            public const string IMPORT_FOLDER_PARAM_ID = "ImportFolder";
            public const string SELECT_FILE_PARAM_ID = "SelectFile";
            public const string DELETE_ON_IMPORT_PARAM_ID = "DeleteOnImport";


            public static readonly string[] IMPORT_FILE_TYPES = new string[] { "bmp", "gif", "jpg", "jp2", "tif", "tiff", "pdf", "png" };

            public static string FileTypes => string.Join("|", IMPORT_FILE_TYPES.Select(x => $"*.{x}").ToList());

            public ISetting FormPosition { get; }
            public string ImportFolder { get; }
            public bool SelectFile { get; }
            public bool DeleteOnImport { get; }

            public Settings(ISettings action_settings)
            {
                // The ISetting itself is kept rather than its value, because
                // DialogHelper.ShowDialog takes the setting.
                FormPosition = action_settings[FORM_POSITION];
                ImportFolder = action_settings[IMPORT_FOLDER_PARAM_ID].Value;
                SelectFile = action_settings[SELECT_FILE_PARAM_ID].Checked;
                DeleteOnImport = action_settings[DELETE_ON_IMPORT_PARAM_ID].Checked;
            }

            public static bool SettingDefinitions(IContext context, ISettings import_settings)
            {
                import_settings.AddTextSetting(FORM_POSITION, "Form Position");
                import_settings.AddBrowseSetting(IMPORT_FOLDER_PARAM_ID, "Import Folder", "Enter the folder on the FTP server to import from.");
                import_settings.AddCheckBoxSetting(SELECT_FILE_PARAM_ID, "Select File", "Check this to prompt the user for the file to download from the specified folder.");
                import_settings.AddCheckBoxSetting(DELETE_ON_IMPORT_PARAM_ID, "Delete on Import", "Delete the imported file from the server, after download.");

                // Form Position is defined but hidden from the user; it is only passed to
                // DialogHelper.ShowDialog.
                import_settings[FORM_POSITION].Visible = false;

                return true;
            }
        }
    }
}
