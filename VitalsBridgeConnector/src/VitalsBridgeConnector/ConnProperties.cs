/*
 * Describes one device connection, either over TCP/IP (address, advertising mode, network type) or
 * over a serial or Bluetooth port, and gives it a display string and value equality. Each
 * constructor fixes ConnType and the identity fields, while IpType and ComPortName stay settable
 * afterwards.
 */
using VitalsBridge3.VitalsBridgeCommon;
using System.Net;

namespace VitalsBridgeConnector
{
    public class ConnProperties
    {
        public ConnProperties(IPAddress ip, string id, string name, IPAdvertisment iPAdvertisment, IPType ipType = IPType.None)
        {
            ComPortName = string.Empty;
            DeviceID = id;
            IpAddr = ip;
            DeviceName = name;
            ConnType = ConnectionType.TcpIP;
            IPAdvertisment = iPAdvertisment;
            IpType = ipType;
        }

        public ConnProperties(string comPortName, string id, string name, object device = null)
        {
            ComPortName = comPortName;
            DeviceID = id;
            // IPAddress.None marks a serial or Bluetooth connection, and ToString tests for it to
            // choose the serial format. IPAdvertisment and IpType keep their defaults here.
            IpAddr = IPAddress.None;
            DeviceName = name;
            ConnType = ConnectionType.SerialOrBluetooth;
        }

        public IPAddress IpAddr { get; private set; }
        public IPType IpType { get; set; }
        public IPAdvertisment IPAdvertisment { get; private set; }
        public string DeviceID { get; private set; }
        public string DeviceName { get; private set; }
        public string ComPortName { get; set; }
        public ConnectionType ConnType { get; private set; }

        public override string ToString()
        {
            // Shows only the part of DeviceID before the first underscore, e.g. "A1B2_7" gives
            // "A1B2". An ID starting with '_' yields an empty prefix, so the whole ID is used
            // instead.
            string deviceBTAddr = DeviceID.Split(new[] { '_' })[0];
            if (string.IsNullOrWhiteSpace(deviceBTAddr))
            {
                deviceBTAddr = DeviceID;
            }
            if (IpAddr != IPAddress.None)
            {
                // An IpType other than Wifi or Ethernet, including None, is shown as
                // "WiFi/Ethernet", and any advertisement other than UDP is shown as "BT".
                return string.Format("{0} ({1}, {2} {3} ({4}))",
                    DeviceName,
                    deviceBTAddr,
                    IpType == IPType.Wifi ? "WiFi" : (IpType == IPType.Ethernet ? "Ethernet" : "WiFi/Ethernet"),
                    IpAddr.ToString(),
                    IPAdvertisment == IPAdvertisment.UDP ? "UDP" : "BT"
                );
            }
            else
            {
                return string.Format("{0} ({1}, Bluetooth/Serial {2})",
                    DeviceName,
                    deviceBTAddr,
                    ComPortName
                );
            }
        }

        /// <summary>
        /// Compares address, port name, ID and name only, so ConnType, IpType and IPAdvertisment
        /// don't affect equality. A non-ConnProperties argument fails the cast and null fails on
        /// the first member access; both land in the catch and return false.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                ConnProperties otherProps = (ConnProperties)obj;
                if (otherProps.IpAddr.Equals(IpAddr)
                    && otherProps.ComPortName.Equals(ComPortName)
                    && otherProps.DeviceID.Equals(DeviceID)
                    && otherProps.DeviceName.Equals(DeviceName))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Combines the fields Equals compares except ComPortName, so equal objects still get
            // equal hashes.
            int hash = 13;
            hash = (hash * 7) + IpAddr.GetHashCode();
            hash = (hash * 7) + DeviceID.GetHashCode();
            hash = (hash * 7) + DeviceName.GetHashCode();

            return hash;
        }
    }
}
