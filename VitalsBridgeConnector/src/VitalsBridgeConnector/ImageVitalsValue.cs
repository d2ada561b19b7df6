namespace VitalsBridgeConnector
{
    /// <summary>
    /// Holds the current values of the baseline values parsed from images captured from a screen...
    /// </summary>
    class ImageVitalsValue
    {
        // Can be absolute value or pair
        internal double Value1 { get; set; }
        // Second value in a pair
        internal double Value2 { get; set; }

        /// <summary>
        /// Value2 stays at -1 when a single value has no pair.
        /// </summary>
        internal ImageVitalsValue(double value1, double value2 = -1)
        {
            this.Value1 = value1;
            this.Value2 = value2;
        }
    }
}
