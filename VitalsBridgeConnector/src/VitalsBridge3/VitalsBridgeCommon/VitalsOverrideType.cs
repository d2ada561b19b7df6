namespace VitalsBridge3.VitalsBridgeCommon
{
    // The oxygen override state
    internal enum VitalsOverrideType 
    {
        /// <summary>
        /// Negative values mark the two non-forcing states, distinct from Off and On.
        /// </summary>
        Ignore  = -2,
        None    = -1,
        Off     =  0,   // Off
        On      =  1    // On
    }
}
