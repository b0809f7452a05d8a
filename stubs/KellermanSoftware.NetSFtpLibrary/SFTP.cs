/*
 * Stand-in for the commercial NET-SFTP-Library (KellermanSoftware.NetSFtpLibrary), which NuGet does
 * not serve: the members that SftpClient calls, each handed on to SSH.NET's SftpClient. Relative
 * names resolve against CurrentDirectory. The licence strings are taken and not checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renci.SshNet;

namespace KellermanSoftware.NetSFtpLibrary
{
    public class FTPFileInfo
    {
        public string FileName { get; set; }
        public long SizeInBytes { get; set; }
        public bool IsDirectory { get; set; }
        public bool IsLinked { get; set; }
    }

    public class SFTP : IDisposable
    {
        private SftpClient _client;
        private volatile bool _isBusy;

        public SFTP(string license_user, string license_key)
        {
        }

        public string HostAddress { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string SshKeyFile { get; set; }
        public string SshPassphrase { get; set; }

        /// <summary>
        /// The last failure; cleared when an operation starts.
        /// </summary>
        public Exception LastException { get; private set; }

        public bool IsBusy => _isBusy;

        public bool IsConnected => _client != null && _client.IsConnected;

        public string CurrentDirectory
        {
            get { return _client.WorkingDirectory; }
            set { Run(() => { _client.ChangeDirectory(value); return true; }); }
        }

        public void Connect()
        {
            Run(() =>
            {
                var methods = new List<AuthenticationMethod>();
                if (!string.IsNullOrEmpty(Password))
                {
                    methods.Add(new PasswordAuthenticationMethod(UserName, Password));
                }
                if (!string.IsNullOrEmpty(SshKeyFile))
                {
                    var key = string.IsNullOrEmpty(SshPassphrase) ? new PrivateKeyFile(SshKeyFile) : new PrivateKeyFile(SshKeyFile, SshPassphrase);
                    methods.Add(new PrivateKeyAuthenticationMethod(UserName, key));
                }
                _client?.Dispose();
                _client = new SftpClient(new ConnectionInfo(HostAddress, Port, UserName, methods.ToArray()));
                _client.Connect();
                return true;
            });
        }

        public void Disconnect()
        {
            _client?.Disconnect();
        }

        public void Dispose()
        {
            _client?.Dispose();
            _client = null;
        }

        public List<FTPFileInfo> GetDirectoryListing()
        {
            return Run(() => _client.ListDirectory(_client.WorkingDirectory).Select(x => new FTPFileInfo
            {
                FileName = x.Name,
                SizeInBytes = x.Length,
                IsDirectory = x.IsDirectory,
                IsLinked = x.IsSymbolicLink
            }).ToList());
        }

        public bool FileExists(string remote_path)
        {
            return Run(() => _client.Exists(FullPath(remote_path)));
        }

        public bool DirectoryExists(string remote_path)
        {
            return Run(() => _client.Exists(FullPath(remote_path)) && _client.GetAttributes(FullPath(remote_path)).IsDirectory);
        }

        public bool CreateDirectory(string remote_path)
        {
            return Try(() => _client.CreateDirectory(FullPath(remote_path)));
        }

        public bool DeleteFile(string remote_path)
        {
            return Try(() => _client.DeleteFile(FullPath(remote_path)));
        }

        /// <summary>
        /// The remote modification time, in local time.
        /// </summary>
        public DateTime GetFileDate(string remote_path)
        {
            return Run(() => _client.GetLastWriteTime(FullPath(remote_path)));
        }

        public long GetFileSize(string remote_path)
        {
            return Run(() => _client.GetAttributes(FullPath(remote_path)).Size);
        }

        public void DownloadFile(string local_path, string remote_path)
        {
            Run(() =>
            {
                using (var stream = File.Create(local_path))
                {
                    _client.DownloadFile(FullPath(remote_path), stream);
                }
                return true;
            });
        }

        /// <summary>
        /// Starts the upload in the background: IsBusy stays true until it ends, and a failure is
        /// left in LastException.
        /// </summary>
        public void UploadFileAsync(string local_path, string remote_path)
        {
            LastException = null;
            _isBusy = true;
            string full_path = FullPath(remote_path);
            Task.Run(() =>
            {
                try
                {
                    using (var stream = File.OpenRead(local_path))
                    {
                        _client.UploadFile(stream, full_path);
                    }
                }
                catch (Exception ex)
                {
                    LastException = ex;
                }
                finally
                {
                    _isBusy = false;
                }
            });
        }

        private string FullPath(string remote_path)
        {
            return remote_path.StartsWith("/") ? remote_path : _client.WorkingDirectory.TrimEnd('/') + "/" + remote_path;
        }

        private T Run<T>(Func<T> operation)
        {
            LastException = null;
            try
            {
                return operation();
            }
            catch (Exception ex)
            {
                LastException = ex;
                throw;
            }
        }

        private bool Try(Action operation)
        {
            try
            {
                return Run(() => { operation(); return true; });
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
