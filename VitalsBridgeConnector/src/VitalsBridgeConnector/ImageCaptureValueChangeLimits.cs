using System;
using System.Collections.Generic;

using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Helper class to determine the "cut-off" to avoid OCR jumping within reason.
    /// </summary>
    static class ImageCaptureValueChangeLimits
    {
        /// <summary>
        /// Largest accepted jump per vital, in the vital's own units; a negative limit turns the
        /// check off.
        /// </summary>
        private static Dictionary<VitalsImageCaptureType, double> imageCaptureLimits
             = new Dictionary<VitalsImageCaptureType, double>() {
                { VitalsImageCaptureType.HR, 25 },
                { VitalsImageCaptureType.SPO2, 10 },
                { VitalsImageCaptureType.T1, 5 },
                { VitalsImageCaptureType.T2, 5 },
                { VitalsImageCaptureType.RR, 10 },
                { VitalsImageCaptureType.ETCO2, 10},
                { VitalsImageCaptureType.ABP, 25 },
                { VitalsImageCaptureType.CVP, 5 },
                { VitalsImageCaptureType.PAP, 10 },
                { VitalsImageCaptureType.PCWP, 10},
                { VitalsImageCaptureType.ICP, 5}
            };

        /// <summary>
        /// Per-vital flag that lets the first reading through without comparing.
        /// </summary>
        private static Dictionary<VitalsImageCaptureType, bool> imageCaptureChecked
            = new Dictionary<VitalsImageCaptureType, bool>() {
                { VitalsImageCaptureType.HR, false },
                { VitalsImageCaptureType.SPO2, false },
                { VitalsImageCaptureType.T1, false },
                { VitalsImageCaptureType.T2, false },
                { VitalsImageCaptureType.RR, false },
                { VitalsImageCaptureType.ETCO2, false},
                { VitalsImageCaptureType.ABP, false },
                { VitalsImageCaptureType.CVP, false },
                { VitalsImageCaptureType.PAP, false },
                { VitalsImageCaptureType.PCWP, false},
                { VitalsImageCaptureType.ICP, false}
            };

        /// <summary>
        /// Is the change from the current value to the changed value small enough to be accepted?
        /// </summary>
        /// <param name="t">The vital sign being checked.</param>
        /// <param name="currentValue">The value currently held.</param>
        /// <param name="changedValue">The newly read value.</param>
        /// <returns>True if the change is accepted.</returns>
        internal static bool CheckIfChangeValid(VitalsImageCaptureType t, double currentValue, double changedValue)
        {
            // Throws KeyNotFoundException for a vital that has no entry here.
            var limit = imageCaptureLimits[t];
            
            if (limit < 0) // Not set!
                return true;

            // After the first pass this stays true for the whole process; nothing shown clears it
            // on reset.
            if (!imageCaptureChecked[t]) // First check accepts the whole thing...
            {
                imageCaptureChecked[t] = true;
                return true;
            }

            // Future Checks - Do the checks
            if (Math.Abs(currentValue - changedValue) < limit)
                return true;
            else
                return false;
        }

        internal static void UpdateChangeLimit(VitalsImageCaptureType t, double value)
        {
            // Pass a negative value to stop checking this vital.
            imageCaptureLimits[t] = value;
        }
    }
}
