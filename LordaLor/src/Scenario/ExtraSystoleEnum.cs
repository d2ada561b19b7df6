namespace LordaLor.Scenario
{
    /// <summary>
    /// Extrasystole kinds of the simulator's ECG. None comes first; the kinds after it keep the order of the
    /// VitalsBridge extrasystole types, which are numbered one lower.
    /// </summary>
    public enum ExtraSystoleEnum
    {
        None,
        PAC,
        PJC,
        PVC,
    }
}
