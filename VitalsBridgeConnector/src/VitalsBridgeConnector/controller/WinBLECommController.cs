/*
 * Connects to a Bluetooth LE device through the Windows GATT APIs and exchanges ASCII text with
 * it. ConnectAsync finds the main service by UUID, caches its characteristics and writes
 * "Connected" to the connect characteristic; the read loop and the sender both use those cached
 * characteristics, so it has to run first. ReadAndProcessDataAsync polls the secondary
 * characteristic until the link drops or the token is cancelled, and hands each payload to the
 * inherited JSON processor. SendByteData routes outgoing bytes to the status or main
 * characteristic based on their text. CloseConnection passes a Disconnect object to
 * SetupAndSendJSONMessage while still connected, then disposes the device.
 */
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector.controller
{
    internal class WinBLECommController : CommController
    {
        /// <summary>
        /// Guards each payload's decoding and processing in the read loop; that is the only place
        /// it is taken.
        /// </summary>
        private readonly object locker = new object();

        //UUIDs used to recognize the service and characteristics
        private System.Guid serviceGuid = new System.Guid(VitalsBridge3.VitalsBridgeCommon.BLEConstants.MainServiceUUID);
        /// <summary>
        /// Each characteristic UUID found in ConnectAsync is compared with these four GUIDs; one
        /// matching none of them is ignored.
        /// </summary>
        private System.Guid mainGuid = new System.Guid(VitalsBridge3.VitalsBridgeCommon.BLEConstants.MainCharacteristicUUID);
        private System.Guid secondGuid = new System.Guid(VitalsBridge3.VitalsBridgeCommon.BLEConstants.SecondaryCharacteristicUUID);
        private System.Guid statusGuid = new System.Guid(VitalsBridge3.VitalsBridgeCommon.BLEConstants.StatusCharacteristicUUID);
        private System.Guid connectGuid = new System.Guid(VitalsBridge3.VitalsBridgeCommon.BLEConstants.ConnectCharacteristicUUID);

        //characteristic objects
        private GattCharacteristic statusChar;
        /// <summary>
        /// Stays null until ConnectAsync finds a characteristic with the matching UUID.
        /// </summary>
        private GattCharacteristic mainChar;
        private GattCharacteristic secondaryChar;
        private GattCharacteristic connectedChar;

        //the actual BLE device this class is connected to
        private BluetoothLEDevice bluetoothDevice;

        /// <summary>
        /// A null device is tolerated here: Connected then reports false and ConnectAsync skips all
        /// discovery.
        /// </summary>
        public WinBLECommController(BluetoothLEDevice device) : base(CommType.BLE) 
        { 
            this.bluetoothDevice = device;
        }

        //initializes the Bluetooth and Service as needed, also initializes the notification character
        //this controls communication with the device
        public async Task ConnectAsync()
        {
            // Stays null when there is no device, so the status check below skips the whole
            // discovery.
            GattDeviceServicesResult services = null;

            //read the services available
            if (bluetoothDevice != null)
            {
                services = await bluetoothDevice.GetGattServicesAsync();
            }
            if (services != null && services.Status == GattCommunicationStatus.Success)
            {
                // Find returns the first service whose UUID matches, or null when none does, which
                // ends the connection attempt silently.
                var correctService = services.Services.ToList().Find(s => s.Uuid == serviceGuid);

                if (correctService != null)
                {
                    //read the characteristics
                    var characteristics = await correctService.GetCharacteristicsAsync();

                    if (characteristics != null &&
                        characteristics.Status == GattCommunicationStatus.Success)
                    {
                        // If two characteristics share a UUID, the later one overwrites the
                        // earlier field.
                        foreach (var characteristic in characteristics.Characteristics)
                        {
                            //store them in the corresponding objects
                            if (characteristic.Uuid == mainGuid)
                            {
                                mainChar = characteristic;
                            }
                            else if (characteristic.Uuid == secondGuid)
                            {
                                secondaryChar = characteristic;
                            }
                            else if (characteristic.Uuid == statusGuid)
                            {
                                statusChar = characteristic;
                            }
                            else if (characteristic.Uuid == connectGuid)
                            {
                                connectedChar = characteristic;

                                // Encodes the text "Connected" as UTF-8 bytes; the status returned
                                // by the write below is not checked.
                                var buffer = CryptographicBuffer.ConvertStringToBinary("Connected", BinaryStringEncoding.Utf8);

                                await connectedChar.WriteValueAsync(buffer);
                            }
                        }
                    }
                }
            }
        }


        //checks the current status of the connection to determine if connected
        internal override bool Connected =>
            this.bluetoothDevice != null && this.bluetoothDevice.ConnectionStatus == BluetoothConnectionStatus.Connected;

        protected override async Task ReadAndProcessDataAsync(CancellationToken cancelToken)
        {
            // Cancellation is checked only between reads, so a read already awaiting completes
            // before the loop exits.
            while (Connected && !cancelToken.IsCancellationRequested)
            {
                //read the secondary characteristic
                var result = await this.secondaryChar.ReadValueAsync(BluetoothCacheMode.Uncached);

                // Failed reads are dropped without logging and the loop polls again at once.
                if (result.Status == GattCommunicationStatus.Success)
                {
                    lock (locker)
                    {
                        try
                        {
                            //get the string and process it in the JSON handler
                            CryptographicBuffer.CopyToByteArray(result.Value, out var array);
                            // An empty payload is skipped and does not set the received flag.
                            if (array != null && array.Length > 0)
                            {
                                // Decoded as ASCII, so any byte above 127 becomes '?' before
                                // processing.
                                this.jsonProcessor.ProcessIncomingData(Encoding.ASCII.GetString(array));
                                // Set only when processing returned without throwing.
                                Settings.CommunicationFromVBRecieved = true;
                            }
                        }
                        catch (System.Exception e)
                        {
                            // The exception is logged and the loop keeps polling.
                            logger.Warn("BLE Reading failed: {0}", e.Message);
                        }
                    }
                }
            }
        }

        protected override async Task SendByteData(byte[] dataToSend)
        {
            try
            {
                IBuffer buff = CryptographicBuffer.CreateFromByteArray(dataToSend);

                // The target characteristic is chosen from the same bytes before the write starts.
                var result = await HandleInternalDelivery(dataToSend).WriteValueAsync(buff);

                if (result != GattCommunicationStatus.Success)
                {
                    logger.Warn("Unable to send message over BLE: {0} {1}", result.ToString(), Encoding.ASCII.GetString(dataToSend));
                }
            }
            catch (System.Exception e)
            {
                logger.Warn("Unable to send message over BLE: {0}\n {1}\n {2}\n", Encoding.ASCII.GetString(dataToSend), e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Any payload whose ASCII text contains "Status" (case-sensitive, anywhere) goes to the
        /// status characteristic; for example {"Type":"Status"} goes to statusChar, while
        /// {"Type":"Vitals"} goes to mainChar.
        /// </summary>
        private GattCharacteristic HandleInternalDelivery(byte[] array)
        {
            var val = Encoding.ASCII.GetString(array);
            if (val.Contains("Status"))
            {
                return this.statusChar;
            }
            else
            {
                return this.mainChar;
            }
        }

        /// <summary>
		/// Close the device connection immediately
		/// </summary>
        internal override async Task SendDisconnectMessage()
        {
            // Unlike CloseConnection, this sends without first checking Connected.
            await SetupAndSendJSONMessage(new VitalsBridge3.VitalsBridgeCommon.Disconnect());
        }

        /// <summary>
        /// Being async void, it hands callers no task, so they continue before the disconnect
        /// message and disposal finish.
        /// </summary>
        internal override async void CloseConnection()
        {
            // Send a disconnect notice, if possible
            if (Connected)
            {
                await SetupAndSendJSONMessage(new VitalsBridge3.VitalsBridgeCommon.Disconnect());
            }

            await Task.Run(() =>
            {
                // Clearing the field after Dispose makes Connected report false from then on.
                this.bluetoothDevice.Dispose();
                this.bluetoothDevice = null;
            });
        }
    }
}
