/*
 * Serial-port transport for CommController. The port is built with the unit's baud rate and opened
 * by Open. Reads go through the base class's stream reader and writes go straight to the port's
 * base stream.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using VitalsBridge3.VitalsBridgeCommon;
using VitalsBridgeConnector.model;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Talks to a unit over a serial (or Bluetooth serial) port.
    /// </summary>
    internal class SerialCommController : CommController
    {
        private readonly SerialPort port;

        internal SerialCommController(string portName) : base(CommType.Serial)
        {
            this.connType = ConnectionType.SerialOrBluetooth;
            this.port = new SerialPort(portName, BaudRates.VitalsBridgeBaud);
        }

        /// <summary>
        /// Opens the port; false when it cannot be opened.
        /// </summary>
        internal bool Open()
        {
            try
            {
                // Open must succeed before reading or sending, since both use the port's
                // BaseStream.
                port.Open();
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn("Cannot open serial port {0}: {1}", port.PortName, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Only tells whether the port is open, not whether a unit answers on it.
        /// </summary>
        internal override bool Connected => port.IsOpen;

        protected override async Task ReadAndProcessDataAsync(CancellationToken cancelToken)
        {
            await ReadStreamAsync(port.BaseStream, cancelToken);
        }

        protected override async Task SendByteData(byte[] dataToSend)
        {
            await port.BaseStream.WriteAsync(dataToSend, 0, dataToSend.Length);
        }

        internal override void CloseConnection()
        {
            // Skips Close when the port is already closed or was never opened.
            if (port.IsOpen)
            {
                port.Close();
            }
        }

        internal override async Task SendDisconnectMessage()
        {
            // The message is written through the port, so this needs to run while it is still
            // open, before CloseConnection.
            await SetupAndSendJSONMessage(new Disconnect());
        }
    }
}
