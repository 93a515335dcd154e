/*
 * Wraps a pipe stream in a connection numbered from a shared static counter.
 */
using System.IO.Pipes;

namespace PelreRel.Pipe
{
    static class ConnectionFactory
    {
        static int _lastId = 0;

        public static NamedPipeConnection<TRead, TWrite>
            CreateConnection<TRead, TWrite>(PipeStream pipeStream)
            where TRead : class
            where TWrite : class
        {
            // Pre-increment makes the first id 1, named "Client 1", the next 2, and so on.
            return new NamedPipeConnection<TRead, TWrite>(++_lastId, "Client " + _lastId, pipeStream);
        }
    }
}
