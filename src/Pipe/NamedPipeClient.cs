using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace PelreRel.Pipe
{
    /// <summary>
    /// Client end of a named pipe. Start() connects on a background thread and, while not stopped
    /// and AutoReconnect is set, connects again whenever the server goes away or is not there yet.
    /// Messages pushed while there is no connection are dropped.
    /// </summary>
    public class NamedPipeClient<T> where T : class
    {
        // How long one connection attempt may take, and the pause between attempts, in
        // milliseconds.
        private const int ConnectTimeout = 200;
        private const int RetryInterval = 1000;

        public event ConnectionEventHandler<T, T> Connected;
        public event ConnectionEventHandler<T, T> Disconnected;
        public event ConnectionMessageEventHandler<T, T> ServerMessage;
        public event PipeExceptionEventHandler Error;

        public bool AutoReconnect { get; set; } = true;

        private readonly string _pipeName;
        private readonly string _serverName;
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private readonly object _lock = new object();
        private volatile bool _stopped = true;
        private volatile NamedPipeConnection<T, T> _connection;

        public NamedPipeClient(string pipeName, string serverName)
        {
            _pipeName = pipeName;
            _serverName = serverName;
        }

        public void Start()
        {
            if (!_stopped)
            {
                return;
            }
            _stopped = false;
            _stopEvent.Reset();
            new Thread(Run) { IsBackground = true, Name = "Pipe client " + _pipeName }.Start();
        }

        /// <summary>
        /// Stops reconnecting and closes the current connection after sending what is queued.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                _stopped = true;
                _stopEvent.Set();
                _connection?.Close();
            }
        }

        public void PushMessage(T message)
        {
            NamedPipeConnection<T, T> connection = _connection;
            if (connection != null && connection.IsConnected)
            {
                connection.PushMessage(message);
            }
        }

        private void Run()
        {
            while (!_stopped)
            {
                NamedPipeClientStream stream = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    stream.Connect(ConnectTimeout);
                }
                catch (Exception ex)
                {
                    stream.Dispose();
                    // A missing server shows up as a timeout; anything else is reported.
                    if (!(ex is TimeoutException || ex is IOException))
                    {
                        Error?.Invoke(ex);
                    }
                    _stopEvent.WaitOne(RetryInterval);
                    continue;
                }

                ManualResetEvent closed = new ManualResetEvent(false);
                NamedPipeConnection<T, T> connection = ConnectionFactory.CreateConnection<T, T>(stream);
                connection.ReceiveMessage += (c, message) => ServerMessage?.Invoke(c, message);
                connection.Error += ex => Error?.Invoke(ex);
                connection.Disconnected += c =>
                {
                    _connection = null;
                    Disconnected?.Invoke(c);
                    closed.Set();
                };
                lock (_lock)
                {
                    if (_stopped)
                    {
                        // Stop ran while connecting.
                        stream.Dispose();
                        break;
                    }
                    _connection = connection;
                }
                // Connected comes before the first message; what it pushes is sent once open.
                Connected?.Invoke(connection);
                connection.Open();
                closed.WaitOne();
                closed.Dispose();

                if (!AutoReconnect)
                {
                    _stopped = true;
                }
                _stopEvent.WaitOne(RetryInterval);
            }
        }
    }
}
