/*
 * Keeps one shared named-pipe client connection to a fixed-name server on the local machine,
 * reached through the lazily created Instance. CreateClientPipe replaces any existing client with
 * a new one, wires the caller's handlers and starts it. SendMsgToBH pushes strings through that
 * client, and CloseAllPipe sends a CLOSED command before stopping it. All three work on the
 * ClientPipe field, which is null whenever no client is running.
 */
using PelreRel.Pipe;

namespace PelreRel.Services
{
    public class PipeManager
    {
        /// <summary>
        /// Created on first access and returned on every later one.
        /// </summary>
        public static PipeManager Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new PipeManager();
                }
                return _Instance;
            }
        }

        private static PipeManager _Instance;

        /// <summary>
        /// Null before the first creation, after a failed start and after CloseAllPipe.
        /// </summary>
        private NamedPipeClient<string> ClientPipe;

        private readonly object lock_object = new object();
        public PipeManager()
        {
        }

        /// <summary>
        /// Returns true only if the client was built and Start returned without throwing. Null
        /// handlers are skipped, so only the events the caller passes are subscribed.
        /// </summary>
        public bool CreateClientPipe(ConnectionEventHandler<string, string> onConnected, ConnectionEventHandler<string, string> onDisconnected,
            ConnectionMessageEventHandler<string, string> onServerMessage, PipeExceptionEventHandler onException)
        {
            // Any previous client is stopped first, so an old connection is not left open
            // alongside the new one.
            ClientPipe?.Stop();
            ClientPipe = null;
            try
            {
                // "." names the local machine as the server host.
                ClientPipe = new NamedPipeClient<string>("BH2LMSERVER", ".");
                if (onConnected != null)
                {
                    ClientPipe.Connected += onConnected;
                }
                if (onDisconnected != null)
                {
                    ClientPipe.Disconnected += onDisconnected;
                }

                if (onServerMessage != null)
                {
                    ClientPipe.ServerMessage += onServerMessage;
                }

                if (onException != null)
                {
                    ClientPipe.Error += onException;
                }

                ClientPipe.Start();
            }
            catch (System.Exception ex)
            {
                // The field is cleared so the method reports false.
                Assistant.LogToFile(ex.Message);
                ClientPipe = null;
            }
            return ClientPipe != null;
        }

        public void CloseAllPipe()
        {
            lock (lock_object)
            {
                if (ClientPipe != null)
                {
                    try
                    {
                        // A failure to notify the server is ignored so the client is still stopped
                        // and cleared.
                        ClientPipe.PushMessage(BH_LM_COMMAND.CLOSED.ToString());
                    }
                    catch
                    {
                    }
                    ClientPipe.Stop();
                    ClientPipe = null;
                }
            }
        }

        public void SendMsgToBH(string msg)
        {
            // With no client the message is silently dropped, and send errors are logged rather
            // than thrown.
            if (ClientPipe != null)
            {
                try
                {
                    ClientPipe.PushMessage(msg);
                }
                catch (System.Exception ex)
                {
                    Assistant.LogToFile(ex.Message);
                }
            }
        }

    }
}
