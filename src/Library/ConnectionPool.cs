/*
 * Keeps a bounded pool of connected SFTP clients that callers borrow and hand back, reusing an
 * idle client whose connection parameters match. A semaphore sized to the pool caps how many
 * connections are out at once. A lock guards the shared list while Acquire drops expired or broken
 * entries, picks a match, or evicts an idle one to make room for a new client. Each
 * PooledConnection wraps one client; disposing it returns it to the pool through Release, which
 * frees the semaphore slot, or closes the client once the pool itself is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sftp.Library
{
    /// <summary>
    /// Wraps one connected client together with the parameters it was opened with, so the pool can
    /// match it to later requests, and carries a fixed lifetime after which cleanup discards it.
    /// </summary>
    internal class PooledConnection : IPooledConnection
    {
        private readonly ConnectionPool _pool;
        private readonly ISftpClient _connection;
        private readonly ConnectionParams _parameters;
        private readonly DateTime _createdAt;
        private readonly DateTime _expiresAt;
        /// <summary>
        /// Replaced each time the connection is reused, because the borrower's context supplies the
        /// logging callbacks.
        /// </summary>
        private IContextBase _context;
        /// <summary>
        /// Set only by Close; once true, Instance and Parameters throw and CleanupConnections
        /// removes the entry.
        /// </summary>
        private bool _isDisposed;

        public PooledConnection(IContextBase context, ConnectionPool pool, ISftpClient connection, ConnectionParams parameters)
        {
            if (pool == null)
            {
                throw new ArgumentNullException("pool");
            }
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            _pool = pool;
            _connection = connection;
            _parameters = parameters;
            _createdAt = DateTime.Now;
            // Lifetime is fixed at creation: a connection made at 10:00 counts as expired from
            // just after 10:15, whether or not it has been used since.
            _expiresAt = _createdAt.AddMinutes(15);

            Context = context;  // This also sets the loggers.
        }

        /// <summary>
        /// Opens a new client and wraps it only when Connect succeeds; on failure the client is
        /// disposed and the connect error message is thrown as an exception, which Acquire passes
        /// on after freeing its semaphore slot.
        /// </summary>
        public static PooledConnection Create(IContextBase context, ConnectionPool pool, ConnectionParams parameters)
        {
            if (pool == null)
            {
                throw new ArgumentNullException("pool");
            }
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            var client = new SftpClient(context);

            var result = client.Connect(parameters);
            if (result.Success)
            {
                return new PooledConnection(context, pool, client, parameters);
            }

            client.Dispose();
            throw new Exception(result.ErrorMessage);
        }

        public IContextBase Context
        {
            get
            {
                return _context;
            }
            // Rewires the client's debug and exception logging to the new context, so messages go
            // to whoever currently holds the connection.
            set
            {
                _context = value;

                _connection.LoggerCallback          = value.LogDebugMessage;
                _connection.ExceptionLoggerCallback  = value.LogException;
            }
        }
                
        public ISftpClient Instance
        {
            get
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException("PooledConnection");
                }
                return _connection;
            }
        }

        /// <summary>
        /// Gets the ConnectionParams used to create the SFTP client instance.
        /// </summary>
        /// <exception cref="T:System.ObjectDisposedException"></exception>
        public ConnectionParams Parameters
        {
            get
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException("PooledConnection");
                }
                return _parameters;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this connection is in use.
        /// </summary>
        public bool IsInUse { get; set; }

        /// <summary>
        /// Closes the underlying SFTP client connection.
        /// </summary>
        public void Close()
        {
            // Runs once; errors from disposing the client are swallowed so that cleanup and
            // eviction can carry on with the rest of the pool.
            if (!_isDisposed)
            {
                try
                {
                    _connection.Dispose();
                }
                catch
                {
                    // Ignore....
                }
                _isDisposed = true;
            }
        }

        /// <summary>
        /// Gets the date and time that this connection was created.
        /// </summary>
        public DateTime CreatedAt
        {
            get { return _createdAt; }
        }

        /// <summary>
        /// Gets the date and time that this connection will expire.
        /// </summary>
        public DateTime ExpiresAt
        {
            get { return _expiresAt; }
        }

        /// <summary>
        /// Gets a value indicating whether the instance has been disposed.
        /// </summary>
        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        /// <summary>
        /// Releases the resources use by the current instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases the resources use by the current instance.
        /// </summary>
        /// <param name="disposing">True if the managed resources should be disposed; otherwise, False.</param>
        protected virtual void Dispose(bool disposing)
        {
            // While the pool is alive, disposing does not close the client but hands the
            // connection back for reuse; only after the pool is disposed is the client closed.
            if (disposing)
            {
                if (_pool.IsDisposed)
                {
                    Close();
                }
                else
                {
                    _pool.Release(this);
                }
            }
        }
    }

    internal class ConnectionPool : IDisposable
    {
        /// <summary>
        /// Holds every open connection, idle or borrowed; Acquire, Release and CleanupConnections
        /// change it under _locker.
        /// </summary>
        private readonly IList<PooledConnection> _connections;
        private readonly int _size;
        private readonly object _locker;
        /// <summary>
        /// Starts with _size free slots; Acquire takes one before touching the list and Release
        /// gives it back, so at most _size callers hold connections at once and the next caller
        /// blocks.
        /// </summary>
        private readonly Semaphore _sync;
        private bool _isDisposed;

        public ConnectionPool(int size)
        {
            _connections = new List<PooledConnection>();
            _size = size;
            _locker = new object();
            _sync = new Semaphore(_size, _size);
        }

        /// <summary>
        /// Blocks until a slot is free, then under the lock drops stale idle entries, reuses an
        /// idle connection with equal parameters, or creates a new one. If any step throws, the
        /// slot taken by WaitOne is released before rethrowing, so only a returned connection keeps
        /// a slot.
        /// </summary>
        public IPooledConnection Acquire(IContextBase context, ConnectionParams parameters)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("Connection pool is disposed");
            }

            // Taken before the lock, so a caller waiting for a slot does not hold the lock and
            // stop Release or cleanup from running.
            _sync.WaitOne();
            try
            {
                lock (_locker)
                {
                    CleanupConnections(context);

                    PooledConnection pc;

                    if (SelectAvailableConnection(parameters, out pc))
                    {
                        pc.IsInUse = true;
                        // The reused connection logs through the new caller's context from here
                        // on.
                        pc.Context = context;

                        context.LogDebugMessage(LogLevel.Info, $"Using existing connection: Server={pc.Instance.ServerUrl} UserID={pc.Instance.LoggedInUserName}");
                        return pc;
                    }

                    // The list can be full of idle clients opened with other parameters; for
                    // example, with size 2 and both entries idle for a different server, one is
                    // closed and removed before the new client is made.
                    if (_connections.Count >= _size)
                    {
                        if (!DropNextInactiveConnection())
                        {
                            throw new Exception("Connection Pool has no available connections");
                        }
                    }

                    // Create a connection
                    pc = PooledConnection.Create(context, this, parameters);
                    pc.IsInUse = true;
                    _connections.Add(pc);

                    context.LogDebugMessage(LogLevel.Info, $"Added new connection. Count={_connections.Count}");
                    return pc;
                }
            }
            catch
            {
                _sync.Release();
                throw;
            }
        }

        /// <summary>
        /// Called from PooledConnection.Dispose. A connection closed while borrowed is taken out of
        /// the list, while any other stays listed as idle for reuse; in both cases the semaphore
        /// slot is given back, so each Acquire should be matched by one release.
        /// </summary>
        public void Release(PooledConnection connection)
        {
            if (connection.IsDisposed)
            {
                lock (_locker)
                {
                    _connections.Remove(connection);
                }
            }
            connection.IsInUse = false;
            _sync.Release();
        }

        /// <summary>
        /// First-fit search in insertion order, called under the lock from Acquire; EqualTo
        /// compares all six parameter fields, so a different password or key file needs a separate
        /// connection.
        /// </summary>
        private bool SelectAvailableConnection(ConnectionParams connection_parameters, out PooledConnection connection)
        {
            foreach (PooledConnection pc in _connections)
            {
                if (!pc.IsInUse)
                {
                    if (connection_parameters.EqualTo(pc.Parameters))
                    {
                        connection = pc;
                        connection.IsInUse = true;
                        return true;
                    }
                }
            }

            connection = null;
            return false;
        }

        private bool DropNextInactiveConnection()
        {
            // Iterates a copy because the chosen entry is removed from _connections inside the
            // loop; only the first idle connection found is evicted.
            var temp = new List<PooledConnection>(_connections);
            foreach (PooledConnection pc in temp)
            {
                if (!pc.IsInUse)
                {
                    pc.Close();
                    _connections.Remove(pc);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes and closes idle connections that are closed, past ExpiresAt or no longer
        /// connected, leaving borrowed ones alone. It takes _locker itself, which is re-entrant
        /// when Acquire already holds it.
        /// </summary>
        public void CleanupConnections(IContextBase context)
        {
            lock (_locker)
            {
                var temp = new List<PooledConnection>(_connections);
                foreach (PooledConnection pc in temp)
                {
                    if (!pc.IsInUse)
                    {
                        bool success = true;
                        try
                        {
                            // Assigned before the checks so any client logging during them goes to
                            // the current caller.
                            pc.Context = context;
                            if (pc.IsDisposed || DateTime.Now > pc.ExpiresAt)
                            {
                                success = false;
                            }
                            else if (!pc.Instance.IsConnected)
                            {
                                success = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            // If a check throws, success stays true and the connection is kept;
                            // the exception is only logged.
                            context.LogException(LogLevel.Error, ex);
                        }

                        if (!success)
                        {
                            try
                            {
                                // Removed from the list before closing, so a Close that throws
                                // still leaves it out of the pool.
                                _connections.Remove(pc);
                                context.LogDebugMessage(LogLevel.Info, $"Removed connection. Count={_connections.Count}");
                                pc.Close();
                            }
                            catch (Exception ex)
                            {
                                context.LogException(LogLevel.Error, ex);
                            }
                        }
                    }
                }
            }
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        // IDisposable
        protected virtual void Dispose(bool disposing)
        {
            // Marks the pool disposed first, so each connection's Dispose sees IsDisposed and
            // closes its client instead of calling Release.
            if (!_isDisposed)
            {
                _isDisposed = true;
                if (disposing)
                {
                    foreach (PooledConnection pc in _connections)
                    {
                        try
                        {
                            pc.Dispose();
                        }
                        catch
                        {
                            // Ignore...
                        }
                    }
                    _sync.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        
    }
}
