using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using VitalsBridgeAppCommon;
using VitalsBridgeConnector.controller;
using Windows.Devices.Bluetooth;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Finds advertising units, keeps a display list of them, and connects to the selected one or to a typed
    /// IP address. List updates go through the SynchronizationContext the controller was made on (the UI
    /// thread in the program).
    /// </summary>
    internal class ConnectionController
    {
        internal delegate void DisconnectEventHandler(object sender);

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly SynchronizationContext context;
        private readonly System.Timers.Timer timer;
        private BaseDiscoveryModel discoveryModel;
        private List<ConnProperties> listed = new List<ConnProperties>();

        internal ConnectionController()
        {
            context = SynchronizationContext.Current;
            // Rebuilds the display list every second while a search runs.
            timer = new System.Timers.Timer { Interval = 1000 };
            timer.Elapsed += (s, e) => UpdateList();
        }

        /// <summary>
        /// Raised when the connected unit is lost or closed.
        /// </summary>
        internal event DisconnectEventHandler DisconnectEvent;

        /// <summary>
        /// The connection of the unit the program talks to; Platform.GetCurrentCommController returns it.
        /// </summary>
        internal static CommController CurrentCommController { get; private set; }

        /// <summary>
        /// Display text of each unit found.
        /// </summary>
        internal ObservableCollection<string> VBConnList { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Display text of the selected unit, or "" when none is selected.
        /// </summary>
        internal string SelectedConnection { get; private set; } = string.Empty;

        internal CommController CommCont { get; private set; }

        internal ConnectionType ConnType { get; private set; }

        internal void StartSearchForVBs()
        {
            if (discoveryModel != null && discoveryModel.Searching)
            {
                return;
            }
            logger.Info("Starting search for VitalsBridge units.");
            Post(() => VBConnList.Clear());
            listed = new List<ConnProperties>();
            SelectedConnection = string.Empty;
            discoveryModel = Platform.CreateDiscoveryModel();
            var search = discoveryModel.Start();
            search.ContinueWith(t => logger.Warn("Search for VitalsBridge units failed: {0}", t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
            timer.Start();
        }

        internal void StopSearchForVBs()
        {
            timer.Stop();
            discoveryModel?.Stop();
        }

        /// <summary>
        /// Selects the unit shown under that text.
        /// </summary>
        internal bool SelectVitalsBridge(string vbConnStr)
        {
            var found = listed.FirstOrDefault(c => c.ToString() == vbConnStr);
            if (found == null || discoveryModel == null || !discoveryModel.Select(found))
            {
                return false;
            }
            SelectedConnection = vbConnStr;
            return true;
        }

        /// <summary>
        /// Connects to the selected unit; gives its display text, or "" when the connection fails.
        /// </summary>
        internal async Task<string> Connect()
        {
            var selected = discoveryModel?.SelectedConnection;
            if (selected == null || string.IsNullOrEmpty(SelectedConnection))
            {
                return string.Empty;
            }

            bool connected;
            if (selected.ComPortName == string.Empty && !selected.IpAddr.Equals(IPAddress.None))
            {
                connected = await ConnectTcp(selected.IpAddr);
            }
            else if (selected.ComPortName == "BluetoothLE" || selected.IPAdvertisment == VitalsBridge3.VitalsBridgeCommon.IPAdvertisment.BluetoothLE)
            {
                connected = await ConnectBLE(selected.DeviceID);
            }
            else
            {
                var serial = (SerialCommController)await Platform.CreateSerialController(selected.ComPortName, discoveryModel);
                // The discovery search holds the port open, so it is released first.
                StopSearchForVBs();
                connected = serial.Open();
                SetConnection(serial, ConnectionType.SerialOrBluetooth, connected);
            }
            return connected ? SelectedConnection : string.Empty;
        }

        /// <summary>
        /// Connects to the unit at the address; gives the address, or "" when it is empty, invalid or does not answer.
        /// </summary>
        internal async Task<string> ConnectManuallyToIP(string ipAddr)
        {
            IPAddress address;
            if (string.IsNullOrWhiteSpace(ipAddr) || !IPAddress.TryParse(ipAddr.Trim(), out address))
            {
                logger.Warn("Cannot connect to VitalsBridge: \"{0}\" is not an IP address.", ipAddr);
                return string.Empty;
            }
            return await ConnectTcp(address) ? address.ToString() : string.Empty;
        }

        private async Task<bool> ConnectTcp(IPAddress address)
        {
            var tcp = new TcpCommController(address);
            bool connected = await tcp.ConnectAsync();
            SetConnection(tcp, ConnectionType.TcpIP, connected);
            if (connected)
            {
                VitalsBridgeProperties.LastConnectedVitalsBridgeIPAddr = address.ToString();
            }
            return connected;
        }

        private async Task<bool> ConnectBLE(string deviceID)
        {
            var device = (discoveryModel as VitalsBridgeDiscoveryModel)?.GetBLEDevice(deviceID);
            if (device == null)
            {
                VitalsBridgeProperties.BLEConnectionFailureCount++;
                logger.Warn("Cannot connect to VitalsBridge over Bluetooth LE: device {0} not found.", deviceID);
                return false;
            }
            var ble = new WinBLECommController(device);
            await ble.ConnectAsync();
            SetConnection(ble, ConnectionType.BLE, ble.Connected);
            if (ble.Connected)
            {
                VitalsBridgeProperties.BLEConnectionFailureCount = 0;
            }
            else
            {
                VitalsBridgeProperties.BLEConnectionFailureCount++;
            }
            return ble.Connected;
        }

        private void SetConnection(CommController commCont, ConnectionType connType, bool connected)
        {
            if (!connected)
            {
                return;
            }
            StopSearchForVBs();
            if (CommCont != null)
            {
                CommCont.VBDisconnectEvent -= HandleVBDisconnect;
            }
            CommCont = CurrentCommController = commCont;
            ConnType = connType;
            commCont.VBDisconnectEvent += HandleVBDisconnect;
            logger.Info("Connected to VitalsBridge over {0}.", connType);
        }

        private void HandleVBDisconnect(object sender)
        {
            logger.Info("VitalsBridge connection ended.");
            DisconnectEvent?.Invoke(this);
        }

        private void UpdateList()
        {
            if (discoveryModel == null)
            {
                return;
            }
            List<ConnProperties> found;
            try
            {
                found = discoveryModel.Connections.ToList();
            }
            catch (InvalidOperationException)
            {
                // A unit was added while copying; the next tick copies again.
                return;
            }
            listed = found;
            var texts = found.Select(c => c.ToString()).ToList();
            Post(() =>
            {
                foreach (var gone in VBConnList.Where(t => !texts.Contains(t)).ToList())
                {
                    VBConnList.Remove(gone);
                }
                foreach (var text in texts.Where(t => !VBConnList.Contains(t)))
                {
                    VBConnList.Add(text);
                }
            });
        }

        private void Post(Action action)
        {
            if (context != null)
            {
                context.Send(_ => action(), null);
            }
            else
            {
                lock (VBConnList)
                {
                    action();
                }
            }
        }
    }
}
