/*
 * Implements the SFTP connector's upload action. It declares a list setting choosing whether to
 * send the document, its index file or both, plus a Folder field, then at run time reads those
 * choices, borrows a pooled connection and uploads the chosen files into that folder. The nested
 * Settings class holds the setting names and option labels and turns the configured values into
 * flags and a folder path. The upload method turns every outcome, exceptions included, into an
 * ActionResult and returns any borrowed connection to the pool in its finally block.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.Sftp.Library;
using System.Linq;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using Core = PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sftp.Service.Actions
{
    [ActionDescriptor("UploadDocument", "Upload Document", Description = "Upload a new document or revision.")]
    internal class UploadDocumentProvider : IUpload
    {
        private readonly Connector _connector;

        public UploadDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Registers the Store list setting, defaulting to sending both files; Settings reads it
        /// back by the same name.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings upload_settings)
        {
            return Settings.SettingDefinitions(context, upload_settings);
        }

        public async Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings,
                                                                    ClientAuthorisation client_authorisation,
                                                                    ISettings upload_settings, IFieldSetDefinition upload_field_set,
                                                                    CancellationToken cancellation_token)
        {
            return Settings.GetBuiltinUploadFields(context, connection_settings, upload_settings, upload_field_set);
        }

        public async Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings,
                                                                    ClientAuthorisation client_authorisation,
                                                                    ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields,
                                                                    CancellationToken cancellation_token)
        {
            // This action defines no custom fields, so success is reported with no payload.
            return new ActionResult(StatusCodes.Success, (string)null);
        }

        public async Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings,
                                                            ClientAuthorisation client_authorisation, ISettings upload_settings,
                                                            IFieldSet upload_field_set, string document_path,
                                                            string index_file_path, Core.IDocumentReferenceCollection document_references,
                                                            CancellationToken cancellation_token)
        {
            // Stays null when no upload runs; each upload replaces it, so it holds the outcome of
            // the last attempt.
            SftpClientResult result = null;
            IPooledConnection pc = null;

            try
            {
                var settings = new Settings(upload_settings, upload_field_set);
                var (store_document, store_index) = settings.LoadStoreOptions();

                // Establish sFTP connection
                var connect_result = _connector.CreateConnection(context, connection_settings, out pc);
                // pc is filled by CreateConnection; on failure the connector's errors are returned
                // after a leading "Error logging on" message.
                if (connect_result.Status != StatusCodes.Success)
                {
                    context.LogDebugMessage(Core.LogLevel.Warning, "Error logging on");
                    return new ActionResult(connect_result.Status, new[] { "Error logging on" }.Concat(connect_result.Errors));
                }
                var client = pc.Instance;

                if (store_document)
                {
                    context.LogDebugMessage(Core.LogLevel.Info, "Uploading document to SFTP server");
                    result = client.UploadFile(document_path, settings.Folder);
                }
                if (store_index)
                {
                    // The index file is sent only if nothing has failed yet: either no document
                    // upload ran, where null counts as success, or it succeeded. With both options
                    // on and the document upload failing, the index is skipped and the document's
                    // error is reported.
                    if (result?.Success ?? true)
                    {
                        context.LogDebugMessage(Core.LogLevel.Info, "Uploading index file to SFTP server");
                        result = client.UploadFile(index_file_path, settings.Folder);
                    }
                }

                // Requires an actual successful result, not just a non-null one; the log message
                // depends on which flags were set, but every branch returns success.
                if (result?.Success == true)
                {
                    if (store_document && store_index)
                    {
                        context.LogDebugMessage(Core.LogLevel.Info, "Uploading completed");
                    }
                    else if (!store_index)
                    {
                        context.LogDebugMessage(Core.LogLevel.Info, "Uploading document completed");
                    }
                    else if (!store_document)
                    {
                        context.LogDebugMessage(Core.LogLevel.Info, "Uploading index file completed");
                    }
                    return new ActionResult(StatusCodes.Success);
                }

                // Reports the error text of the last attempted upload.
                return new ActionResult(StatusCodes.Error, "Document Upload failed - " + result.ErrorMessage);
            }
            catch (Exception ex)
            {
                context.LogException(Core.LogLevel.Error, ex);
                return new ActionResult(StatusCodes.Error, ex.Message);
            }
            finally
            {
                // Hands the connection back to the pool rather than closing it, on every path
                // including early returns and exceptions, once one was obtained.
                pc?.Dispose();
            }
        }

        /// <summary>
        /// Wraps the Store setting and field set for one upload call; the static members define
        /// that setting and the Folder field for the action.
        /// </summary>
        private class Settings
        {
            internal const string FIELD_NAME_FOLDER = "Folder";

            internal static readonly string[] FIELD_TYPES = { FIELD_TYPE_STRING };
            internal static readonly string[] STORE_TYPES = { STORE_OPTION_BOTH, STORE_OPTION_DOCUMENT, STORE_OPTION_INDEX_FILE };

            private const string PARAM_ID_STORE = "Store";

            internal const string FIELD_TYPE_STRING = "String";
            private const string STORE_OPTION_BOTH = "Document and Index File";
            private const string STORE_OPTION_DOCUMENT = "Document Only";
            private const string STORE_OPTION_INDEX_FILE = "Index File Only";

            public IFieldSet ActionFieldSet { get; }

            public string StoreType { get; }

            /// <summary>
            /// Matches StoreType exactly against the three option labels; a value matching none of
            /// them yields both flags false.
            /// </summary>
            public (bool store_document, bool store_index) LoadStoreOptions()
            {
                bool store_document = false;
                bool store_index = false;

                switch (StoreType)
                {
                    case STORE_OPTION_BOTH:
                        store_document = true;
                        store_index = true;
                        break;

                    case STORE_OPTION_DOCUMENT:
                        store_document = true;
                        store_index = false;
                        break;

                    case STORE_OPTION_INDEX_FILE:
                        store_document = false;
                        store_index = true;
                        break;
                }

                return (store_document, store_index);
            }

            public string Folder
            {
                get
                {
                    // Trimmed so spaces around the entered value do not become part of the remote
                    // path; a null or empty value becomes an empty string.
                    return GetFieldValue(FIELD_NAME_FOLDER).Trim();
                }
            }

            private string GetFieldValue(string field_name, string default_value = "")
            {
                // Looks up the field by name in the field set supplied for this upload; Folder is
                // added by GetBuiltinUploadFields.
                string value = ActionFieldSet.Fields[field_name].Value;

                if (string.IsNullOrEmpty(value))
                {
                    value = default_value;
                }
                return value;
            }

            public Settings(ISettings action_settings, IFieldSet action_field_set)
            {
                ActionFieldSet = action_field_set;
                // Keeps the raw option label chosen for Store, compared later in LoadStoreOptions.
                StoreType = action_settings[PARAM_ID_STORE].Value;
            }

            public static bool SettingDefinitions(IContext context, ISettings upload_settings)
            {
                upload_settings.AddListSetting(PARAM_ID_STORE, "Upload", "Select which item(s) to upload to the server",
                                               STORE_OPTION_BOTH, STORE_TYPES);

                return true;
            }

            public static ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings,
                                                             ISettings upload_settings, IFieldSetDefinition upload_field_set)
            {
                // Only string fields are offered and arbitrary field names may be entered; Folder
                // is added with the String type.
                upload_field_set.AvailableFieldTypes = FIELD_TYPES;
                upload_field_set.AllowArbitraryFieldNameEntry = true;

                upload_field_set.AddField(FIELD_NAME_FOLDER, "", true, FIELD_TYPES, FIELD_TYPE_STRING);

                return new ActionResult(StatusCodes.Success);
            }
        }
    }
}
