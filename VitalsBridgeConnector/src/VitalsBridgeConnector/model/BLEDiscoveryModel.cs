/*
 * Keeps a table of Bluetooth LE units seen in adverts whose local name starts with the prefix,
 * keyed by their address written as 12 hex digits. Each accepted advert is passed to the owning
 * discovery model as a serialized ConnInfo with comPort "BluetoothLE". StartScanning creates the
 * watcher only once and then starts it; StopScanning stops it. GetDevice and GetDeviceByID turn a
 * stored address back into a BluetoothLEDevice by blocking on the WinRT lookup. The advert
 * callback and these lookups share the table, so every access is locked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using VitalsBridge3.VitalsBridgeCommon;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace VitalsBridgeConnector.model
{
    /// <summary>
    /// Serial line speed of the units.
    /// </summary>
    internal static class BaudRates
    {
        internal const int VitalsBridgeBaud = 115200;
    }

    /// <summary>
    /// Listens for Bluetooth LE adverts of units and hands each one to the owner's list as a
    /// "BluetoothLE" connection.
    /// </summary>
    class BLEDiscoveryModel : VitalsBridgeAppCommon.model.IBLEDiscoveryModel
    {
        private const string AdvertNamePrefix = "VitalsBridge";
        private readonly BaseDiscoveryModel owner;
        /// <summary>
        /// Maps the hex id to the raw 48-bit address; a unit that advertises again overwrites its
        /// entry, so no unit is listed twice.
        /// </summary>
        private readonly Dictionary<string, ulong> devices = new Dictionary<string, ulong>();
        /// <summary>
        /// The same builder instance is passed on every ProcessReceivedData call, so whatever the
        /// owner keeps in it carries over from one advert to the next.
        /// </summary>
        private readonly StringBuilder received = new StringBuilder();
        private BluetoothLEAdvertisementWatcher watcher;

        internal BLEDiscoveryModel(BaseDiscoveryModel owner)
        {
            this.owner = owner;
        }

        public void StartScanning()
        {
            // The handler is attached only when the watcher is first created, so repeated start
            // and stop cycles never report an advert twice.
            if (watcher == null)
            {
                watcher = new BluetoothLEAdvertisementWatcher();
                watcher.Received += OnAdvertisementReceived;
            }
            watcher.Start();
        }

        public void StopScanning()
        {
            watcher?.Stop();
        }

        public object GetDevice()
        {
            ulong address;
            lock (devices)
            {
                if (devices.Count == 0)
                {
                    return null;
                }
                // When several units are known, the one returned follows the dictionary's
                // enumeration order, not signal strength or recency.
                address = devices.Values.First();
            }
            // .Result blocks the calling thread until the lookup completes.
            return BluetoothLEDevice.FromBluetoothAddressAsync(address).Result;
        }

        public object GetDeviceByID(string id)
        {
            ulong address;
            lock (devices)
            {
                if (!devices.TryGetValue(id, out address))
                {
                    return null;
                }
            }
            return BluetoothLEDevice.FromBluetoothAddressAsync(address).Result;
        }

        private void OnAdvertisementReceived(object sender, BluetoothLEAdvertisementReceivedEventArgs e)
        {
            string name = e.Advertisement.LocalName;
            if (string.IsNullOrEmpty(name) || !name.StartsWith(AdvertNamePrefix))
            {
                return;
            }
            // For example, address 0x1A2B3C4D5E becomes "001A2B3C4D5E"; X12 pads with zeros, so
            // every id has 12 characters.
            string id = e.BluetoothAddress.ToString("X12");
            lock (devices)
            {
                devices[id] = e.BluetoothAddress;
            }
            // This runs for every matching advert, not just the first one, so the owner receives
            // repeats for the same id.
            owner.ProcessReceivedData(received, JsonConvert.SerializeObject(new ConnInfo { comPort = "BluetoothLE", id = id, name = name }));
        }
    }
}
