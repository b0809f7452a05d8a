namespace PriraTor.Connectors.Sftp.Library
{
    public class ConnectionParams
    {
        /// <summary>
        /// FTP host/url
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// FTP host server port
        /// </summary> 
        public int Port { get; set; }

        /// <summary>
        /// Username for login
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Password information for login
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Key file name and path to login
        /// </summary>
        public string KeyFile { get; set; }

        public string Passphrase { get; set; }

        public bool EqualTo(ConnectionParams connection_info)
        {
            bool result = true;

            result &= Server == connection_info.Server;

            result &= Port == connection_info.Port;

            result &= Username == connection_info.Username;
            result &= Password == connection_info.Password;

            result &= KeyFile == connection_info.KeyFile;
            result &= Passphrase == connection_info.Passphrase;

            return result;
        }
    }
}
