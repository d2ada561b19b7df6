/*
 * Pairs a calibration type with a display name. A calibration is removable unless its name starts
 * with "Default", in any case, or it is a temperature calibration.
 */
using System;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    public class CalibrationViewModel
    {
        private readonly CalType calType;
        public string Name { get; set; } = "";

        public CalibrationViewModel(CalType calType) 
        {
            this.calType = calType;
        }

        public bool CanBeRemoved
        {
            get
            {
                return !Name.StartsWith("Default", StringComparison.OrdinalIgnoreCase)
                    && calType != CalType.Temp;
            }
        }

    }
}
