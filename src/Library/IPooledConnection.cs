/*
 * Disposable pool entry exposing an SFTP client and its connection parameters.
 */
using System;

namespace PriraTor.Connectors.Sftp.Library
{
    internal interface IPooledConnection : IDisposable
    {
        ISftpClient Instance { get; }

        ConnectionParams Parameters { get; }
    }
}
