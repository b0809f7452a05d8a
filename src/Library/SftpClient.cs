/*
 * Wraps one SFTP session from NET-SFTP-Library behind ISftpClient. Connect replaces any earlier
 * session with a newly configured one, and every other public method works through that session
 * and returns an SftpClientResult instead of throwing. If Connect has not been called, the null
 * session throws inside each method's catch, and the method returns an error. Paths are normalised
 * by CleanseFolderPath and set as the session's CurrentDirectory. Listing, download and delete
 * then build full remote paths from that shared directory, so a call that changes it affects later
 * calls. Files changed in the last 30 seconds are left alone throughout, and all logging goes
 * through two optional callbacks.
 */
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sftp.Library.Models;
using KellermanSoftware.NetSFtpLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using PriraTor.Connectors.Sdk.Common;

namespace PriraTor.Connectors.Sftp.Library
{
    /// <summary>
    /// Receives a level, a message and optional format arguments; LogMessage always passes none.
    /// </summary>
    public delegate void SFTPClientLogger(LogLevel log_level, string message, params object[] args);

    /// <summary>
    /// Receives an exception at a level, plus a flag asking for its inner exceptions to be logged
    /// as well.
    /// </summary>
    public delegate void SFTPClientExceptionLogger(LogLevel log_level, Exception ex, bool log_inner_exceptions);

    public class SftpClient : ISftpClient, IDisposable
    {
        #region Constants

        private const string LICENSE_USER = "YOUR_LICENSE_USER";
        private const string LICENSE_KEY = "YOUR_LICENSE_KEY";

        #endregion Constants

        #region Private Members

        /// <summary>
        /// The live session: null before Connect and after Disconnect, and replaced by every
        /// Connect.
        /// </summary>
        private SFTP _sftp;
        private ILogger _logger;
        private SFTPClientLogger _loggerCallback;
        private SFTPClientExceptionLogger _exceptionLoggerCallback;
        /// <summary>
        /// Set at the start of Connect, before the attempt, so these hold the last requested server
        /// and user even when connecting failed.
        /// </summary>
        private string _serverUrl;
        private string _loggedInUserName;

        #endregion Private Members

        #region Properties

        public SFTPClientLogger LoggerCallback
        {
            get { return _loggerCallback; }
            set { _loggerCallback = value; }
        }

        public SFTPClientExceptionLogger ExceptionLoggerCallback
        {
            get { return _exceptionLoggerCallback; }
            set { _exceptionLoggerCallback = value; }
        }

        public string ServerUrl
        {
            get
            {
                return _serverUrl;
            }
        }

        public string LoggedInUserName
        {
            get
            {
                return _loggedInUserName;
            }
        }

        public bool IsConnected
        {
            get
            {
                // Checks for null first because Disconnect sets the session to null.
                return _sftp != null && _sftp.IsConnected;
            }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// The only constructor that sets _logger, which DownloadFile and GetDownloadFilenames pass
        /// on to FileSystemUtil; debug messages and exceptions go to the same logger.
        /// </summary>
        public SftpClient(ILogger logger)
        {
            _logger = logger;
            _loggerCallback = logger.LogDebugMessage;
            _exceptionLoggerCallback = logger.LogException;
        }

        /// <summary>
        /// Either callback may be null, and then that kind of log output is dropped by the
        /// null-conditional Invoke calls below. _logger stays null with this constructor.
        /// </summary>
        public SftpClient(SFTPClientLogger logger_callback = null, SFTPClientExceptionLogger exception_logger_callback = null)
        {
            _loggerCallback = logger_callback;
            _exceptionLoggerCallback = exception_logger_callback;
        }

        #endregion Constructors

        #region Public Methods

        public void LogMessage(LogLevel log_level, string message)
        {
            _loggerCallback?.Invoke(log_level, message);
        }

        public void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false)
        {
            _exceptionLoggerCallback?.Invoke(log_level, ex, log_inner_exceptions);
        }

