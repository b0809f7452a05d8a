/*
 * Entry point of the SFTP connector. It registers the five action providers, declares the
 * connection settings, and opens connected SFTP clients for those providers. Each provider is
 * built with this instance and calls CreateClient, which reads the connection settings through the
 * nested Settings class, turns them into ConnectionParams and connects. Heartbeat, Load and Unload
 * report Success without doing any work.
 */
using System;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sftp.Client.Actions;
using PriraTor.Connectors.Sftp.Library;

namespace PriraTor.Connectors.Sftp.Client
{
    public class Connector : IConnector
    {
        public string Id { get; } = "SFTP";
        public string DisplayName { get; } = "SFTP";
        public string DocumentationPath { get; }
        public string Description { get; } = "SFTP Connector";

        public void RegisterActions(IContext context, IConnectorActions actions)
        {
            // Each factory passes this connector, so every provider opens its clients through
            // CreateClient with the same settings model.
            actions.RegsiterType<Sdk.Client.Actions.IJobImportDocument, JobImportDocumentProvider>(() => new JobImportDocumentProvider(this));
            actions.RegsiterType<Sdk.Client.Actions.IJobImportDocuments, JobImportDocumentsProvider>(() => new JobImportDocumentsProvider(this));
            actions.RegsiterType<Sdk.Client.Actions.IJobOutputDocument, JobOutputDocumentProvider>(() => new JobOutputDocumentProvider(this));
            actions.RegsiterType<Sdk.Client.Actions.IRoutingImportDocuments, RoutingImportDocumentsProvider>(() => new RoutingImportDocumentsProvider(this));
            actions.RegsiterType<Sdk.Client.Actions.IUploadDocument, UploadDocumentProvider>(() => new UploadDocumentProvider(this));
        }

        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            return Settings.SettingDefinitions(context, setting_definitions);
        }

        ActionResult IConnector.Heartbeat(IContext context)
        {
            return ActionResult.Success;
        }

        ActionResult IConnector.Load(IContext context)
        {
            return ActionResult.Success;
        }

        ActionResult IConnector.Unload(IContext context)
        {
            return ActionResult.Success;
        }

        /// <summary>
        /// Returns true only when Connect succeeds. On a failed Connect or an exception after
        /// construction, client is left non-null and not disposed here, so callers must dispose it
        /// whatever this returns, as the providers do in their finally blocks.
        /// </summary>
        internal bool CreateClient(IContext context, ISettings connection_settings, out ISftpClient client)
        {
            // Set first so the out parameter is assigned even if reading the settings throws.
            client = null;
            try
            {
                var settings = new Settings(connection_settings);
                var connection_params = settings.LoadConnectionParams();
                client = new SftpClient(context);
                var result = client.Connect(connection_params);
                if (result.Success)
                {
                    context.LogDebugMessage(LogLevel.Debug, "Connection successful");
                    return true;
                }
                // A failed connection is logged only as a warning debug message, not as a user
                // error; callers just receive false.
                context.LogDebugMessage(LogLevel.Warning, "Unable to connect to server. Status: " + result.ErrorMessage);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("CreateClient Ex: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads the connection values from one ISettings instance and declares those settings; the
        /// private constants are the shared keys for both.
        /// </summary>
        class Settings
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
                // Falls back to 22, matching the "22" default given in the definition below.
                Port = connection_settings[PORT].ValueAsInt32(22);
                Username = connection_settings[USERNAME].Value;
                Password = connection_settings[PASSWORD].Value;
                KeyFile = connection_settings[KEY_FILE].Value;
                Passphrase = connection_settings[PASSPHRASE].Value;
            }

            public ConnectionParams LoadConnectionParams()
            {
                return new ConnectionParams()
                {
                    Server = Server,
                    Port = Port,
                    Username = Username,
                    Password = Password,
                    KeyFile = KeyFile,
                    Passphrase = Passphrase
                };
            }

            public static bool SettingDefinitions(IContext context, ISettings setting_definitions)
            {
                setting_definitions.AddTextSetting(SERVER, SERVER, "Enter the hostname or IP address of the SFTP server");
                // Integer validation keeps the port readable by ValueAsInt32 in the constructor.
                setting_definitions.AddTextSetting(PORT, PORT, "Enter the SFTP server port (default is 22)", ConnectorTextBoxValidations.Integer, "22");
                setting_definitions.AddTextSetting(USERNAME, USERNAME, "Enter the SFTP username");
                setting_definitions.AddPasswordSetting(PASSWORD, PASSWORD, "Enter the SFTP password");
                // ConnectorBrowseButtons.FileClient is passed so that this setting is browsed with
                // the SDK's file-client button.
                setting_definitions.AddBrowseSetting(KEY_FILE, "Key File", "Enter the SFTP server keyfile path", ConnectorBrowseButtons.FileClient);
                setting_definitions.AddPasswordSetting(PASSPHRASE, PASSPHRASE, "Enter the SFTP server passphrase");
                return true;
            }
        }
    }
}
