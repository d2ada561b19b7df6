using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using Windows.Devices.Bluetooth;
using System.Timers;
using VitalsBridgeConnector.model;
using VitalsBridge3.VitalsBridgeCommon;
namespace VitalsBridgeConnector
{
    /// <summary>
    /// VitalsBridgeDiscoveryModel handles both Bluetooth and Serial port data stream requests. 
    /// This class in turn uses BLEDiscoveryModel and legacy code as means to facilitates the
    /// data stream requests. The data stream source and data processing is handled in BaseDiscoveryModel
    /// </summary>
    class VitalsBridgeDiscoveryModel : BaseDiscoveryModel
    {
        public VitalsBridgeDiscoveryModel()
        {
            bleDiscoveryModel = new BLEDiscoveryModel(this);
            this.openSerialPorts = new List<SerialPort>();
        }
        ~VitalsBridgeDiscoveryModel()
        {
            // Releases the ports and stops the Bluetooth scan if the object is collected without
            // SearchStoppedOverride having run.
            CleanUp();
            bleDiscoveryModel = null;
        }
        /// <summary>
        /// Initiate search over serial ports and Bluetooth 
        /// </summary>
        protected override void SearchStartedOverride()
        {
            // Any earlier timer is stopped first, so a restarted search never has two timers
            // walking the shared portListIndex.
            StopTimer();
            // The finalizer is the only place that nulls this field; a fresh instance is created
            // so scanning can run again.
            if(bleDiscoveryModel==null)
            {
                logger.Info("VitalsBridgeDiscoveryModel::SearchStartedOverride - Recreating BLEDiscoveryModel instance.");
                bleDiscoveryModel = new BLEDiscoveryModel(this);
            }

            /*
                Start a timer to search serial ports.
                Open a port and check for the VitalsBridge header.
                If OK, then keep the port open.
                If not ok, close the port immediately.
            */
            this.portListIndex = -1;
            this.timer = new Timer();
            // Each tick does one step. The first tick reads the port names, and each later tick
            // probes a single port. With 5 ports the first pass takes 7 ticks, about 2.45 s,
            // before the interval widens.
            this.timer.Interval = 350;  // Milliseconds.
            this.timer.Elapsed += new ElapsedEventHandler(this.HandleTimerElapsed);
            this.timer.Start();
        }

        /// <summary>
        /// Connect to the first Bluetooth device found on scan.
        /// </summary>
        public BluetoothLEDevice GetBLEDevice()
        {
            return (BluetoothLEDevice)this.bleDiscoveryModel.GetDevice();
        }
        /// <summary>
        /// Obtain an IoT device instance for desired Bluetooth LE device
        /// </summary>
        /// <param name="BLEid">Desired Bluetooth LE device</param>
        public BluetoothLEDevice GetBLEDevice(string BLEid)
        {
            return (BluetoothLEDevice)this.bleDiscoveryModel.GetDeviceByID(BLEid);
        }
        /// <summary>
        /// Stop Search
        /// </summary>
        private void StopTimer()
        {
            if (this.timer != null)
            {
                this.timer.Stop();
                this.timer.Elapsed -= new ElapsedEventHandler(this.HandleTimerElapsed);
                this.timer.Dispose();
                this.timer = null;
            }
        }
        /// <summary>
        /// Callback while broadcasting to all serial ports to check if there is an IoT device
        /// connected to the physical serial port
        /// </summary>
        /// <param name="sender">Timer object</param>
        /// <param name="e">Timer event</param>
        private void HandleTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Port names are read while the index is negative, at the start of every pass, so a
            // port that appears later is probed too.
            if (this.portListIndex < 0)
            {
                this.serialPortNames = SerialPort.GetPortNames();
                this.portListIndex = 0;
            }
            else
            {
                if (this.portListIndex < this.serialPortNames.Length)
                {
                    // The index advances even when opening fails, so each failing port is tried
                    // once per pass. Ports already open are skipped and stay open.
                    string openPortName = this.serialPortNames[this.portListIndex++];

                    // Have we already opened this port?  (Do not try to re-open).
                    bool alreadyOpen = false;
                    foreach (SerialPort p in this.openSerialPorts)
                    {
                        if (p.PortName == openPortName)
                        {
                            alreadyOpen = true;
                            break;
                        }
                    }

                    if (alreadyOpen == false)
                    {
                        SerialPort port = null;
                        try
                        {
                            // A port counts as valid as soon as Open succeeds; its incoming data
                            // goes to ProcessReceivedData.
                            port = new SerialPort(openPortName, BaudRates.VitalsBridgeBaud);
                            port.Open();

                            // Attached only after Open succeeds. SerialPort raises DataReceived on
                            // a secondary thread, not on the timer's thread or the UI thread.
                            port.DataReceived += new SerialDataReceivedEventHandler(this.OnSerialDataRecv);
                            this.openSerialPorts.Add(port);
                            logger.Info("Serial Port {0} is valid.", openPortName);
                        }
                        catch (Exception ex)
                        {
                            logger.Info("Serial Port {0} is INVALID ({1}).", openPortName, ex.Message);
                            // port is still null only when the SerialPort constructor threw.
                            if (port != null)
                            {
                                port.Close();
                                port.Dispose();
                            }
                        }
                    }
                }
                else
                {
                    // No more ports to check.  Now, keep listening to the open ones.
                    this.portListIndex = -1;
                    // Later passes run every 2 s and retry ports that failed on earlier passes.
                    this.timer.Interval = 2000;  // Change time delay to check periodically.
                }
            }
        }

        /// <summary>
        /// Perform necessary cleanup once Search completed
        /// </summary>
        protected override void SearchStoppedOverride()
        {
            this.CleanUp();
        }

        /// <summary>
        /// Clean up serial port and Bluetooth scanning resources.
        /// </summary>
        private void CleanUp()
        {
            // Stop timer
            this.StopTimer();

            // Perform serial port cleanup.
            if (this.openSerialPorts != null)
            {
                foreach (SerialPort port in this.openSerialPorts)
                {
                    // Detached before Close so a closing port delivers no further data to
                    // ProcessReceivedData.
                    port.DataReceived -= new SerialDataReceivedEventHandler(this.OnSerialDataRecv);
                    port.Close();
                    port.Dispose();
                }
                // Emptying the list lets the next search open the same ports again.
                this.openSerialPorts.Clear();
            }  // if

            // Perform Bluetooth cleanup.
            if (this.bleDiscoveryModel!=null)
            {
                this.bleDiscoveryModel.StopScanning();
            }   // if
        }

        /// <summary>
        /// Raises an event when a data stream is received from a serial port
        /// This is paired to the statement - port.DataReceived+ OnSerialDataRecv in HandleTimerElapsed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSerialDataRecv(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort serialPort = (SerialPort)sender;

            // Events that find the buffer already drained are skipped.
            if (serialPort.BytesToRead > 0)
            {
                string data;

                data = serialPort.ReadExisting();
                // One StringBuilder is shared by every open port, so chunks from different ports
                // pass through the same buffer.
                ProcessReceivedData(this.serialData, data, serialPort.PortName, IPType.None);
            }
        }

        /// <summary>
        /// -1 means the port names have not been read yet.
        /// </summary>
        int portListIndex = -1;
        private readonly StringBuilder serialData = new StringBuilder();
        string[] serialPortNames;
        List<SerialPort> openSerialPorts;
        Timer timer;
    }
}
