/*
 * Provides an Output Document action that uploads a captured document into a folder on the SFTP
 * server. SettingDefinitions registers a hidden form-position text setting and an output-folder
 * browse setting. It also attaches OnBrowseSetting, so pressing browse opens a BrowseDialog built
 * on a live client. Both uploading and browsing get their client from the connector's CreateClient
 * using the connection settings, and the nested Settings class reads stored values by their ids.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using System;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Client.Tools;
using PriraTor.Connectors.Sftp.UI.Forms;
using PriraTor.Connectors.Sftp.Library;
using System.Windows.Forms;
using PriraTor.Connectors.Sftp.Library.Models;

namespace PriraTor.Connectors.Sftp.Client
{
    [ActionDescriptor("OutputDocument", "Output Document", Description = "Output a Document without Upload mapping.")]
    class JobOutputDocumentProvider : IJobOutputDocument, IActionProvider
    {
        #region Members
        /// <summary>
        /// Creates the client from connection settings on every upload and every browse.
        /// </summary>
        private readonly Connector _connector;
        #endregion

        #region Constructor
        public JobOutputDocumentProvider(Connector connector)
        {
            _connector = connector;
        }
        #endregion

        #region IJobOutputDocument
        public bool SettingDefinitions(IContext context, ISettings output_settings)
        {
            output_settings.SettingBrowsing += OnBrowseSetting;
            return Settings.SettingDefinitions(context, output_settings);
        }

        public ActionResult OutputDocument(IContext context, ISettings connection_settings, ISettings output_settings, string document_path, PriraTor.Connectors.Sdk.Core.IDocumentReferenceCollection document_references,IDocumentInfo document_info)
        {
            ISftpClient client = null;
            try
            {
                Settings settings = new Settings(output_settings);

                // A client that can't be created gives Error. A failed upload gives only Warning,
                // and its details go to the client's own log.
                if (!_connector.CreateClient(context, connection_settings, out client))
                {
                    return ActionResult.Error;
                }

                return client.UploadFile(document_path, settings.OutputFolder).Success ? ActionResult.Success : ActionResult.Warning;
            }
            catch (System.Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage($"OutputDocument Ex: {ex.Message}");
                return ActionResult.Error;
            }
            finally
            {
                client?.Dispose();
            }
        }
        #endregion

        #region Non-Public Methods

        /// <summary>
        /// Every path that doesn't end with a chosen folder reaches e.Cancel = true below: a client
        /// that can't be created, a different setting id, a dialog closed without OK, or an
        /// exception.
        /// </summary>
        protected void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
        {
            ISftpClient client = null;
            try
            {
                Settings settings = new Settings(e.ActionSettings);

                if (!_connector.CreateClient(e.Context, e.ConnectionSettings, out client))
                {
                    e.Cancel = true;
                    return;
                }

                if (e.CurrentSetting.Id == Settings.OUTPUT_FOLDER_PARAM_ID)
                {
                    // The dialog receives the client and the current OutputFolder value as its
                    // starting point.
                    using (BrowseDialog frm = new BrowseDialog(client, settings.OutputFolder, false))
                    {
                        e.Context.LogDebugMessage(LogLevel.Trace, $"Showing Browse Form");

                        // The hidden FormPosition setting and the owner window are passed to
                        // DialogHelper along with the form.
                        if (DialogHelper.ShowDialog(e.Context, frm, settings.FormPosition, e.Context.OwnerWindow) == DialogResult.OK)
                        {
                            // NodePath becomes the setting's new value, and the early return skips
                            // the cancel at the end.
                            e.NewValue = frm.NodePath;

                            e.Context.LogDebugMessage(LogLevel.Trace, $"Item returned = {frm.NodePath}");

                            return;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                e.Context.LogException(LogLevel.Error, ex);
                e.Context.LogUserErrorMessage($"OnBrowseSetting Ex: {ex.Message}");
            }
            finally
            {
                client?.Dispose();
            }

            e.Cancel = true;
        }

        #endregion Non-Public Methods

        #region Nested

        private class Settings
        {
            public const string FORM_POSITION = "FormPosition";
            public ISetting FormPosition { get; }

            public const string OUTPUT_FOLDER_PARAM_ID = "OutputFolder";
            public string OutputFolder { get; }

            public Settings(PriraTor.Connectors.Sdk.Client.ISettings action_settings)
            {
                // The indexer result is kept whole for FormPosition, but only its Value string is
                // kept for OutputFolder.
                FormPosition = action_settings[FORM_POSITION];

                OutputFolder = action_settings[OUTPUT_FOLDER_PARAM_ID].Value;
            }

            public static bool SettingDefinitions(IContext context, ISettings output_settings)
            {
                // ISetting element added to store the position of the Import form
                output_settings.AddTextSetting(FORM_POSITION, "Form Position", "",
                    ConnectorTextBoxValidations.None, "", "", "");

                // The file or directory path to place the Output Document.
                output_settings.AddBrowseSetting(
                    OUTPUT_FOLDER_PARAM_ID, "Output Folder", "Enter the target folder on the SFTP server",
                    ConnectorBrowseButtons.Folder, ConnectorEditModes.Direct, "", "", "");

                // Hidden so the position is stored with the action without being shown for
                // editing.
                output_settings[FORM_POSITION].Visible = false;

                // Always reports success once both settings are added.
                return true;
            }
        }

        #endregion Nested
    }
}
