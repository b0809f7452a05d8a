/*
 * Implements the multi-document import action. It connects through the owning Connector and, with
 * Select File checked, downloads one user-chosen file just as the single-document action does.
 * Otherwise it hands the caller's import and delete file lists, joined with "|", together with the
 * configured file count limit, to a bulk download from the import folder. The browse handler and
 * the nested Settings class follow the same pattern as the single-document provider, with one
 * extra integer setting for the limit. Each call opens its own client and disposes it in a finally
 * block.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Tools;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sftp.Library;
using PriraTor.Connectors.Sftp.UI.Forms;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriraTor.Connectors.Sftp.Client.Actions
{
    [ActionDescriptor(nameof(Sdk.Client.Constants.IActionProvidersIds.ImportDocuments), "Import Documents", Description = "Import Documents for processing.")]
    class JobImportDocumentsProvider : Sdk.Client.Actions.IJobImportDocuments
    {
        /// <summary>
        /// The owning connector, used here only to open connected clients through CreateClient.
        /// </summary>
        readonly Connector _connector;

        public JobImportDocumentsProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings import_document_settings)
        {
            // Attached before the settings are defined so browse clicks on Import Folder reach
            // OnBrowseSetting.
            import_document_settings.SettingBrowsing += OnBrowseSetting;
            return Settings.SettingDefinitions(context, import_document_settings);
        }

        public ActionResult ImportDocuments(IContext context, ISettings connection_settings, ISettings import_documents_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references)
        {
            // Assigned first so the out parameter is set on every exit; the bulk path below never
            // changes it, so it stays null there.
            returned_document_path = null;
            ISftpClient client = null;
            try
            {
                var settings = new Settings(import_documents_settings);

                // A false result returns Failed; CreateClient has already logged why. A client
                // that was created but not connected is still disposed in the finally block.
                if (!_connector.CreateClient(context, connection_settings, out client))
                {
                    return ActionResult.Failed;
                }

                // The single-file dialog path ignores files_to_import, files_to_delete and
                // FileCountLimit.
                if (settings.SelectFile)
                {
                    using (var form = new BrowseDialog(client, settings.ImportFolder, true))
                    {
                        // Any dialog result other than OK gives Cancel and downloads nothing.
                        if (DialogHelper.ShowDialog(context, form, settings.FormPosition, context.OwnerWindow) == System.Windows.Forms.DialogResult.OK)
                        {
                            string node = form.NodePath;
                            context.LogDebugMessage(LogLevel.Debug, "Item returned = " + node);
                            var retValue = client.DownloadFile(node, target_folder, settings.DeleteOnImport);
                            if (retValue.Success)
                            {
                                returned_document_path = retValue.Value;
                                context.LogDebugMessage(LogLevel.Debug, "Download of file completed");

                                // The same path fills all three reference values and is marked as
                                // the initial path.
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

                // Unlike the single-document action, the patterns come from the caller's lists,
                // e.g. ["a.pdf", "b.tif"] becomes "a.pdf|b.tif", and the limit comes from
                // settings. On success no document references are added and returned_document_path
                // stays null.
                var retValues = client.DownloadFiles(settings.ImportFolder, string.Join("|", files_to_import.NonNull()), string.Join("|", files_to_delete.NonNull()), target_folder, settings.DeleteOnImport, settings.FileCountLimit);
                if (retValues.Success)
                {
                    context.LogDebugMessage(LogLevel.Debug, "Download of files completed");
                    return ActionResult.Success;
                }

                context.LogUserErrorMessage("Download of files from server failed");
                return ActionResult.Failed;
            }
            catch (Exception ex)
            {
                // Any exception, including one from reading the settings, is logged and reported
                // as Failed.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("ImportDocuments Ex: " + ex.Message);
                return ActionResult.Failed;
            }
            finally
            {
                // Runs on every exit, including the returns inside the using block.
                client?.Dispose();
            }
        }

        /// <summary>
        /// Sets a new Import Folder value only when the browse dialog ends with OK; a failed
        /// connection, another setting id, a cancelled dialog or an exception all end with e.Cancel
        /// set to true.
        /// </summary>
        protected void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
        {
            ISftpClient client = null;
            try
            {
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
                                // Returning here skips the e.Cancel assignment below, so the
                                // chosen folder is kept.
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
            // Reached on every path that did not return a new value, after the client has been
            // disposed.
            e.Cancel = true;
        }

        /// <summary>
        /// Reads typed values from one ISettings instance and declares those same settings; the
        /// constants are the shared keys for both directions.
        /// </summary>
        class Settings
        {
            public const string FORM_POSITION = "FormPosition";
            public const string FILE_LIMIT_PROPERTY_ID = "FileCountLimit";
            public const string IMPORT_FOLDER_PARAM_ID = "ImportFolder";
            public const string SELECT_FILE_PARAM_ID = "SelectFile";
            public const string DELETE_ON_IMPORT_PARAM_ID = "DeleteOnImport";

            public ISetting FormPosition { get; }
            public string ImportFolder { get; }
            public bool SelectFile { get; }
            public int FileCountLimit { get; }
            public bool DeleteOnImport { get; }

            public Settings(ISettings action_settings)
            {
                // Kept as the ISetting itself because DialogHelper.ShowDialog takes the setting,
                // not its value.
                FormPosition = action_settings[FORM_POSITION];
                // Falls back to 0, the same default the definition below gives, which its help
                // text describes as unlimited.
                FileCountLimit = action_settings[FILE_LIMIT_PROPERTY_ID].ValueAsInt32(0);
                ImportFolder = action_settings[IMPORT_FOLDER_PARAM_ID].Value;
                SelectFile = action_settings[SELECT_FILE_PARAM_ID].Checked;
                DeleteOnImport = action_settings[DELETE_ON_IMPORT_PARAM_ID].Checked;
            }

            public static bool SettingDefinitions(IContext context, ISettings import_settings)
            {
                import_settings.AddTextSetting(FORM_POSITION, "Form Position");
                import_settings.AddBrowseSetting(IMPORT_FOLDER_PARAM_ID, "Import Folder", "Enter the folder on the FTP server to import from.");
                import_settings.AddCheckBoxSetting(SELECT_FILE_PARAM_ID, "Select File", "Check this to prompt the user for the file to download from the specified folder.");
                // The integer validation and the "0" default keep the value readable by
                // ValueAsInt32 in the constructor.
                import_settings.AddTextSetting(FILE_LIMIT_PROPERTY_ID, "File import limit", "Specify the maximum number of files to import per session, or leave as 0 for unlimited.", ConnectorTextBoxValidations.Integer, "0");
                import_settings.AddCheckBoxSetting(DELETE_ON_IMPORT_PARAM_ID, "Delete on Import", "Delete the imported file from the server, after download.");

                // Defined but hidden; it is only passed to DialogHelper.ShowDialog.
                import_settings[FORM_POSITION].Visible = false;

                return true;
            }
        }
    }
}
