namespace VitalsBridge3.VitalsBridgeCommon
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    #region unit to connector
    /// <summary>
    /// The unit's answer to StatusRequest.
    /// </summary>
    internal class StatusData
    {
        [JsonProperty] internal string name = string.Empty;
        [JsonProperty] internal string serialID = string.Empty;
        /// <summary>
        /// Firmware version, or "firmware_IoT" when the unit has both.
        /// </summary>
        [JsonProperty] internal string version = string.Empty;
        [JsonProperty] internal bool pluggedIn = false;
        /// <summary>
        /// Raw battery reading; -1 when the unit has none.
        /// </summary>
        [JsonProperty] internal int battLvlCnts = -1;
        [JsonProperty] internal int battLvlPerc = -1;
    }

    /// <summary>
    /// Sent with StatusData when the request asks for the network status.
    /// </summary>
    internal class NetworkStatusData
    {
        [JsonProperty] internal string ssid = string.Empty;
        [JsonProperty] internal string ipAddress = string.Empty;
        /// <summary>
        /// Number of characters of the Wi-Fi password.
        /// </summary>
        [JsonProperty] internal int otherStatus = -1;
    }

    /// <summary>
    /// Log entries of the unit (time, text), sent while LogRequest asks for them.
    /// </summary>
    internal class LogList
    {
        [JsonProperty] internal List<Tuple<string, string>> logList = new List<Tuple<string, string>>();
    }

    /// <summary>
    /// The channels a unit model has.
    /// </summary>
    internal class ModelConfiguration
    {
        [JsonProperty] internal string desc = "Unknown";
        [JsonProperty] internal bool ECG;
        [JsonProperty] internal bool SpO2;
        [JsonProperty] internal bool NIBP;
        [JsonProperty] internal bool ABP;
        [JsonProperty] internal bool PAP;
        [JsonProperty] internal bool CVP;
        [JsonProperty] internal bool ICP;
        [JsonProperty] internal bool CO2;
        /// <summary>
        /// Mainstream CO2 sensor (sidestream when false).
        /// </summary>
        [JsonProperty] internal bool AMSco2;
        [JsonProperty] internal bool T1;
        [JsonProperty] internal bool T2;
        [JsonProperty] internal bool Fhr;
        [JsonProperty] internal bool Toco;
        [JsonProperty] internal bool SavedStatesEnabled;
        /// <summary>
        /// The battery level is valid while charging.
        /// </summary>
        [JsonProperty] internal bool UpdatedPwrBatt;

        internal bool HasBP => NIBP || ABP;
        internal bool HasIBP => ABP || PAP || CVP || ICP;
        internal bool HasTemperature => T1 || T2;
        internal bool HasRR => CO2;
        internal bool IsFM => Fhr || Toco;
        internal bool Is100orUnknown => desc.Contains("VB100") || desc.Contains("Unknown");
        internal bool IsMainstreamCO2 => CO2 && AMSco2;
        internal bool IsSidestreamCO2 => CO2 && !AMSco2;

        internal static ModelConfiguration VB100() => new ModelConfiguration { desc = "VB100", ECG = true, SpO2 = true, NIBP = true };

        internal static ModelConfiguration VB200() => new ModelConfiguration { desc = "VB200", ECG = true, SpO2 = true, NIBP = true, CO2 = true, T1 = true, T2 = true };

        internal static ModelConfiguration VB300Main() => VB300(true);

        internal static ModelConfiguration VB300Side() => VB300(false);

        internal static ModelConfiguration VBFM() => new ModelConfiguration { desc = "VB4 FM", ECG = true, SpO2 = true, NIBP = true, Fhr = true, Toco = true, T1 = true, SavedStatesEnabled = true, UpdatedPwrBatt = true };

        internal static ModelConfiguration VB4StandardConfigPlusICPMain() => VB4(true);

        internal static ModelConfiguration VB4StandardConfigPlusICPSide() => VB4(false);

        internal static ModelConfiguration UnknownModel() => new ModelConfiguration { desc = "Unknown", ECG = true, SpO2 = true };

        private static ModelConfiguration VB300(bool mainstream) => new ModelConfiguration
        {
            desc = mainstream ? "VB300 Mainstream CO2" : "VB300 Sidestream CO2",
            ECG = true, SpO2 = true, NIBP = true, ABP = true, PAP = true, CVP = true, CO2 = true, AMSco2 = mainstream, T1 = true, T2 = true
        };

        private static ModelConfiguration VB4(bool mainstream) => new ModelConfiguration
        {
            desc = mainstream ? "VB4 Standard + ICP, Mainstream CO2" : "VB4 Standard + ICP, Sidestream CO2",
            ECG = true, SpO2 = true, NIBP = true, ABP = true, PAP = true, CVP = true, ICP = true, CO2 = true, AMSco2 = mainstream, T1 = true, T2 = true,
            SavedStatesEnabled = true, UpdatedPwrBatt = true
        };

        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    /// <summary>
    /// The calibrations the unit holds for one type and the one in use.
    /// </summary>
    internal class CalList
    {
        [JsonProperty] internal CalType calType;
        [JsonProperty] internal List<string> calList = new List<string>();
        [JsonProperty] internal string selectedCal = string.Empty;
    }

    /// <summary>
    /// Non-invasive blood pressure data measured by the unit.
    /// </summary>
    internal class NIBPData
    {
        /// <summary>
        /// Pressure in the cuff.
        /// </summary>
        [JsonProperty] internal int cuffPress = -1;
    }

    /// <summary>
    /// A saved state: vitals, overrides, ECG, capnogram, toco and FHR under a name.
    /// </summary>
    internal class SavedState
    {
        /// <summary>
        /// Compares every part of two states.
        /// </summary>
        internal static readonly IEqualityComparer<SavedState> DefaultComparer = new VitalsBridgeAppCommon.SavedStatesComparer();

        /// <summary>
        /// Position in the unit's list; -1 until the unit has it.
        /// </summary>
        [JsonProperty] internal int index = -1;
        [JsonProperty] internal string name = string.Empty;
        [JsonProperty] internal string description = string.Empty;
        [JsonProperty] internal VitalsData vitalsData = new VitalsData();
        [JsonProperty] internal VitalsOverride vitalsOverride = new VitalsOverride();
        [JsonProperty] internal ECGAutoRhythm ecg = new ECGAutoRhythm();
        [JsonProperty] internal Capnograph capno = new Capnograph();
        [JsonProperty] internal Toco toco = new Toco();
        [JsonProperty] internal Fhr fhr = new Fhr();

        internal SavedState DeepCopy()
        {
            return new SavedState
            {
                index = this.index,
                name = this.name,
                description = this.description,
                vitalsData = this.vitalsData.DeepCopy(),
                vitalsOverride = this.vitalsOverride.DeepCopy(),
                ecg = this.ecg.DeepCopy(),
                capno = this.capno.DeepCopy(),
                toco = this.toco.DeepCopy(),
                fhr = this.fhr.DeepCopy()
            };
        }
    }

    /// <summary>
    /// Offset of the temperature probes.
    /// </summary>
    internal class TempProbeOffset
    {
        [JsonProperty] internal double offset = 0;
    }
    #endregion

    #region connector to unit
    /// <summary>
    /// Asks for StatusData (and NetworkStatusData when requestNetworkStatus is set).
    /// </summary>
    internal class StatusRequest
    {
        [JsonProperty] internal bool requestNetworkStatus = false;
    }

    /// <summary>
    /// Asks for the CalList of one calibration type.
    /// </summary>
    internal class CalListRequest
    {
        [JsonProperty] internal CalType CalibType;
    }

    /// <summary>
    /// Sets the unit's clock.
    /// </summary>
    internal class DateTimeStamp
    {
        internal const string format = "yyyy-MM-dd HH:mm:ss";

        [JsonProperty] internal string DateTimeStr = string.Empty;
    }

    /// <summary>
    /// Turns the sending of the unit's log entries on or off.
    /// </summary>
    internal class LogRequest
    {
        [JsonProperty] internal bool sendLogEntriesToClient = false;
    }

    /// <summary>
    /// Vitals; an unset field (-1, Unknown or Ignore) leaves the unit's value as it is.
    /// </summary>
    internal class VitalsData
    {
        [JsonProperty] internal int hr = -1;
        [JsonProperty] internal int spO2 = -1;
        [JsonProperty] internal double spO2Ratio = -1;
        [JsonProperty] internal int rr = -1;
        [JsonProperty] internal int sbp = -1;
        [JsonProperty] internal int dbp = -1;
        [JsonProperty] internal int mbp = -1;
        [JsonProperty] internal int sPAP = -1;
        [JsonProperty] internal int dPAP = -1;
        [JsonProperty] internal int mPAP = -1;
        [JsonProperty] internal int PCWP = -1;
        [JsonProperty] internal double CVP = -1;
        /// <summary>
        /// Auxiliary pressure channel (ICP).
        /// </summary>
        [JsonProperty] internal int AUXP = -1;
        [JsonProperty] internal int ICPWaveType = -1;
        [JsonProperty] internal int etCO2 = -1;
        [JsonProperty] internal int co2FlowFactor = -1;
        [JsonProperty] internal double t1 = -1;
        [JsonProperty] internal double t2 = -1;
        [JsonProperty] [JsonConverter(typeof(StringEnumConverter))] internal IBPZeroStateType abpZeroState = IBPZeroStateType.Unknown;
        [JsonProperty] [JsonConverter(typeof(StringEnumConverter))] internal IBPZeroStateType papZeroState = IBPZeroStateType.Unknown;
        [JsonProperty] [JsonConverter(typeof(StringEnumConverter))] internal IBPZeroStateType cvpZeroState = IBPZeroStateType.Unknown;
        [JsonProperty] [JsonConverter(typeof(StringEnumConverter))] internal IBPZeroStateType auxZeroState = IBPZeroStateType.Unknown;
        [JsonProperty] [JsonConverter(typeof(StringEnumConverter))] internal VitalsOverrideType spo2Override = VitalsOverrideType.Ignore;

        internal VitalsData DeepCopy() => (VitalsData)MemberwiseClone();
    }

    /// <summary>
    /// Vitals for firmware 3.x units, which know only these fields; sent under the name VitalsData.
    /// </summary>
    internal class VitalsDataLegacy
    {
        [JsonProperty] internal int hr = -1;
        [JsonProperty] internal int spO2 = -1;
        [JsonProperty] internal int rr = -1;
        [JsonProperty] internal int sbp = -1;
        [JsonProperty] internal int dbp = -1;
        [JsonProperty] internal int mbp = -1;
        [JsonProperty] internal int etCO2 = -1;
        [JsonProperty] internal double t1 = -1;
        [JsonProperty] internal double t2 = -1;
    }

    /// <summary>
    /// Pressures used to calibrate the blood-pressure channels.
    /// </summary>
    internal class BPCal
    {
        [JsonProperty] internal int sbp = -1;
        [JsonProperty] internal int dbp = -1;
        [JsonProperty] internal int sPAP = -1;
        [JsonProperty] internal int dPAP = -1;
        [JsonProperty] internal int CVP = -1;
        [JsonProperty] internal int ICP = -1;
    }

    /// <summary>
    /// Turns the unit's IoT logging on or off.
    /// </summary>
    internal class LogIoT
    {
        [JsonProperty] internal bool batteryLogging = false;
        [JsonProperty] internal bool jsonLogging = false;
    }

    /// <summary>
    /// ECG scale and the way the ECG is forced off; -1 leaves a value as it is.
    /// </summary>
    internal class ECGScaleOffset
    {
        [JsonProperty] internal int scale = -1;
        [JsonProperty] internal int forceOffType = -1;
    }

    /// <summary>
    /// The ECG rhythm the unit generates, with extrasystoles and compressions.
    /// </summary>
    internal class ECGAutoRhythm
    {
        [JsonProperty] [JsonConverter(typeof(StringEnumConverter))] internal ECGAutoRhythmType ecgAutoRhythm = ECGAutoRhythmType.Ignore;
        [JsonProperty] [JsonConverter(typeof(StringEnumConverter))] internal ECGExtraSystoleType extraSystoleType = ECGExtraSystoleType.Ignore;
        [JsonProperty] internal int extraSystoleFreq = -1;
        /// <summary>
        /// Chest compression rate shown on the ECG; 0 stops them.
        /// </summary>
        [JsonProperty] internal int compressionRate = -1;

        internal ECGAutoRhythm DeepCopy() => (ECGAutoRhythm)MemberwiseClone();
    }

    /// <summary>
    /// Delivers a defibrillation shock.
    /// </summary>
    internal class ECGDefib
    {
        [JsonProperty] internal bool defib = true;
    }

    /// <summary>
    /// Turns ECG artifact on or off.
    /// </summary>
    internal class ECGArtifact
    {
        [JsonProperty] internal bool artifact = false;
    }

    /// <summary>
    /// A new calibration: (set value, measured value) points.
    /// </summary>
    internal class CalData
    {
        [JsonProperty] internal string calName = string.Empty;
        [JsonProperty] internal CalType calType;
        [JsonProperty] internal List<Tuple<int, int>> calPts = new List<Tuple<int, int>>();
        [JsonProperty] internal int redGain = -1;
        [JsonProperty] internal int irGain = -1;
    }

    /// <summary>
    /// Makes a calibration the one in use.
    /// </summary>
    internal class CalSelect
    {
        [JsonProperty] internal CalType calType;
        [JsonProperty] internal string calName = string.Empty;
    }

    /// <summary>
    /// Deletes a calibration.
    /// </summary>
    internal class CalRemove
    {
        [JsonProperty] internal CalType calType;
        [JsonProperty] internal string calName = string.Empty;
    }

    /// <summary>
    /// Restarts the SpO2 module.
    /// </summary>
    internal class ResetSpO2Request
    {
        [JsonProperty] internal bool reset = true;
    }

    /// <summary>
    /// Wave samples for one channel, one every sampleIntervalMs.
    /// </summary>
    internal class WaveformData
    {
        [JsonProperty] [JsonConverter(typeof(StringEnumConverter))] internal WaveType waveType = WaveType.NONE;
        [JsonProperty] internal int sampleIntervalMs = -1;
        [JsonProperty] internal List<int> samples = new List<int>();
    }

    /// <summary>
    /// Asks the unit to send each saved state it holds as a SavedState message.
    /// </summary>
    internal class SavedStateListRequest
    {
        [JsonProperty] internal bool requested = true;
    }

    /// <summary>
    /// Adds a state to the unit's list.
    /// </summary>
    internal class SavedStateAdd
    {
        [JsonProperty] internal SavedState savedStateToAdd = new SavedState();
    }

    /// <summary>
    /// Removes the named state from the unit's list.
    /// </summary>
    internal class SavedStateRemove
    {
        [JsonProperty] internal string remove = string.Empty;
    }

    /// <summary>
    /// Tells the unit which saved state is now applied.
    /// </summary>
    internal class SavedStateSet
    {
        [JsonProperty] internal string name = string.Empty;
    }

    /// <summary>
    /// The names of the unit's saved states in their new order.
    /// </summary>
    internal class SavedStateListReorder
    {
        [JsonProperty] internal List<string> listReorder = new List<string>();
    }
    #endregion

    #region Bluetooth LE
    /// <summary>
    /// The unit's Bluetooth LE service and characteristics.
    /// </summary>
    internal static class BLEConstants
    {
        internal const string MainServiceUUID = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
        internal const string MainCharacteristicUUID = "6e400002-b5a3-f393-e0a9-e50e24dcca9e";
        internal const string SecondaryCharacteristicUUID = "6e400003-b5a3-f393-e0a9-e50e24dcca9e";
        internal const string StatusCharacteristicUUID = "6e400004-b5a3-f393-e0a9-e50e24dcca9e";
        internal const string ConnectCharacteristicUUID = "6e400005-b5a3-f393-e0a9-e50e24dcca9e";
    }

    #endregion
}
