/*
 * Opens a TCP connection to a unit within a three-second limit and then acts as the
 * CommController's transport. The inherited ReadStreamAsync reads the network stream, and outgoing
 * bytes are written straight to that stream. ConnectAsync has to succeed first, because stream is
 * null until then. Cancelling the read token closes the client so that a pending socket read ends.
 * The client is closed again after ReadStreamAsync returns.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Talks to a unit over TCP/IP.
    /// </summary>
    internal class TcpCommController : CommController
    {
        /// <summary>
        /// The TCP port units listen on (the stand-in unit in stubs/VitalsBridgeUnit uses the same).
        /// </summary>
        internal const int VitalsBridgePort = 14999;

        /// <summary>
        /// The limit for the whole connect attempt: 3000 ms, after which ConnectAsync gives up and
        /// returns false.
        /// </summary>
        private const int ConnectTimeoutMs = 3000;
        private readonly IPAddress address;
        private readonly int port;
        private TcpClient client;
        private NetworkStream stream;

        internal TcpCommController(IPAddress address, int port = VitalsBridgePort) : base(CommType.TcpIP)
        {
            this.address = address;
            this.port = port;
            this.connType = ConnectionType.TcpIP;
        }

        /// <summary>
        /// Opens the connection; false when the unit does not answer in time.
        /// </summary>
        internal async Task<bool> ConnectAsync()
        {
            var newClient = new TcpClient();
            try
            {
                var connecting = newClient.ConnectAsync(address, port);
                // WhenAny returns whichever task finishes first, so the delay wins only after 3000
                // ms while the connect is still pending. A refused connection that faults after,
                // say, 1 s makes connecting win with Connected false, so it returns false here
                // with the "no answer" message rather than reaching the catch.
                if (await Task.WhenAny(connecting, Task.Delay(ConnectTimeoutMs)) != connecting || !newClient.Connected)
                {
                    newClient.Close();
                    logger.Warn("Cannot connect to VitalsBridge at {0}:{1}: no answer.", address, port);
                    return false;
                }
                // connecting has already completed by this point, so this await does not wait.
                await connecting;
                // client and stream are only set after a successful connect, so a failed attempt
                // leaves Connected false and the fields as they were.
                client = newClient;
                stream = client.GetStream();
                return true;
            }
            catch (Exception ex)
            {
                newClient.Close();
                logger.Warn("Cannot connect to VitalsBridge at {0}:{1}: {2}", address, port, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// TcpClient.Connected reports the socket state as of its last operation, so a peer that
        /// has gone away may still read as connected until a read or write fails.
        /// </summary>
        internal override bool Connected => client != null && client.Connected;

        protected override async Task ReadAndProcessDataAsync(CancellationToken cancelToken)
        {
            // A pending socket read ignores the token, so cancelling closes the socket.
            using (cancelToken.Register(CloseConnection))
            {
                await ReadStreamAsync(stream, cancelToken);
            }
            CloseConnection();
        }

        /// <summary>
        /// This needs a successful ConnectAsync first, because stream is null until then.
        /// </summary>
        protected override async Task SendByteData(byte[] dataToSend)
        {
            await stream.WriteAsync(dataToSend, 0, dataToSend.Length);
        }

        internal override void CloseConnection()
        {
            // The null check lets this run before any connect. It can also run twice in one read
            // cycle (from the cancel registration and after the read), and closing an already
            // closed TcpClient does nothing.
            client?.Close();
        }

        internal override async Task SendDisconnectMessage()
        {
            await SetupAndSendJSONMessage(new Disconnect());
        }
    }
}