        /// <summary>
        /// Connect to an FTP server using the supplied server and credential information
        /// </summary>
        public SftpClientResult Connect(ConnectionParams connection_info)
        {
            // Any exception from configuring or connecting becomes an error result carrying its
            // message; by then the previous session has already been disposed by Disconnect.
            try
            {
                _serverUrl = connection_info.Server;
                _loggedInUserName = connection_info.Username;

                // reset the existing FTP object (if any)
                Disconnect();

                LogMessage(LogLevel.Trace, "Initialising SFTP class");
                // A fresh session object is made for each connection, because Disconnect above
                // disposed and cleared the old one.
                _sftp = new SFTP(LICENSE_USER, LICENSE_KEY);

                LogMessage(LogLevel.Trace, "Configuring connection settings");
                _sftp.HostAddress = connection_info.Server;
                _sftp.Port = connection_info.Port;
                _sftp.UserName = connection_info.Username;
                _sftp.Password = connection_info.Password;

                // Password and key settings are both passed on as given; nothing here checks which
                // of them are filled in.
                _sftp.SshKeyFile = connection_info.KeyFile;
                _sftp.SshPassphrase = connection_info.Passphrase;

                // attempt to logon
                LogMessage(LogLevel.Trace, "Attempting to connect to server");
                _sftp.Connect();

                // The result depends on IsConnected after the call, not just on the absence of an
                // exception.
                return _sftp.IsConnected ? SftpClientResult.Ok() : SftpClientResult.Error("Not connected");
            }
            catch(Exception ex)
            {
                LogException(LogLevel.Warning, ex, true);
                return SftpClientResult.Error(ex.Message);
            }
        }

        /// <summary>
        /// disconnect server and dispose the ftp object
        /// </summary>
        public void Disconnect()
        {
            // Can be called any number of times: after the first call _sftp is null and nothing
            // happens. Dispose runs even when the session was already disconnected, and every
            // exception is swallowed, so Connect and Dispose never fail here.
            try
            {
                if (_sftp != null)
                {
                    if (_sftp.IsConnected)
                    {
                        LogMessage(LogLevel.Trace, "Disconnecting SFTP session");
                        _sftp.Disconnect();
                    }

                    _sftp.Dispose();
                    _sftp = null;
                }
            }
            catch (Exception)
            {
                // Ignore any errors when trying to disconnect.
            }
        }

