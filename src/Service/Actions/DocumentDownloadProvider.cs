/*
 * Downloads one file from the SFTP server for the host. A pooled connection is taken from the
 * Connector and the file is copied into the system temp folder. That local copy is then handed
 * back as a stream that deletes the file when it is closed. The node id is the server path of the
 * file. The delete-on-download setting is passed through to the library's download call.
 */
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Download;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.Sftp.Library;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PriraTor.Connectors.Sftp.Service.Actions
{
    [ActionDescriptor("Document", "Download a Document", Description = "Download a document.")]
    internal class DocumentDownloadProvider : IDownload
    {
        private readonly Connector _connector;

        public DocumentDownloadProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings download_settings)
        {
            return Settings.SettingDefinitions(context, download_settings);
        }

        /// <summary>
        /// Returns a stream over a local copy rather than a live server stream. Because of this,
        /// the pooled connection can be released in the finally block while the caller is still
        /// reading.
        /// </summary>
        public async Task<GetContentStreamResult> GetContentStreamAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings download_settings, string node_id, CancellationToken cancellation_token)
        {
            IPooledConnection connection = null;
            try
            {
                // get a connection from the pool
                var result = _connector.CreateConnection(context, connection_settings, out connection);

                if (result.Status != StatusCodes.Success)
                {
                    context.LogDebugMessage(LogLevel.Warning, "Error logging on");
                    return new GetContentStreamResult(result.Status, new[] { "Error logging on" }.Concat(result.Errors));
                }

                var client = connection.Instance;
                var settings = new Settings(download_settings);

                context.LogDebugMessage(LogLevel.Info, $"Getting document by id '{node_id}'");

                // The system temp folder is the target directory. DownloadFile reports the actual
                // local file path in its result value.
                var temp_folder_path = Path.GetTempPath();

                // The server path, the target folder and the DeleteOnDownload flag go to the
                // library in one call. On failure, only the library's error message is returned.
                var download_result = client.DownloadFile(node_id, temp_folder_path, settings.DeleteOnDownload);
                if (!download_result.Success)
                {
                    return new GetContentStreamResult(StatusCodes.Error, download_result.ErrorMessage);
                }
                var local_file_path = download_result.Value;

                context.LogDebugMessage(LogLevel.Info, "Downloaded file from SFTP server: " + node_id);
                context.LogDebugMessage(LogLevel.Info, $"Opening file stream with DeleteOnClose option '{local_file_path}'");

                // DeleteOnClose makes the local copy disappear once the caller closes the stream,
                // so ownership of the temp file passes to whoever receives the result.
                // FileShare.Read still lets other readers open the file meanwhile.
                var contentStream = new FileStream(local_file_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);

                // ContentLength comes from the opened stream, so it matches the bytes actually on
                // disk.
                return new GetContentStreamResult()
                {
                    Status = StatusCodes.Success,
                    FileName = FileSystemUtil.GenerateVersionedFilePath(local_file_path, 0),
                    ContentLength = contentStream.Length,
                    ContentStream = contentStream
                };
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                // The prefix tells these errors apart from logon failures, which come back with
                // their own fixed message.
                return new GetContentStreamResult(StatusCodes.Error, "GetContentStreamAsync Ex: " + ex.Message);
            }
            finally
            {
                connection?.Dispose();
            }
        }

        private class Settings
        {
            public const string IMPORT_FILE_PATH_PARAM_ID = "ImportFilePath";
            public const string DELETE_ON_DOWNLOAD_PARAM_ID = "DeleteOnDownload";

            public string ImportFilePath { get; }
            public bool DeleteOnDownload { get; }

            public Settings(ISettings action_settings)
            {
                ImportFilePath = action_settings[IMPORT_FILE_PATH_PARAM_ID].Value;
                DeleteOnDownload = action_settings[DELETE_ON_DOWNLOAD_PARAM_ID].Checked;
            }

            /// <summary>
            /// Delete on Download is off by default. The import path has an empty default.
            /// </summary>
            public static bool SettingDefinitions(IContext context, ISettings download_settings)
            {
                download_settings.AddTextSetting(IMPORT_FILE_PATH_PARAM_ID, "Import File Path", "Enter the file path on the FTP server to import from.", Sdk.Service.TextBoxValidations.None, "");
                download_settings.AddCheckBoxSetting(DELETE_ON_DOWNLOAD_PARAM_ID, "Delete on Download", "Delete the downloaded file from the server, after download.", "true", "false", false);
                return true;
            }
        }
    }
}
