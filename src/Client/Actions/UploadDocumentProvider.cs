/*
 * Uploads a local document, its index file, or both to a server folder named in the Folder upload
 * field. Settings registers a hidden form position setting and a read-only "Upload" list whose
 * choice decides what is sent, and GetBuiltinUploadFields declares the Folder field.
 * BrowseStaticFieldValue fills that field from a server dialog. UploadDocument opens a client,
 * turns the list choice into two flags and reports progress. It sends the document first and sends
 * the index file only if the document upload succeeded or was not attempted. Each method disposes
 * its own client in a finally block.
 */
using System.Windows.Forms;

using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Client.Tools;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;

using PriraTor.Connectors.Sftp.Library;
using PriraTor.Connectors.Sftp.UI.Forms;

namespace PriraTor.Connectors.Sftp.Client.Actions
{
    [ActionDescriptor("UploadDocument", "Upload Document", Description = "Upload a New Document or Revised Document.")]
    internal sealed class UploadDocumentProvider : IUploadDocument
    {
        // The action provider has access to the parent Connector
        private readonly Connector _connector;

        /// <summary>
        /// The constructor specifies the Connector that this action belongs to.  The Connector is automatically
        /// supplied by LansaLio and you MUST allow LansaLio to instantiate the ActionProvider.
        /// </summary>
        /// <param name="connector">The Connector this action provider belongs to.</param>
        public UploadDocumentProvider(Connector connector) => _connector = connector;

        #region IUploadDocument Members

        public bool SettingDefinitions(IContext context, ISettings upload_settings) => Settings.SettingDefinitions(context, upload_settings);

        // Build on the set of built-in upload fields
        public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set) => Settings.GetBuiltinUploadFields(context, connection_settings, upload_settings, upload_field_set);

