/*
 * Serves as the SFTP connector's entry point for the host. It registers the browse, download and
 * upload providers, defines the connection settings, and owns one connection pool shared by all
 * providers. Each provider action calls CreateConnection, which builds the connection parameters
 * from settings, creates the pool on first use and acquires a connection from it. The caller must
 * dispose that connection. Unload disposes the pool.
 */
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.Sftp.Library;

using System;

namespace PriraTor.Connectors.Sftp.Service
{
    internal class Connector : IConnector, IDisposable
    {
        /// <summary>
        /// Created lazily on the first connection and shared by every provider. Its creation is
        /// guarded by _locker.
        /// </summary>
        private ConnectionPool _connectionPool;
        private readonly object _locker = new object();
        private bool _isDisposed;

        public string Id { get; } = "SFTP";
        public string DisplayName { get; } = "SFTP";
        public string Description { get; } = "SFTP Connector";

        public Connector()
        {
        }

        /// <summary>
        /// Every factory passes this connector, so all providers draw from the same pool.
        /// </summary>
        public void RegisterActions(IContext context, IConnectorActions actions)
        {
            actions.RegsiterType<Sdk.Service.Actions.IDownload, Actions.DocumentDownloadProvider>(() => new Actions.DocumentDownloadProvider(this));

            actions.RegsiterType<Sdk.Service.Actions.IBrowse, Actions.DocumentAndFolderBrowseProvider>(() => new Actions.DocumentAndFolderBrowseProvider(this));

            actions.RegsiterType<Sdk.Service.Actions.IUpload, Actions.UploadDocumentProvider>(() => new Actions.UploadDocumentProvider(this));
        }

        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            return Settings.SettingDefinitions(context, setting_definitions);
        }

        #region Helper Methods

        /// <summary>
        /// Settings are turned into ConnectionParams on each call, so every acquisition uses the
        /// current server, port and credentials. The out connection is set before the connected
        /// check, so a non-null connection can come back together with an error status. Callers
        /// dispose it in a finally block either way.
        /// </summary>
        internal ActionResult CreateConnection(IContext context, ISettings connection_settings, out IPooledConnection connection)
        {
            connection = null;

            try
            {
                Settings settings = new Settings(connection_settings);

                var connectionParams = settings.LoadConnectionParams();

                // create connection pool
                lock (_locker)
                {
                    // The check sits under the lock so that concurrent first calls create only one
                    // pool. Once the connector is disposed, no new pool is created.
                    if (_connectionPool == null && !_isDisposed)
                    {
                        context.LogDebugMessage(LogLevel.Info, "Creating connection pool: MaxSize=50");

                        // The pool is created with 50 passed to its constructor, matching the
                        // MaxSize=50 logged just above.
                        _connectionPool = new ConnectionPool(50);
                    }
                }

                // aquire a connection
                connection = _connectionPool.Acquire(context, connectionParams);

                // A connection counts as a success only when its client reports that it is
                // connected.
                if (connection.Instance.IsConnected)
                {
                    context.LogDebugMessage(LogLevel.Info, "Connection successfull");
                    return new ActionResult(StatusCodes.Success);
                }
                else
                {
                    context.LogDebugMessage(LogLevel.Info, "Connection unsuccessfull");
                    return new ActionResult(StatusCodes.Error, "Connection unsuccesfull");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from settings parsing, pool creation or acquisition all become an
                // Error result carrying the exception message.
                context.LogException(LogLevel.Error, ex);
                context.LogDebugMessage(LogLevel.Error, "CreateConnection Ex: " + ex.Message);
                return new ActionResult(StatusCodes.Error, ex.Message);
            }
        }

        #endregion Helper Methods

        /// <summary>
        /// Only non-interactive authorisation is accepted. It is checked by acquiring a connection
        /// and releasing it at once.
        /// </summary>
        public ActionResult CheckUserAuth(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation)
        {
            if (client_authorisation.Type == InteractiveAuthorisationTypes.None)
            {
                IPooledConnection connection = null;
                try { return CreateConnection(context, connection_settings, out connection); }
                finally { connection?.Dispose(); }
            }
            else
            {
                context.LogDebugMessage(LogLevel.Warning, "Interactive authorisation is not supported");
                return new ActionResult(StatusCodes.Error, "Not supported");
            }
        }

        /// <summary>
        /// Always reports healthy, without contacting the server.
        /// </summary>
        public bool Heartbeat(IContext context)
        {
            return true;
        }

        public bool InteractiveAuthorisationParameters(IContext context, ISettings connection_settings, Sdk.Service.Authorisation.InteractiveAuthorisationParameters authorisation_parameters)
        {
            authorisation_parameters.Type = InteractiveAuthorisationTypes.None;
            return true;
        }

        public bool Load(IContext context)
        {
            return true;
        }

        /// <summary>
        /// Unloading disposes the connector, which releases the shared pool.
        /// </summary>
        public bool Unload(IContext context)
        {
            Dispose();
            return true;
        }

        /// <summary>
        /// Runs only once: _isDisposed makes repeated calls do nothing. The pool is disposed only
        /// when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _connectionPool?.Dispose();
                    _connectionPool = null;
                }

                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private class Settings
        {
            const string SERVER = "Server";
            const string PORT = "Port";
            const string USERNAME = "Username";
            const string PASSWORD = "Password";
            const string KEY_FILE = "KeyFile";
            const string PASSPHRASE = "Passphrase";

            public string Server { get; }
            public int Port { get; }
            public string Username { get; }
            public string Password { get; }
            public string KeyFile { get; }
            public string Passphrase { get; }

            public Settings(ISettings connection_settings)
            {
                Server = connection_settings[SERVER].Value;
                // ValueAsInt32 is given 22 as its fallback, the standard SFTP port.
                Port = connection_settings[PORT].ValueAsInt32(22);
                Username = connection_settings[USERNAME].Value;
                Password = connection_settings[PASSWORD].Value;
                KeyFile = connection_settings[KEY_FILE].Value;
                Passphrase = connection_settings[PASSPHRASE].Value;
            }

            public ConnectionParams LoadConnectionParams()
            {
                return new ConnectionParams
                {
                    Server = Server,
                    Port = Port,
                    Username = Username,
                    Password = Password,
                    KeyFile = KeyFile,
                    Passphrase = Passphrase
                };
            }

            /// <summary>
            /// Server, username and key file are plain text. Port is validated as numeric with
            /// default 22. Password and passphrase are password fields with empty defaults.
            /// </summary>
            public static bool SettingDefinitions(IContext context, ISettings setting_definitions)
            {
                setting_definitions.AddTextSetting(SERVER, SERVER, "Enter the hostname or IP address of the SFTP server",Sdk.Service.TextBoxValidations.None,"");

                setting_definitions.AddTextSetting(PORT, PORT, "Enter the SFTP server port (default is 22)", Sdk.Service.TextBoxValidations.Numeric,"22");

                setting_definitions.AddTextSetting(USERNAME, USERNAME, "Enter the SFTP username", Sdk.Service.TextBoxValidations.None,"");

                setting_definitions.AddPasswordSetting(PASSWORD, PASSWORD, "Enter the SFTP password","");

                setting_definitions.AddTextSetting(KEY_FILE, "Key File", "Enter the SFTP server keyfile path", Sdk.Service.TextBoxValidations.None,"");

                setting_definitions.AddPasswordSetting(PASSPHRASE, PASSPHRASE, "Enter the SFTP server passphrase","");

                return true;
            }
        }
    }
}