        /// <summary>
        /// Normalises a path to the form /a/b/, with single forward slashes and a leading and
        /// trailing slash. Example: data\in becomes data/in, then /data/in/; //x//y becomes /x/y/;
        /// null or empty becomes /.
        /// </summary>
        private string CleanseFolderPath(string folder_path)
        {
            folder_path = folder_path ?? "";

            // in case a Windows path is supplied
            if (folder_path.Contains(@"\")  && !folder_path.Contains(@"/"))
            {
                folder_path = folder_path.Replace(@"\", @"/");
            }

            // additional forward slashes not compatible with .net sftp client library, so clean
            folder_path = Regex.Replace(folder_path, @"/+", @"/");

            // ensure a starting forward slash
            if(!folder_path.StartsWith("/"))
            {
                folder_path = "/" + folder_path;
            }

            // ensure an end forward slash so a folder child is the default if the 'folder_path' is a folder with no children
            if(!folder_path.EndsWith("/"))
            {
                folder_path = folder_path + "/";
            }

            return folder_path;
        }

        /// <summary>
        /// Moves the session into folder_path and leaves it there after the call.
        /// FtpNodeFromFtpFileInfo reads that directory back to build each node's Path.
        /// </summary>
        public SftpClientResult<List<FtpNode>> GetFolderChildren(string folder_path)
        {
            try
            {
                // ensure paths to work with linux systems
                LogMessage(LogLevel.Trace, $"Setting CurrentDirectory = {folder_path}");
                _sftp.CurrentDirectory = CleanseFolderPath(folder_path);

                LogMessage(LogLevel.Trace, "Querying FTP files and directories");
                List<FTPFileInfo> dir_listing = _sftp.GetDirectoryListing();

                // strip the current and parent directory entries
                dir_listing.RemoveAll(i => i.FileName == ".");
                dir_listing.RemoveAll(i => i.FileName == "..");

                // Each remaining listing entry becomes one FtpNode, in listing order.
                return SftpClientResult<List<FtpNode>>.Ok(dir_listing.Select(FtpNodeFromFtpFileInfo).ToList());
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);
                return SftpClientResult<List<FtpNode>>.Error(ex.Message);
            }
        }

        /// <summary>
        /// Path is built from the current directory as the session reports it, cleansed again, so
        /// /in or /in/ with entry a.pdf both give /in/a.pdf.
        /// </summary>
        private FtpNode FtpNodeFromFtpFileInfo(FTPFileInfo file_info)
        {
            FtpNode node = new FtpNode()
            {
                Name = file_info.FileName,
                Size = file_info.SizeInBytes,
                IsDirectory = file_info.IsDirectory,
                IsSymbolicLink = file_info.IsLinked
            };

            // The FTPFileInfo.FullPath is null so construct manually.
            node.Path = CleanseFolderPath(_sftp.CurrentDirectory) + node.Name;

            return node;
        }

        /// <summary>
        /// Creates each missing level of upload_folder from the root down, then uploads the local
        /// file under its own name into the deepest level. The folder is always treated as
        /// absolute: in\batch/x splits into in, batch and x, which are checked as /in, /in/batch
        /// and /in/batch/x, and the upload goes to /in/batch/x/. Empty pieces are dropped, so an
        /// empty or slash-only folder uploads to /.
        /// </summary>
        public SftpClientResult UploadFile(string file_path, string upload_folder)
        {
            try
            {
                //Ensure Upload Folder Hierarchy Exists
                string[] arrUpload_folder = upload_folder.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);

                string path = "/";
                bool ok = true;
                // The loop stops at the first level that can't be created, because deeper levels
                // would have no parent; ok is then false and the method returns an error.
                for (int i = 0; i < arrUpload_folder.Length && ok; i++)
                {
                    LogMessage(LogLevel.Trace, $"Checking if folder '{arrUpload_folder[i]}' exists");
                    string full_path = path + arrUpload_folder[i];

                    // The check and the create both use the bare name relative to its parent, so
                    // the current directory must be moved to the parent first. When FileExists
                    // reports the name as present, creation is skipped.
                    _sftp.CurrentDirectory = path;
                    if (!_sftp.FileExists(arrUpload_folder[i]))
                    {
                        LogMessage(LogLevel.Trace, $"Creating folder {full_path}");
                        ok = _sftp.CreateDirectory(arrUpload_folder[i]);
                    }

                    // path keeps a trailing slash so the next level can be appended directly.
                    path = path + arrUpload_folder[i] + "/";
                }

                if (!ok)
                {
                    LogMessage(LogLevel.Warning, $"The specified path does not exist or can't be created");
                    return SftpClientResult.Error("The specified path does not exist or can't be created");
                }

                LogMessage(LogLevel.Trace, $"Attempting to upload document to path {path}");
                _sftp.CurrentDirectory = path;
                // Only the file name part of the local path is used as the remote name.
                string basename = System.IO.Path.GetFileName(file_path);
                // The upload runs asynchronously. The loop below polls IsBusy every 100 ms so the
                // method returns only after the transfer ends, and the outcome is then read from
                // LastException.
                _sftp.UploadFileAsync(file_path, basename);

                // wait till file upload process completed.
                while (_sftp.IsBusy)
                {
                    Thread.Sleep(100);
                }
                if (_sftp.LastException == null)
                {
                    LogMessage(LogLevel.Trace, $"Upload file completed");
                    return SftpClientResult.Ok();
                }

                LogMessage(LogLevel.Warning, $"Upload file failed - {_sftp.LastException.Message}");
                return SftpClientResult.Error(_sftp.LastException.Message);
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);
                return SftpClientResult.Error(ex.Message);
            }
        }

