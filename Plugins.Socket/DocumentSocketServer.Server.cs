using System;
using System.Net;
using Oblatix.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>Loopback port the browser extension connects to.</summary>
        public const int PORT = 48925;

        /// <summary>How long a browser's last message stays in the caches.</summary>
        private const int REMOVE_MINUTES = 5;

        /// <summary>How often the server is checked and started again, in milliseconds as the timer takes it (one minute).</summary>
        private const double REENTER_MINTUES = 60 * 1000;

        /// <summary>
        /// Starts the WebSocket server unless it is listening already; a failure is logged and
        /// the timer tries again.
        /// </summary>
        private void StartSocketServer()
        {
            lock (this)
            {
                if (socket != null && socket.IsListening)
                {
                    return;
                }

                try
                {
                    socket = new WebSocketServer(IPAddress.Loopback, PORT, false);
                    socket.AddWebSocketService<DocumentExtension>("/");
                    socket.Start();
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError("Could not start the document socket server on port {0}: {1}", PORT, ex.Message);
                }
            }
        }
    }
}
