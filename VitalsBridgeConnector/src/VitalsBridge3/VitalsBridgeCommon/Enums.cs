namespace VitalsBridgeConnector
{
    /// <summary>
    /// How the connector reaches a unit.
    /// </summary>
    public enum ConnectionType
    {
        TcpIP,
        SerialOrBluetooth,
        BLE,
    }
}

namespace VitalsBridge3.VitalsBridgeCommon
{
    /// <summary>
    /// The link a CommController drives.
    /// </summary>
    internal enum CommType
    {
        Unknown = -1,
        TcpIP,
        Serial,
        BLE,
    }

    /// <summary>
    /// The unit's network interface.
    /// </summary>
    public enum IPType
    {
        None = -1,
        Ethernet,
        Wifi,
    }

    /// <summary>
    /// How a unit's advert arrived.
    /// </summary>
    public enum IPAdvertisment
    {
        UDP,
        BluetoothLE,
    }

    /// <summary>
    /// The calibration kinds a unit keeps.
    /// </summary>
    public enum CalType
    {
        SpO2,
        CO2,
        Temp,
        Toco,
        ABPSys,
        ABPDia,
        PAPSys,
        PAPDia,
        CVP,
        ICP,
    }

    /// <summary>
    /// Whether an invasive pressure channel shows its zeroing (flat) line.
    /// </summary>
    internal enum IBPZeroStateType
    {
        Unknown = -1,
        NotZeroing = 0,
        Zeroing = 1,
    }

    /// <summary>
    /// The invasive pressure channels.
    /// </summary>
    internal enum IBPType
    {
        ABP,
        PAP,
        CVP,
        ICP,
    }

    /// <summary>
    /// Capnogram shapes, in the order of the screen's shape list.
    /// </summary>
    internal enum CO2ShapeType
    {
        Ignore = -2,
        None = -1,
        Normal = 0,
        ModObstruction,
        SevereObstruction,
    }

    /// <summary>
    /// ECG rhythms the unit generates by itself.
    /// </summary>
    public enum ECGAutoRhythmType
    {
        Ignore = -2,
        Sinus = 0,
        AtrialFibrillation,
        VentricularTachycardia,
        VentricularFibrillation,
        Asystole,
    }

    /// <summary>
    /// Extrasystole kinds; the kinds are numbered one lower than the simulator's, whose first value is None.
    /// </summary>
    public enum ECGExtraSystoleType
    {
        Ignore = -2,
        None = -1,
        PAC = 0,
        PJC,
        PVC,
    }

    /// <summary>
    /// Fetal heart rate variability.
    /// </summary>
    internal enum AutoFHRVarType
    {
        Ignore = -2,
        Absent = 0,
        Minimal,
        Moderate,
        Marked,
    }

    /// <summary>
    /// Intracranial pressure wave shapes, in the order of the screen's list.
    /// </summary>
    internal enum ICPWaveType
    {
        Ignore = -2,
        Normal = 0,
        Elevated,
        High,
    }

    /// <summary>
    /// Waveform channels.
    /// </summary>
    internal enum WaveType
    {
        ECG,
        ABP,
        PAP,
        CVP,
        CO2,
        AUX,
        NONE,
    }

    /// <summary>
    /// Respiration phase.
    /// </summary>
    internal enum RespStateType
    {
        Unknown,
        Insp,
        Exp,
    }

    /// <summary>
    /// Values set by one command that carries which of a pair it is.
    /// </summary>
    internal enum CmdType
    {
        T1,
        T2,
        SysNIBP,
        DiaNIBP,
        SysPAP,
        DiaPAP,
    }

    /// <summary>
    /// How the ECG is forced off.
    /// </summary>
    internal enum ECGForceOffType
    {
        SourceOff,
        Asystole,
    }

    /// <summary>
    /// Vitals read from the screen; the order is the index of each region and its JSON key.
    /// </summary>
    public enum VitalsImageCaptureType
    {
        HR,
        SPO2,
        T1,
        T2,
        ABP,
        PAP,
        PCWP,
        CVP,
        ICP,
        RR,
        ETCO2,
    }
}
