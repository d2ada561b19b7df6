using System;
using VitalsBridge3.VitalsBridgeCommon;


namespace VitalsBridgeConnector
{
    // This class is used to simplify JSON sending and receiving
    public class Calibration
    {
        public CalType Type { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Default constructor should only be used for deserialization ONLY!!!
        /// </summary>
        public Calibration() { }

        public Calibration(CalType type, string value) 
        {
            Type = type;
            Value = value;
        } 
    }
}
