using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace PelreRel.Pipe
{
    /// <summary>
    /// One open pipe to the other end. A reader thread raises ReceiveMessage for each message and a
    /// writer thread sends the queued ones. Each message is a 4-byte little-endian length followed
    /// by that many UTF-8 bytes; messages are strings (TRead and TWrite are string here).
    /// </summary>
    public class NamedPipeConnection<TRead, TWrite>
        where TRead : class
        where TWrite : class
    {
        // A length above this is taken as a broken stream rather than a message.
        private const int MaxMessageLength = 16 * 1024 * 1024;

        public int Id { get; }
        public string Name { get; }
        public bool IsConnected => !_closed && _stream.IsConnected;

        public event ConnectionMessageEventHandler<TRead, TWrite> ReceiveMessage;
        public event ConnectionEventHandler<TRead, TWrite> Disconnected;
        public event PipeExceptionEventHandler Error;

        private readonly PipeStream _stream;
        private readonly BlockingCollection<TWrite> _writeQueue = new BlockingCollection<TWrite>();
        private Thread _writer;
        private volatile bool _closed;
        private volatile bool _closing;
        private int _disconnectRaised;

        public NamedPipeConnection(int id, string name, PipeStream stream)
        {
            Id = id;
            Name = name;
            _stream = stream;
        }

        public void Open()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = Name + " reader" }.Start();
            _writer = new Thread(WriteLoop) { IsBackground = true, Name = Name + " writer" };
            _writer.Start();
        }

        /// <summary>
        /// Queues a message for the writer thread (also before Open); once the connection is closed
        /// it is dropped.
        /// </summary>
        public void PushMessage(TWrite message)
        {
            try
            {
                _writeQueue.Add(message);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Sends what is still queued (waiting at most a second), then closes the stream, which
        /// ends the reader and raises Disconnected.
        /// </summary>
        public void Close()
        {
            _closing = true;
            _writeQueue.CompleteAdding();
            if (_writer != null && _writer != Thread.CurrentThread)
            {
                _writer.Join(1000);
            }
            CloseStream();
        }

        private void ReadLoop()
        {
            try
            {
                byte[] header = new byte[4];
                while (true)
                {
                    if (!ReadAll(header))
                    {
                        break;
                    }
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length < 0 || length > MaxMessageLength)
                    {
                        throw new IOException("Invalid message length " + length + " on " + Name);
                    }
                    byte[] body = new byte[length];
                    if (!ReadAll(body))
                    {
                        break;
                    }
                    TRead message = (TRead)(object)Encoding.UTF8.GetString(body);
                    ReceiveMessage?.Invoke(this, message);
                }
            }
            catch (Exception ex)
            {
                // Errors caused by our own Close are expected and not reported.
                if (!_closing)
                {
                    Error?.Invoke(ex);
                }
            }
            _writeQueue.CompleteAdding();
            CloseStream();
            if (Interlocked.Exchange(ref _disconnectRaised, 1) == 0)
            {
                Disconnected?.Invoke(this);
            }
        }

        // Returns false when the other end closed the pipe before the buffer was filled.
        private bool ReadAll(byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = _stream.Read(buffer, offset, buffer.Length - offset);
                if (read == 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }

        private void WriteLoop()
        {
            try
            {
                foreach (TWrite message in _writeQueue.GetConsumingEnumerable())
                {
                    byte[] body = Encoding.UTF8.GetBytes(message.ToString());
                    byte[] frame = new byte[4 + body.Length];
                    BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
                    body.CopyTo(frame, 4);
                    _stream.Write(frame, 0, frame.Length);
                    _stream.Flush();
                }
            }
            catch (Exception ex)
            {
                if (!_closing)
                {
                    Error?.Invoke(ex);
                }
                // A failed write means the pipe is gone; closing it ends the reader as well.
                CloseStream();
            }
        }

        private void CloseStream()
        {
            _closed = true;
            try
            {
                _stream.Dispose();
            }
            catch
            {
            }
        }
    }
}
