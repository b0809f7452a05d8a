/*
 * Disposable SFTP client contract: logger callbacks, connection state and server identity, Connect
 * and Disconnect, plus folder listing, upload and download. Each operation returns an
 * SftpClientResult, so callers check its Success flag and read ErrorMessage instead of catching
 * exceptions for normal failures.
 */
using System;
using System.Collections.Generic;

using PriraTor.Connectors.Sdk.Core;

using PriraTor.Connectors.Sftp.Library.Models;

namespace PriraTor.Connectors.Sftp.Library
{
    public interface ISftpClient : IDisposable
    {
        SFTPClientLogger LoggerCallback { get; set; }

        SFTPClientExceptionLogger ExceptionLoggerCallback { get; set; }

        string ServerUrl { get; }

        string LoggedInUserName { get; }

        bool IsConnected { get; }

        void LogMessage(LogLevel log_level, string message);
        void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false);

        SftpClientResult Connect(ConnectionParams connection_info);

        void Disconnect();

        SftpClientResult<bool> DirectoryExists(string directory);

        SftpClientResult<List<FtpNode>> GetFolderChildren(string folder_path);

        SftpClientResult UploadFile(string file_path, string upload_folder);

        SftpClientResult<string> DownloadFile(string remote_file_path, string output_directory, bool delete_server_file);

        /// <summary>
        /// The import action builds both wildcard strings by joining names with "|", and passes 0
        /// as file_count_limit when its setting is left at the default.
        /// </summary>
        SftpClientResult<List<string>> DownloadFiles(string remote_folder_path, string download_matching_wildcards, string delete_matching_wildcards, string output_directory, bool delete_server_file, int file_count_limit);
    }
}