        /// <summary>
        /// No custom fields are offered; the field set is left untouched and success is reported.
        /// </summary>
        public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields) => ActionResult.Success;

        // Called when the user clicks the "Browse..." button for a specific upload field (literal fields only)
        public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value)
        {
            // Declared outside the try so the finally block can dispose the client on every return
            // path and on exceptions.
            ISftpClient client = null;
            try
            {
                var settings = new Settings(upload_settings, current_field_set);

                if (!_connector.CreateClient(context, connection_settings, out client))
                {
                    return ActionResult.Failed;
                }

                // Only the Folder field has a dialog; other field names return Cancel and leave
                // field_value as it was.
                if (field_name == Settings.FIELD_NAME_FOLDER)
                {
                    // The dialog opens at the field's current value, so a path already typed in is
                    // the starting point.
                    using (var dialog = new BrowseDialog(client, field_value, false))
                    {
                        if (DialogHelper.ShowDialog(context, dialog, settings.FormPosition, context.OwnerWindow) == DialogResult.OK)
                        {
                            // The ref parameter is written only on OK, so a dismissed dialog
                            // leaves the caller's value unchanged.
                            field_value = dialog.NodePath;

                            context.LogDebugMessage(LogLevel.Verbose, "Item returned = " + field_value);

                            return ActionResult.Success;
                        }
                    }
                }

                return ActionResult.Cancel;
            }
            catch (System.Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("BrowseStaticFieldValue Ex: " + ex.Message);

                return ActionResult.Failed;
            }
            finally
            {
                client?.Dispose();
            }
        }

        // Uploads a document to the folder specified in the upload fields
        public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            ISftpClient client = null;
            try
            {
                if (!_connector.CreateClient(context, connection_settings, out client))
                {
                    return ActionResult.Failed;
                }

                // Stays null when no upload runs, which the success checks below treat differently
                // from a failed result.
                SftpClientResult result = null;

                var progress_messages = 1;

                var settings = new Settings(upload_settings, upload_field_set);

                var (store_document, store_index_file) = settings.LoadStoreOptions();

                // Step count for the progress item: 4 when both files are uploaded, otherwise 2,
                // including when StoreType matched none of the three options.
                if (store_document && store_index_file)
                {
                    progress_messages = 4;
                }
                else
                {
                    progress_messages = 2;
                }

                // Report uploading progress through an IProgressItem
                using (var progress_item = context.ProgressItems.CreateItem("Uploading file to FTP Server ... Please wait", "", progress_messages, 0, context.OwnerWindow))
                {
                    if (store_document)
                    {
                        progress_item.StatusMessage = "Uploading document to SFTP server";

                        // Upload the local file to the current Remote Folder
                        result = client.UploadFile(document_path, settings.Folder);
                    }

                    // The null check lets the index file go up when no document upload was
                    // attempted; a failed document upload skips it, so result still holds that
                    // failure.
                    if (store_index_file && (result?.Success ?? true))
                    {
                        progress_item.StatusMessage = "Uploading index file to SFTP server";

                        // Upload the local file to the current Remote Folder
                        result = client.UploadFile(index_file_path, settings.Folder);
                    }

                    // Comparing with true treats a null result as failure, which happens when both
                    // store flags are false and neither upload ran.
                    if (result?.Success == true)
                    {
                        if (store_document && store_index_file)
                        {
                            // With at least one flag true, exactly one of these three branches
                            // matches, so the completion message names what was actually sent.
                            progress_item.Complete("Uploading completed");
                        }
                        else if (!store_index_file)
                        {
                            progress_item.Complete("Uploading document completed");
                        }
                        else if (!store_document)
                        {
                            progress_item.Complete("Uploading index file completed");
                        }
                    }
                    else
                    {
                        // Logs the error message of the last upload attempted, which is the
                        // document's if it failed, otherwise the index file's.
                        context.LogUserErrorMessage(result?.ErrorMessage);

                        // Returning inside the using block still disposes the progress item, and
                        // the finally block disposes the client.
                        return ActionResult.Failed;
                    }
                }

                if (result?.Success == true)
                {
                    return ActionResult.Success;
                }

                return ActionResult.Cancel;
            }
            catch (System.Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("UploadDocument Ex: " + ex.Message);

                return ActionResult.Failed;
            }
            finally
            {
                client?.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// Wraps the action settings and the upload field set; store type and form position are
        /// read at construction, the Folder field on each access.
        /// </summary>
        private sealed class Settings
        {
            internal const string FIELD_NAME_FOLDER = "Folder";
            private const string FORM_POSITION = "FormPosition";
            private const string PARAM_ID_STORE = "Store";
            internal const string FIELD_TYPE_STRING = "String";
            private const string STORE_OPTION_BOTH = "Document and Index File";
            private const string STORE_OPTION_DOCUMENT = "Document Only";
            private const string STORE_OPTION_INDEX_FILE = "Index File Only";

            /// <summary>
            /// These arrays feed AddField and AddListSetting, so the field type list and the
            /// dropdown choices come from the constants above.
            /// </summary>
            internal static readonly string[] FIELD_TYPES = { FIELD_TYPE_STRING };
            internal static readonly string[] STORE_TYPES = { STORE_OPTION_BOTH, STORE_OPTION_DOCUMENT, STORE_OPTION_INDEX_FILE };

            public IFieldSet ActionFieldSet { get; }

            public ISetting FormPosition { get; }

            public string StoreType { get; }

            /// <summary>
            /// Read fresh from the field set on each access and trimmed, so "  /in  " becomes "/in"
            /// and an empty field yields "".
            /// </summary>
            public string Folder => GetFieldValue(FIELD_NAME_FOLDER).Trim();

            public Settings(ISettings action_settings, IFieldSet action_field_set)
            {
                ActionFieldSet = action_field_set;
                FormPosition = action_settings[FORM_POSITION];
                StoreType = action_settings[PARAM_ID_STORE].Value;
            }

            /// <summary>
            /// Null or empty field values are replaced by default_value, which is "" unless a
            /// caller passes another.
            /// </summary>
            private string GetFieldValue(string field_name, string default_value = "")
            {
                var value = ActionFieldSet.Fields[field_name].Value;

                if (string.IsNullOrEmpty(value))
                {
                    value = default_value;
                }

                return value;
            }

            /// <summary>
            /// Turns the list choice into (document, index file) flags, so "Document Only" gives
            /// (true, false); any unmatched string gives (false, false).
            /// </summary>
            public (bool, bool) LoadStoreOptions()
            {
                var store_document = false;
                var store_index_file = false;

                switch (StoreType)
                {
                    case STORE_OPTION_BOTH:
                        store_document = true;
                        store_index_file = true;
                        break;

                    case STORE_OPTION_DOCUMENT:
                        store_document = true;
                        store_index_file = false;
                        break;

                    case STORE_OPTION_INDEX_FILE:
                        store_document = false;
                        store_index_file = true;
                        break;
                }

                return (store_document, store_index_file);
            }

            public static bool SettingDefinitions(IContext context, ISettings upload_settings)
            {
                upload_settings.AddTextSetting(FORM_POSITION, "Form Position", "", ConnectorTextBoxValidations.None, "", "", "");
                // Read-only list defaulting to both items, so the stored value is always one of
                // STORE_TYPES unless set elsewhere.
                upload_settings.AddListSetting(PARAM_ID_STORE, "Upload", "Select which item(s) to upload to the server", ConnectorEditModes.ReadOnly, STORE_OPTION_BOTH, STORE_TYPES, "", "");

                upload_settings[FORM_POSITION].Visible = false;

                return true;
            }

            public static ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
            {
                upload_field_set.AvailableFieldTypes = FIELD_TYPES;
                // Users may add fields beyond Folder, all limited to the String type through
                // FIELD_TYPES.
                upload_field_set.AllowArbitraryFieldNameEntry = true;

                // Folder is optional, so an empty value reaches UploadFile as "" after
                // GetFieldValue and Trim.
                upload_field_set.AddField(FIELD_NAME_FOLDER, "", true, FIELD_TYPES, FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.Optional, true);

                return ActionResult.Success;
            }
        }
    }
}