        /// <summary>
        /// Counts a file as in use when its remote modification time is later than 30 seconds
        /// before the local clock: a file changed 20 seconds ago is in use, one changed 31 seconds
        /// ago is not. Listing, downloading and deleting all check this so files still being
        /// written are skipped.
        /// </summary>
        private bool FileIsInUse(string remote_file_path)
        {
            return _sftp.GetFileDate(remote_file_path) > DateTime.Now.AddSeconds(-30);
        }

        /// <summary>
        /// Passes the path to the library without CleanseFolderPath. A thrown exception gives an
        /// error result rather than false.
        /// </summary>
        public SftpClientResult<bool> DirectoryExists(string directory)
        {
            try
            {
                return SftpClientResult<bool>.Ok(_sftp.DirectoryExists(directory));
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Warning, ex);
                return SftpClientResult<bool>.Error(ex.Message);
            }
        }

        /// <summary>
        /// Downloads an FTP file to the specified output directory as a binary file. 
        /// </summary>
        public SftpClientResult<string> DownloadFile(string remote_file_path, string output_directory, bool delete_server_file)
        {
            // On success, Value is the local path written. The name is taken after the last
            // forward slash, so /in/a.pdf is saved as a.pdf in output_directory.
            try
            {
                // Strip off the path
                string filename = remote_file_path.Substring(remote_file_path.LastIndexOf("/") + 1);
                // Characters that FileSystemUtil treats as invalid are removed only from the local
                // name; the transfer still uses the original remote path.
                filename = FileSystemUtil.RemoveInvalidNameCharacters(filename, _logger);

                // Get the local filename
                string local_file_path = System.IO.Path.Combine(output_directory, filename);

                // Make sure we don't overwrite an existing file
                if (System.IO.File.Exists(local_file_path))
                {
                    // When a local file of that name exists, AddNumericSuffix supplies another
                    // path instead of overwriting it.
                    local_file_path = CommonFunctions.AddNumericSuffix(local_file_path);
                    LogMessage(LogLevel.Trace, $"Downloading FTP file {remote_file_path} to {local_file_path} as a local file already exists with the same name");
                }

                // Download the file the remote is complete.
                if (!FileIsInUse(remote_file_path))
                {
                    // Get the size of file to be downloaded
                    long size = _sftp.GetFileSize(remote_file_path);
                    // size is used only for this log message.
                    LogMessage(LogLevel.Trace, $"Downloading FTP file {remote_file_path} binrary data, size = {CommonFunctions.FormatFileSize(size)}");

                    // The local path comes first, then the remote path.
                    _sftp.DownloadFile(local_file_path, remote_file_path);

                    // Delete the remote file when complete
                    if (delete_server_file)
                    {
                        LogMessage(LogLevel.Trace, $"Deleting FTP file - {remote_file_path}");
                        // DeleteFile repeats the in-use check. If the remote delete fails, the
                        // local copy is removed, so a failed move leaves no local file behind.
                        if (!DeleteFile(remote_file_path))
                        {
                            LogMessage(LogLevel.Error, $"Failed to deleting FTP file {remote_file_path}, Error = {_sftp.LastException?.Message}");

                            LogMessage(LogLevel.Trace, $"Removing local copy of file {local_file_path}");
                            FileSystemUtil.DeleteUntilGone(local_file_path, _logger);

                            return SftpClientResult<string>.Error(_sftp.LastException?.Message ?? $"Unable to delete FTP file {remote_file_path}");
                        }
                    }

                    return SftpClientResult<string>.Ok(local_file_path);
                }

                // A recently changed file gives an error rather than a skip, so DownloadFiles
                // stops at it. Such a file passed the listing check but changed before its
                // download.
                LogMessage(LogLevel.Trace, $"Not downloading FTP file {remote_file_path}, it appears to have changed recently");
                return SftpClientResult<string>.Error($"Not downloading FTP file {remote_file_path}, it appears to have changed recently");
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Warning, ex);
                return SftpClientResult<string>.Error(ex.Message);
            }
        }

        /// <summary>
        /// Downloads zero or more files from the specified remote folder
        /// </summary>
        /// <param name="remote_folder_path">The remote folder to retrieve the files from.</param>
        /// <param name="download_matching_wildcards">A semi-colon separated list of wildcards specifying what to download.</param>
        /// <param name="delete_matching_wildcards">A semi-colon separated list of wildcards specifying what to delete.</param>
        /// <param name="output_directory">The local output directory to save the downloaded files to.</param>
        /// <param name="delete_server_file">Boolean flag to delete the server files after download.</param>
        /// <param name="file_count_limit">Set to zero for all otherwise a positive integer to limit the file download count.</param>
        /// <returns>List of downloaded local files.</returns>
        public SftpClientResult<List<string>> DownloadFiles(string remote_folder_path, string download_matching_wildcards,
            string delete_matching_wildcards, string output_directory, bool delete_server_file, int file_count_limit)
        {
            // The session's current directory is set once, and listing, download and delete all
            // build paths from it. The method stops at the first failed download or delete and
            // returns an error. Files already downloaded, and already removed from the server when
            // delete_server_file is set, stay that way, and their local paths are not returned.
            try
            {
                // ensure paths to work with linux systems
                LogMessage(LogLevel.Trace, $"Setting CurrentDirectory = {remote_folder_path}");
                _sftp.CurrentDirectory = CleanseFolderPath(remote_folder_path);

                // Fills one list of names to download and a separate list of names that are only
                // deleted.
                if (!GetDownloadFilenames(download_matching_wildcards, delete_matching_wildcards, file_count_limit, out List<string> files_to_download, out List<string> files_to_delete))
                {
                    return SftpClientResult<List<string>>.Error("Unable to get filenames from FTP directory");
                }

                List<string> local_file_paths = new List<string>(files_to_download.Count());

                // Download files
                for (int i = 0; i < files_to_download.Count(); i++)
                {
                    // The full remote path is the cleansed current directory plus the listed name,
                    // e.g. /in/ plus a.pdf gives /in/a.pdf.
                    string full_remote_file_path = $"{CleanseFolderPath(_sftp.CurrentDirectory)}{files_to_download[i]}";

                    var download_result = DownloadFile(full_remote_file_path, output_directory, delete_server_file);
                    if (download_result.Success)
                    {
                        local_file_paths.Add(download_result.Value);
                    }
                    else
                    {
                        return SftpClientResult<List<string>>.Error(download_result.ErrorMessage);
                    }
                }

                // Delete files
                for (int i = 0; i < files_to_delete.Count(); i++)
                {
                    // Delete-only files are removed only after every download has succeeded; any
                    // failure here returns an error even though earlier deletes have happened.
                    string full_remote_file_path = $"{CleanseFolderPath(_sftp.CurrentDirectory)}{files_to_delete[i]}";

                    if (!DeleteFile(full_remote_file_path))
                    {
                        return SftpClientResult<List<string>>.Error($"Unable to delete FTP file {full_remote_file_path}");
                    }
                }

                return SftpClientResult<List<string>>.Ok(local_file_paths);
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Warning, ex);
                return SftpClientResult<List<string>>.Error(ex.Message);
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Get the filenames of the server files and divides into 2 groups, one for files to download and one to delete
        /// </summary>
        bool GetDownloadFilenames(string download_matching_wildcards, string delete_matching_wildcards, int file_count_limit, out List<string> files_to_download, out List<string> files_to_delete)
        {
            // The lists are created before the try so the out parameters are assigned even when
            // the method returns false.
            files_to_download = new List<string>();
            files_to_delete = new List<string>();

            try
            {
                // if no download_wildcards specified then default to all files
                if (string.IsNullOrEmpty(download_matching_wildcards))
                {
                    // Only the download pattern gets a default; the delete pattern is passed on
                    // exactly as given.
                    download_matching_wildcards = "*.*";
                }

                // get all of the file and directory listing
                List<FTPFileInfo> dir_listing =
                    AsyncUtil.DoWork<List<FTPFileInfo>>(
                        delegate {
                            // The listing is fetched through AsyncUtil.DoWork, which hands back
                            // the delegate's result.
                            return _sftp.GetDirectoryListing();
                        });

                //Refine file selection
                for (int i = 0; i < dir_listing.Count && (file_count_limit == 0 || files_to_download.Count() < file_count_limit); i++)
                {
                    // The loop ends once file_count_limit downloads are collected, and zero means
                    // no limit. Delete candidates don't count toward the limit: with a limit of 2,
                    // if the first two eligible files match the download pattern, later
                    // delete-only files are never listed.
                    var file_info = dir_listing[i];

                    string remote_file_path = $"{CleanseFolderPath(_sftp.CurrentDirectory)}{file_info.FileName}";

                    // Directories, links and files changed in the last 30 seconds are neither
                    // downloaded nor deleted.
                    if (!file_info.IsDirectory && !file_info.IsLinked && !FileIsInUse(remote_file_path))
                    {
                        string filename = file_info.FileName;

                        // Matching uses the cleansed name, the same form DownloadFile writes
                        // locally, but the lists store the original name so remote paths stay
                        // correct.
                        string clean = FileSystemUtil.RemoveInvalidNameCharacters(filename, _logger);
                        if (FileSystemUtil.FilenameMatchesWildcard(clean, download_matching_wildcards, true))
                        {
                            LogMessage(LogLevel.Debug, $"Adding FTP file {filename} to download filenames");
                            files_to_download.Add(filename);
                        }
                        else if (FileSystemUtil.FilenameMatchesWildcard(clean, delete_matching_wildcards, true))
                        {
                            LogMessage(LogLevel.Debug, $"Adding FTP file {filename} to delete filenames");
                            files_to_delete.Add(filename);
                        }
                        else
                        {
                            LogMessage(LogLevel.Debug, $"Not downloading or deleting FTP file {filename}");
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Warning, ex);
                return false;
            }
        }

        /// <summary>
        /// Returns false instead of throwing, both when the file changed in the last 30 seconds and
        /// when the delete fails or throws, so callers only need to check one boolean.
        /// </summary>
        bool DeleteFile(string remote_file_path)
        {
            bool result = true;

            try
            {
                if (!FileIsInUse(remote_file_path))
                {
                    LogMessage(LogLevel.Trace, $"Deleting FTP file {remote_file_path}");
                    result =
                        AsyncUtil.DoWork<bool>(
                            delegate {
                                return _sftp.DeleteFile(remote_file_path);
                            });

                    if (!result)
                    {
                        // LastException is read with ?. because it may be null after a false
                        // result.
                        LogMessage(LogLevel.Error, $"Delete FTP file {remote_file_path} failed, Error = {_sftp.LastException?.Message}");
                    }
                }
                else
                {
                    LogMessage(LogLevel.Trace, $"Not deleting FTP file {remote_file_path}, it appears to have changed recently");
                    result = false;
                }
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Warning, ex);
                result = false;
            }

            return result;
        }

        #endregion Private Methods

        #region IDisposable Support

        private bool disposedValue = false;

        /// <summary>
        /// disposedValue makes every Dispose call after the first do nothing; Dispose() always
        /// passes true, so Disconnect closes the session.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // dispose managed state(managed objects).
                    Disconnect();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
