using System;
using System.Reflection;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// What is known about this program and the connected unit.
    /// </summary>
    internal static class VitalsBridgeProperties
    {
        /// <summary>
        /// Prefix of the parameter list name registered with the simulator.
        /// </summary>
        internal const string ZalrevelSDKName = "VitalsBridgeConnector";

        internal static string ClientVersionAsString => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// The connected unit's model; channels appear on the screens from it.
        /// </summary>
        internal static ModelConfiguration ModelConfig { get; set; } = ModelConfiguration.UnknownModel();

        internal static string FirmwareVer { get; set; } = string.Empty;
        internal static string IoTVer { get; set; } = string.Empty;
        internal static string SerialID { get; set; } = string.Empty;

        /// <summary>
        /// Firmware 4 and later shows chest compressions on the ECG, takes overrides and adjustable SpO2 gains.
        /// </summary>
        internal static bool ECGCompressionsCapable => FirmwareMajor >= 4;
        internal static bool OverrideCapable => FirmwareMajor >= 4;
        internal static bool SpO2GainsAreAdjustable => FirmwareMajor >= 4;

        /// <summary>
        /// Toco calibration range, as the unit's TocoConfigData reports it.
        /// </summary>
        internal static int TocoMinCalVal { get; set; } = 0;
        internal static int TocoMaxCalVal { get; set; } = 4095;

        internal static string LastConnectedVitalsBridgeIPAddr
        {
            get { return Settings.LastManualIP; }
            set { Settings.LastManualIP = value; }
        }

        internal static string LastConnectedSimIPAddr
        {
            get { return Settings.LastManualSimIP; }
            set { Settings.LastManualSimIP = value; }
        }

        internal static int BLEConnectionFailureCount
        {
            get { return Settings.BLEConnectionFailureCount; }
            set { Settings.BLEConnectionFailureCount = value; }
        }

        private static int FirmwareMajor
        {
            get
            {
                int major;
                return int.TryParse(FirmwareVer.Split('.')[0], out major) ? major : 0;
            }
        }
    }

    /// <summary>
    /// Battery level from the unit's raw battery reading.
    /// </summary>
    internal static class BatteryLevelsModel
    {
        private const int EMPTY_COUNTS = 600;
        private const int FULL_COUNTS = 800;

        internal static int GetBatteryPerc(int counts)
        {
            return Math.Max(0, Math.Min(100, (counts - EMPTY_COUNTS) * 100 / (FULL_COUNTS - EMPTY_COUNTS)));
        }

        internal static bool CriticalBattery(int counts)
        {
            return GetBatteryPerc(counts) < 10;
        }

        internal static bool LowBattery(int counts)
        {
            return GetBatteryPerc(counts) < 25;
        }
    }
}
