using System;

namespace PelreRel.Pipe
{
    /// <summary>
    /// Raised when a connection to the other end opens or closes.
    /// </summary>
    public delegate void ConnectionEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection)
        where TRead : class
        where TWrite : class;

    /// <summary>
    /// Raised for each message read from the other end.
    /// </summary>
    public delegate void ConnectionMessageEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, TRead message)
        where TRead : class
        where TWrite : class;

    /// <summary>
    /// Raised when a pipe operation fails unexpectedly.
    /// </summary>
    public delegate void PipeExceptionEventHandler(Exception exception);
}
