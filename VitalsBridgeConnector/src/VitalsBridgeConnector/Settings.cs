/*
 * Stores app preferences as key-value pairs in the Plugin.Settings store returned by
 * CrossSettings.Current, so they survive restarts. Each property reads its key with
 * GetValueOrDefault, passing the value returned when nothing was saved, and writes it back with
 * AddOrUpdateValue. The class caches nothing, so a value set anywhere in the app is what the next
 * get returns. Keys are private constants, so the store is reached only through these properties.
 */
using System.Net;
using VitalsBridgeConnector.model;
using Plugin.Settings.Abstractions;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Preferences kept through Plugin.Settings. Each getter gives the default shown when the key
    /// was never stored.
    /// </summary>
    public static class Settings
    {
        private const string SettingsKey = "settings_key";
        private static readonly string SettingsDefault = string.Empty;

        /// <summary>
        /// These strings are the names saved on the device. Renaming one leaves the old saved value
        /// unreachable, and the getter falls back to its default.
        /// </summary>
        private const string ConnectedDeviceKey = "ConnectedDevice";
        private const string ModelTypeKey = "ModelType";
        private const string IPAddressKey = "IPAddress";
        private const string SsidKey = "Ssid";
        private const string ConnectionTypeKey = "ConnectionType";
        /// <summary>
        /// The real and simulator manual addresses are kept under separate keys, so each remembers
        /// its own last entry.
        /// </summary>
        private const string LastManualIPAddress = "last_manual_ip";
        private const string LastManualSimIPAddress = "last_manual_sim_ip";
        private const string StatusUpdateRecievedKey = "status_update_recieved";

        private const string UseDegreeFKey = "use_degree_F";
        private const string BLEConnFailureCntKey = "ble_conn_fail_cnt";

        private const string UseAsystoleForECGOffKey = "use_asystole_for_ecg_off";

        private const string UseZalrevelCO2WaveformKey = "use_zalrevel_co2_waveform";

        /// <summary>
        /// Read on every access instead of being held in a field, so every property uses whatever
        /// store CrossSettings.Current returns at that moment.
        /// </summary>
        private static ISettings AppSettings
        {
            get
            {
                return Plugin.Settings.CrossSettings.Current;
            }
        }

        public static string GeneralSettings
        {
            get
            {
                // Returns SettingsDefault until a value has been written under SettingsKey.
                return AppSettings.GetValueOrDefault(SettingsKey, SettingsDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(SettingsKey, value);
            }
        }

        public static string ConnectedDevice
        {
            get
            {
                // Returns null when no device has been saved, unlike the "N/A" used for the
                // address fields.
                return AppSettings.GetValueOrDefault(ConnectedDeviceKey, null);
            }
            set
            {
                AppSettings.AddOrUpdateValue(ConnectedDeviceKey, value);
            }
        }

        public static string IPAddress
        {
            get
            {
                // "N/A" is a display default, not a parseable address.
                return AppSettings.GetValueOrDefault(IPAddressKey,"N/A");
            }
            set
            {
                AppSettings.AddOrUpdateValue(IPAddressKey, value);
            }
        }
        public static string Ssid
        {
            get
            {
                return AppSettings.GetValueOrDefault(SsidKey, "N/A");
            }
            set
            {
                AppSettings.AddOrUpdateValue(SsidKey, value);
            }
        }

        public static string LastManualIP
        {
            get
            {
                // Unlike IPAddress, the default here is empty, so callers see a blank field rather
                // than a placeholder before anything is typed.
                return AppSettings.GetValueOrDefault(LastManualIPAddress, "");
            }
            set
            {
                AppSettings.AddOrUpdateValue(LastManualIPAddress, value);
            }
        }
        public static string LastManualSimIP
        {
            get
            {
                // Also empty by default, independent of LastManualIP.
                return AppSettings.GetValueOrDefault(LastManualSimIPAddress, "");
            }
            set
            {
                AppSettings.AddOrUpdateValue(LastManualSimIPAddress, value);
            }
        }

        public static ConnectionType ConnectionType
        {
            get
            {
                // Stored as an int. Without a stored value, the first enum member is returned.
                return (ConnectionType)AppSettings.GetValueOrDefault(ConnectionTypeKey, (int)default(ConnectionType));
            }
            set
            {
                // Saved as the enum's integer value, so renumbering the enum members would change
                // which member an already stored number maps back to.
                AppSettings.AddOrUpdateValue(ConnectionTypeKey, (int)value);
            }
        }

        /// <summary>
        /// Saved between runs, so its value is not limited to the current session.
        /// </summary>
        public static bool CommunicationFromVBRecieved
        {
            get
            {
                return AppSettings.GetValueOrDefault(StatusUpdateRecievedKey, false);
            }
            set
            {
                // Being a stored setting, a true value here stays true after a restart until
                // something sets it back to false.
                AppSettings.AddOrUpdateValue(StatusUpdateRecievedKey, value);
            }
        }

        public static bool UseDegreesF
        {
            get
            {
                return AppSettings.GetValueOrDefault(UseDegreeFKey, false);
            }
            set
            {
                AppSettings.AddOrUpdateValue(UseDegreeFKey, value);
            }
        }

        /// <summary>
        /// The count is only stored here. Incrementing it and resetting it are the caller's job.
        /// </summary>
        public static int BLEConnectionFailureCount
        {
            get
            {
                // Starts at 0 when never saved, so the first read on a new install gives zero
                // failures.
                return AppSettings.GetValueOrDefault(BLEConnFailureCntKey, 0);
            }
            set
            {
                AppSettings.AddOrUpdateValue(BLEConnFailureCntKey, value);
            }
        }

        /// <summary>
        /// Each flag from here on is a plain bool that defaults to false when no value has been
        /// saved under its key.
        /// </summary>
        public static bool UseAsystoleForECGOff
        {
            get
            {
                return AppSettings.GetValueOrDefault(UseAsystoleForECGOffKey, false);
            }
            set
            {
                AppSettings.AddOrUpdateValue(UseAsystoleForECGOffKey, value);
            }
        }

        public static bool UseZalrevelCO2Waveform
        {
            get
            {
                return AppSettings.GetValueOrDefault(UseZalrevelCO2WaveformKey, false);
            }
            set
            {
                // Writing false stores an explicit value, which reads back the same as a key that
                // was never saved.
                AppSettings.AddOrUpdateValue(UseZalrevelCO2WaveformKey, value);
            }
        }

    }
}
