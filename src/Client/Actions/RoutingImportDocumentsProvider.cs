/*
 * Downloads files from a folder on an SFTP server into a local target folder as an import action,
 * and lets the user pick that server folder from a dialog. SettingDefinitions registers the
 * action's settings and hooks OnBrowseSetting to the settings' browse event. OnBrowseSetting and
 * ImportDocuments each open their own client through the connector and read typed values through
 * the nested Settings class. Both dispose the client in a finally block whatever the outcome.
 * ImportDocuments passes the file lists, folder, delete flag and count limit to a single
 * DownloadFiles call and turns its outcome, or any exception, into an ActionResult.
 */
using System.Collections.Generic;
using System.Windows.Forms;

using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Tools;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;

using PriraTor.Connectors.Sftp.Library;
using PriraTor.Connectors.Sftp.UI.Forms;

namespace PriraTor.Connectors.Sftp.Client.Actions
{
    [ActionDescriptor("RouteImportDocuments", "Route Import Documents", Description = "Import Documents using Routing.")]
    internal sealed class RoutingImportDocumentsProvider : IRoutingImportDocuments
    {
        // The action provider has access to the parent Connector
        private readonly Connector _connector;

        /// <summary>
        /// The constructor specifies the Connector that this action belongs to.  The Connector is automatically
        /// supplied by LansaLio and you MUST allow LansaLio to instantiate the ActionProvider.
        /// </summary>
        /// <param name="connector">The Connector this action provider belongs to.</param>
        public RoutingImportDocumentsProvider(Connector connector) => _connector = connector;

        #region IRoutingImportDocuments Members

        public bool SettingDefinitions(IContext context, ISettings import_documents_settings)
        {
            // Hooks the settings' browse event so a Browse click on the Folder setting reaches
            // OnBrowseSetting, which opens the server dialog with a live client.
            import_documents_settings.SettingBrowsing += OnBrowseSetting;

            return Settings.SettingDefinitions(context, import_documents_settings);
        }

        // Called when the user clicks the "Browse..." button for a setting
        private void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
        {
            // Declared outside the try so the finally block can dispose whatever CreateClient
            // produced, on early return and on exception alike.
            ISftpClient client = null;
            try
            {
                var settings = new Settings(e.ActionSettings);

                // Without a connection no dialog can list server folders, so the browse is
                // cancelled and the setting keeps its value.
                if (!_connector.CreateClient(e.Context, e.ConnectionSettings, out client))
                {
                    e.Cancel = true;
                    return;
                }

                // Only the ImportFolder setting gets a dialog; any other setting falls through to
                // the cancel at the end of the method.
                if (e.CurrentSetting.Id == Settings.IMPORT_FOLDER_PROPERTY_ID)
                {
                    using (var dialog = new BrowseDialog(client, settings.ImportFolder, false))
                    {
                        e.Context.LogDebugMessage(LogLevel.Verbose, "Showing Browse Form");

                        // The hidden FormPosition setting object is passed to the helper along
                        // with the owner window.
                        if (DialogHelper.ShowDialog(e.Context, dialog, settings.FormPosition, e.Context.OwnerWindow) == DialogResult.OK)
                        {
                            e.NewValue = dialog.NodePath;
                            e.Context.LogDebugMessage(LogLevel.Verbose, "Item returned = " + dialog.NodePath);

                            // Returning here is the only way to skip the final e.Cancel, so a new
                            // value is kept only when the dialog closes with OK.
                            return;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The full exception goes to the log and a short message goes to the user; control
                // then falls through to the cancel below.
                e.Context.LogException(LogLevel.Error, ex);
                e.Context.LogUserErrorMessage("OnBrowseSetting Ex: " + ex.Message);
            }
            finally
            {
                client?.Dispose();
            }

            // Reached on a failed connection check's cancel, a dismissed dialog, any setting other
            // than ImportFolder, or an exception, and tells the caller to keep the previous value.
            e.Cancel = true;
        }

        // Imports documents from a folder
        public ActionResult ImportDocuments(IContext context, ISettings connection_settings, ISettings import_documents_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references)
        {
            // The out parameter must be set on every path; nothing below changes it, so callers
            // always get an empty string.
            returned_document_path = "";

            ISftpClient client = null;
            try
            {
                var settings = new Settings(import_documents_settings);

                // Create a client for accessing the Sftp file system
                if (!_connector.CreateClient(context, connection_settings, out client))
                {
                    return ActionResult.Failed;
                }

                // Each list becomes one pipe-separated string, so {"a.txt", "b.csv"} becomes
                // "a.txt|b.csv", which DownloadFiles receives as its wildcard arguments.
                string download_files = string.Join("|", files_to_import.NonNull());
                string delete_files = string.Join("|", files_to_delete.NonNull());

                // Download the files from the Sftp server
                if (client.DownloadFiles(settings.ImportFolder, download_files, delete_files, target_folder, settings.DeleteOnDownload, settings.FileCountLimit).Success)
                {
                    // Only the Success flag is checked; the list of downloaded names in the result
                    // is not used.
                    return ActionResult.Success;
                }

                context.LogUserErrorMessage("Download of files from server failed");

                return ActionResult.Failed;
            }
            catch (System.Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("ImportDocuments Ex: " + ex.Message);

                return ActionResult.Failed;
            }
            finally
            {
                client?.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// Reads the action's typed values once at construction, using the same keys that
        /// SettingDefinitions registers.
        /// </summary>
        private sealed class Settings
        {
            public const string FORM_POSITION = "FormPosition";
            public const string IMPORT_FOLDER_PROPERTY_ID = "ImportFolder";
            public const string FILE_LIMIT_PROPERTY_ID = "FileCountLimit";
            public const string DELETE_ON_DOWNLOAD_PARAM_ID = "DeleteOnDownload";

            public ISetting FormPosition { get; }

            public string ImportFolder { get; }

            public int FileCountLimit { get; }

            public bool DeleteOnDownload { get; }

            public Settings(ISettings action_settings)
            {
                FormPosition = action_settings[FORM_POSITION];
                ImportFolder = action_settings[IMPORT_FOLDER_PROPERTY_ID].Value;
                // Falls back to 0, which the setting's help text describes as unlimited.
                FileCountLimit = action_settings[FILE_LIMIT_PROPERTY_ID].ValueAsInt32(0);
                DeleteOnDownload = action_settings[DELETE_ON_DOWNLOAD_PARAM_ID].Checked;
            }

            public static bool SettingDefinitions(IContext context, ISettings import_documents_settings)
            {
                import_documents_settings.AddTextSetting(FORM_POSITION, "Form Position", "", ConnectorTextBoxValidations.None, "", "", "");
                import_documents_settings.AddBrowseSetting(IMPORT_FOLDER_PROPERTY_ID, "Folder", "Enter the folder on the FTP server to import from.", ConnectorBrowseButtons.Browse, ConnectorEditModes.Editable, "", "", "");
                import_documents_settings.AddTextSetting(FILE_LIMIT_PROPERTY_ID, "File import limit", "Specify the maximum number of files to import per session, or leave as 0 for unlimited.", ConnectorTextBoxValidations.Numeric, "0", "", "");
                import_documents_settings.AddCheckBoxSetting(DELETE_ON_DOWNLOAD_PARAM_ID, "Delete on Download", "Delete the downloaded file from the server, after download.", "true", "false", false, "", "");

                // The position setting is added as text and then hidden, so users never edit it,
                // but the dialog helper still gets it.
                import_documents_settings[FORM_POSITION].Visible = false;

                return true;
            }
        }
    }
}
