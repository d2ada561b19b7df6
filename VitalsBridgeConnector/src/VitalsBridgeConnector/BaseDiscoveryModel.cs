/*
 * Discovers devices from JSON announcements received over UDP on a fixed port, turns each into a
 * ConnProperties, and keeps the distinct ones in a list from which one can be selected. Start
 * binds the UDP client, calls the SearchStartedOverride hook, starts BLE scanning, and then
 * receives datagrams until Stop closes the client. Each received string goes through
 * ProcessReceivedData, which buffers partial text, cuts out one brace-delimited message and parses
 * it with TryGetConnProperties. Adding to the list and Select both run under the same lock.
 * bleDiscoveryModel must be assigned before Start, because Start calls it directly.
 */
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    class BaseDiscoveryModel : IDiscoveryModel
    {
        private bool searching;
        private UdpClient udpClient;
        private CancellationTokenSource cts = null;
        /// <summary>
        /// Start binds a new UdpClient to this local port to receive announcements.
        /// </summary>
        private readonly static int UDP_PORT = 14998;
        protected Hashtable tcpReplies;
        protected Hashtable serialReplies;
        protected Hashtable bleReplies;
        /// <summary>
        /// This list holds distinct discovered connections in arrival order. Connections exposes
        /// this same list, and TrySelectDefault takes its first entry.
        /// </summary>
        protected List<ConnProperties> DiscoveredVBList;
        /// <summary>
        /// This stays null until Select or TrySelectDefault succeeds.
        /// </summary>
        private ConnProperties selectedConnProp = null;
        protected VitalsBridgeAppCommon.model.IBLEDiscoveryModel bleDiscoveryModel = null;
        protected readonly object locker = new object();

        protected static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public BaseDiscoveryModel()
        {
            tcpReplies = new Hashtable();
            serialReplies = new Hashtable();
            bleReplies = new Hashtable();
            DiscoveredVBList = new List<ConnProperties>();
        }

        /// <summary>
        /// Cancelling and closing here ends a loop that is still awaiting ReceiveAsync, in the same
        /// way Stop does.
        /// </summary>
        ~BaseDiscoveryModel()
        {
            if (cts != null)
            {
                cts.Cancel();
            }
            if(udpClient != null)
            {
                udpClient.Close();
                udpClient.Dispose();
            }
            this.tcpReplies.Clear();
            this.bleReplies.Clear();
        }

        public virtual ConnProperties SelectedConnection
        {
            get
            {
                // With nothing selected, each read returns a new empty-string ConnProperties
                // instead of null.
                return this.selectedConnProp == null ? new ConnProperties(string.Empty, string.Empty, string.Empty) : this.selectedConnProp;
            }
        }

        public IEnumerable<ConnProperties> Connections
        {
            get { return this.DiscoveredVBList; }
        }

        public bool Searching
        {
            get { return this.searching; }
        }

        /// <summary>
        /// The text from the first '{' through the first '}' is deserialized. If ipAddr parses, the
        /// result is an IP connection, advertised as BluetoothLE when comPort is "BluetoothLE" and
        /// as UDP otherwise. If ipAddr does not parse but comPort is non-empty, the result is a
        /// serial connection. Empty input, a missing brace pair or a deserialization exception
        /// returns false with connProperties null.
        /// </summary>
        protected bool TryGetConnProperties(string dataStr, out ConnProperties connProperties)
        {
            connProperties = null;
            if (dataStr.Length > 0)
            {
                try
                {
                    // Remove bad beginning characters (usu. random). 
                    // Assumption: a json string is the only thing that can come in to us over UDP or serial port
                    int jsonStart = dataStr.IndexOf('{');
                    if (jsonStart > 0)
                    {
                        dataStr = dataStr.Substring(jsonStart);
                    }

                    if (dataStr[0] == '{' && dataStr.Contains("}"))
                    {
                        // Anything after the first '}' is dropped, for example "{a}{b}" parses
                        // only "{a}".
                        dataStr = dataStr.Substring(0, dataStr.IndexOf('}') + 1);
                        ConnInfo connInfo = JsonConvert.DeserializeObject<ConnInfo>(dataStr);

                        if (IPAddress.TryParse(connInfo.ipAddr, out var ipAddress))
                        {
                            if (connInfo.comPort == "BluetoothLE")
                            {
                                connProperties = new ConnProperties(ipAddress, connInfo.id, connInfo.name, IPAdvertisment.BluetoothLE, IPType.None);
                            }
                            else
                            {
                                connProperties = new ConnProperties(ipAddress, connInfo.id, connInfo.name, IPAdvertisment.UDP, IPType.None);
                            }
                            return true;
                        }
                        else if(connInfo.comPort != string.Empty)
                        {
                            connProperties = new ConnProperties(connInfo.comPort, connInfo.id, connInfo.name);
                            return true;
                        }
                    }
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        protected virtual void SearchStartedOverride()
        {
        }

        protected virtual void SearchStoppedOverride()
        {
        }

        public virtual void Pause()
        {

        }

        /// <summary>
        /// Start clears earlier results, so each search begins with an empty list.
        /// </summary>
        public async Task Start()
        {
            DiscoveredVBList.Clear();

            cts = new CancellationTokenSource();
            CancellationToken cancelToken = cts.Token;


            logger.Info("Starting new UDP Client");
            udpClient = new UdpClient(UDP_PORT);

            searching = true;


            logger.Info("Opening Valid Serial Ports");
            SearchStartedOverride();

            this.bleDiscoveryModel.StartScanning();

            StringBuilder sb = new StringBuilder();
            // Cancellation alone does not interrupt a pending ReceiveAsync. Stop also closes the
            // client, which surfaces here as ObjectDisposedException and ends the loop.
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    var receivedResults = await udpClient.ReceiveAsync();
                    string remoteAddress = receivedResults.RemoteEndPoint.Address.ToString();
                    string recv = Encoding.ASCII.GetString(receivedResults.Buffer);

                    // One StringBuilder is kept for the whole session so that a message split
                    // across datagrams is joined. Each call removes at most one message, and any
                    // remainder waits in sb for the next datagram.
                    ProcessReceivedData(sb, recv);
                }
                catch (ObjectDisposedException)
                {
                    // Thrown by udpClient.Close()
                    break;
                }
            }
            // After the loop ends, cts is cleared, so a later Stop skips the cancel and close
            // branch and only resets searching.
            cts.Dispose();
            cts = null;
            searching = false;
        }

        /// <summary>
        /// Only a search with a live token source is cancelled, has its client closed and runs
        /// SearchStoppedOverride. Any exception is logged as a warning instead of being thrown.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (cts != null)
                {
                    cts.Cancel();
                    if (udpClient != null)
                    {
                        udpClient.Close();
                        udpClient.Dispose();
                    }
                    SearchStoppedOverride();
                }
                this.searching = false;
            }
            catch (Exception ex)
            {
                logger.Warn("Cannot release serial port(s) resources: {0}", ex.Message);
            }
        }


        /// <summary>
        /// Example: with sb empty and recv "ab{x}{y", the leading "ab" is discarded. The first '}'
        /// is at index 2, so "{x}" is parsed and "{y" is left in sb. A lone "{", or text with no
        /// '}' yet, stays buffered until more arrives.
        /// </summary>
        internal void ProcessReceivedData(StringBuilder sb, string recv, string comPort = null, IPType ipType = IPType.None)
        {
            sb.Append(recv);

            while (sb.Length > 0 && sb[0] != '{')
            {
                sb.Remove(0, 1);
            }

            if (sb.Length > 1)
            {
                string buffer = sb.ToString();
                int endingBracketIndex = buffer.IndexOf("}");
                // Index 0 cannot match because sb starts with '{', so any hit means a complete
                // candidate message.
                if (endingBracketIndex > 0)
                {
                    string receivedStr = buffer.Substring(0, endingBracketIndex + 1);
                    sb.Remove(0, endingBracketIndex + 1);
                    if (TryGetConnProperties(receivedStr, out var connProp))
                    {
                        connProp.IpType = ipType;
                        // The parsed port name is replaced by the comPort argument only when the
                        // message named a port and the caller supplied one.
                        if (connProp.ComPortName != string.Empty && comPort != null)
                        {
                            connProp.ComPortName = comPort;
                        }
                        // Duplicates are found through ConnProperties equality, so a device
                        // announcing repeatedly is listed once.
                        if (!DiscoveredVBList.Contains(connProp))
                        {
                            lock (this.locker)
                            {
                                DiscoveredVBList.Add(connProp);
                            }
                            logger.Info("Adding " + connProp.ToString() + " to DiscoveredVBList");
                        }
                    }
                }
            }
        }


        /// <summary>
        /// The list's own instance is stored, not the argument. The method returns false when no
        /// entry is equal or when an exception occurs.
        /// </summary>
        public bool Select(ConnProperties vbConn)
        {
            try
            {
                // Discovery adds to the list under the same lock.
                lock (this.locker)
                {
                    foreach (var connProp in DiscoveredVBList)
                    {
                        if (connProp.Equals(vbConn))
                        {
                            this.selectedConnProp = connProp;
                            logger.Info("Selected: " + connProp.ToString());
                            return true;
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Takes the earliest discovered connection. It returns false and leaves the selection
        /// unchanged when nothing has been discovered.
        /// </summary>
        public bool TrySelectDefault()
        {
            if (DiscoveredVBList.Count > 0)
            {
                this.selectedConnProp = this.DiscoveredVBList[0];
                return true;
            }
            return false;
        }


    }
}
