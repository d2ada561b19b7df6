using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Steps a simulator ratio down, then up, through SpO2 calibration points. GetNextNewCalVal
    /// returns the next ratio to set, -1 when finished or -2 on failure.
    /// </summary>
    class SpO2CalModel : CalModel
    {
        /// <summary>
        /// A reading above this value ends the downward search for the top of the SpO2 range.
        /// </summary>
        private const int SPO2_UPPER_CAL_THRESHOLD = 96;        // Start with the value when SpO2 output = "100%"
        /// <summary>
        /// A reading below this value ends the upward search for the bottom of the range.
        /// </summary>
        private const int SPO2_LOWER_CAL_THRESHOLD = 50;        // End with the value when SpO2 output is below "50%"

        /// <summary>
        /// Ratio 100 is the first value tried, and 100 is also the SpO2 value given to the
        /// synthetic top point.
        /// </summary>
        private const int SPO2_MIDDLE_RATIO = 100;              // Added cal value for SpO2 = 100 (i.e., 1.0)
        /// <summary>
        /// Ratio added with SpO2 0 when calibration ends, so the table always has a floor point.
        /// </summary>
        private const int MAX_RATIO = 400;
        private const int MIN_RATIO = 10;

        /// <summary>
        /// Carries the search position between calls. 5 marks the lowest downward step, and
        /// negative values are end codes.
        /// </summary>
        private int currRatio = SPO2_MIDDLE_RATIO;

        internal SpO2CalModel(string spO2CalName) : base(spO2CalName, VitalsBridge3.VitalsBridgeCommon.CalType.SpO2)
        {
        }

        /// <summary>
        /// True when the points, ordered by SpO2, do not show ratio falling strictly as SpO2 rises.
        /// With fewer than two points it is always false.
        /// </summary>
        private bool HasBadCalPt()
        {
            if (this.CalData.calPts.Count >= 2)
            {
                // The closer the sim is to breathing (high ratio value) the lower the SpO2 output value should be. 

                // However - there may be situations where we get a bad data point from the sim. It would be nice to detect these when we can
                // and alert the user.

                // Create a map of the value and its first ratio 
                // Also create arrays of the values and ratios
                SortedDictionary<int, int> valMap = new SortedDictionary<int, int>();
                
                foreach (Tuple<int, int> calPair in this.CalData.calPts)   // .Item1 = ratio, Item2 = SpO2
                {
                    // When an SpO2 value repeats, the ratio from its first reading is kept and
                    // later ones are ignored.
                    if (!valMap.ContainsKey(calPair.Item2))
                    {
                        valMap.Add(calPair.Item2, calPair.Item1);
                    }
                }

                // SortedDictionary keeps the keys ascending, so both arrays line up by index in
                // SpO2 order.
                int[] valArr = valMap.Keys.ToArray();
                int[] ratioArr = valMap.Values.ToArray();

                for (int i = 1; i < valMap.Count; i++)
                {
                    // Index of ratio must be lower than SpO2..  // this is the "ratio" index.
                    int spo2diff = valArr[i] - valArr[i - 1];
                    int ratiodiff = ratioArr[i] - ratioArr[i - 1];

                    // A tie counts as bad as well. For example, [120, 80] followed by [120, 90]
                    // gives ratiodiff 0.
                    if (ratiodiff >= 0)
                    {
                        resultStr = string.Format("Positive or zero ratio difference in SpO2 calibration discovered [ratio, SpO2]: " +
                            "[{0}, {1}] - [{2}, {3}] = [{4}, {5}]", ratioArr[i], valArr[i], ratioArr[i - 1], valArr[i - 1], (ratiodiff), spo2diff);
                        resultStr += GetCalSummary("SpO2", "ratio", "%", false);
                        logger.Warn(resultStr);
                        return true;
                    }

                }

                return false;
            }

            return false;
        }

        internal override int GetNextNewCalVal()
        {
            // A bad point stops calibration at once with -2, before any further ratio is chosen.
            if (HasBadCalPt())
            {
                this.isCalibrating = false;
                return -2;
            }
            if (this.CalData.calPts.Count == 0)
            {
                // Start at initial ratio (middle)
                this.currRatio = SPO2_MIDDLE_RATIO;
            }
            // Search downward until a reading is above the upper threshold; at ratio 5 the search fails
            else if (!this.FindValGreaterThan(SPO2_UPPER_CAL_THRESHOLD))
            {
                // Changed logic to be more granular on the initial steps. 
                if (this.currRatio > 75)
                {
                    // The downward path goes 100, 75, 60, 53, 46, 39, 34 and continues by 5 down
                    // to 5.
                    this.currRatio = 75;
                }
                else if (this.currRatio > 60)
                {
                    this.currRatio -= 15;
                }
                else if (this.currRatio > 39)
                {
                    this.currRatio -= 7;
                }
                else if (this.currRatio > 5)
                {
                    this.currRatio -= 5;

                    // Clamps to 5 so that the value 5 can signal the end of the downward search.
                    if (this.currRatio < 5)
                    {
                        this.currRatio = 5;
                    }
                }
                else
                {
                    // Reached when ratio 5 still gives no reading above 96. Returning -2 marks the
                    // calibration as failed.
                    resultStr = string.Format("Cannot find SpO2 value >= {0}% at min ratio {1}.", SPO2_UPPER_CAL_THRESHOLD, currRatio);
                    resultStr += GetCalSummary("SpO2", "ratio", "%", false);
                    logger.Warn(resultStr);
                    this.currRatio = -2;
                }
            }
            // Find the lowest value in the map below our desired goal
            else if (!this.FindValLessThan(SPO2_LOWER_CAL_THRESHOLD))
            {
                // Go to next cal value in chain
                // Create a perfect linear scale for these middle values
                if (this.currRatio < 135)
                {
                    // The upward path goes 135, 195, 255, 315, 375, then 395, which is clamped so
                    // it stays below MAX_RATIO.
                    this.currRatio = 135;
                }
                else if(this.currRatio < 395)
                {
                    this.currRatio += 60;
                    if (this.currRatio > 395)
                    {
                        this.currRatio = 395;
                    }
                }
                else
                {
                    // Reaching 395 without a reading below 50 is not an error, so -1 ends
                    // calibration normally.
                    resultStr = string.Format("Cannot find SpO2 value < {0}%, ratio = {1}", SPO2_LOWER_CAL_THRESHOLD, currRatio);
                    resultStr += GetCalSummary("SpO2", "ratio", "%", true);
                    logger.Info(resultStr);
                    // No error, but nothing to report. Calibration finished.
                    this.currRatio = -1;
                }
            }
            else
            {
                //Cal complete, return "no value found"
                this.currRatio = -1;
            }
            
            // If the currRatio value is not negative, its a valid cal value
            this.isCalibrating = this.currRatio >= 0;
            // Finalising happens only once the search has ended, whether it succeeded or failed.
            if (!this.isCalibrating)
            {
                if (!this.ContainsSetVal(MAX_RATIO))
                {
                    this.AddCalPoint(MAX_RATIO, 0);
                }
                // This runs before Sort, so the synthetic 100% point is sorted together with the
                // measured points.
                AddCalVal4SpO2_100();
                this.Sort();
                resultStr = GetCalSummary("SpO2", "ratio", "%", currRatio == -1);
                logger.Info(resultStr);
            }
            return this.currRatio;
        }

        /// <summary>
        /// Make sure we have a cal point where SpO2 equals 100% (from the InitialSpO2Command).
        ///
        /// Using subsequent SpO2 cal points, calculate a Zalrevel ratio that
        /// will generate SpO2 = 100%.
        /// If we're unable to create a point to get SpO2 = 100%,
        /// ignore SpO2 = 100% by doing nothing.  (reached SpO2 max without reaching 100%)
        /// 0: SpO2 = 0.0% in getNextNewCalVal()
        /// 100: SpO2 = 100% --> Uses InitialSpO2Command (done) 
        /// Basement: SpO2 = 39% Done via ECGRestartSpO2TestCommand 
        /// 
        /// Requirements: the highest reached SpO2 value has to be below 100%.
        /// </summary>
        private void AddCalVal4SpO2_100()
        {
            // At least two points are needed before a 100% point is derived.
            if (CalData.calPts.Count < 2)
            {
                return;
            }
            // We need to find the highest SpO2 reached when doing the regular calibration,
            // along with the ratio associated with that SpO2.
            // Both parts are crucial to generate the correct cal point
            int highestSpO2 = -1;
            int highestSpO2Ratio = -1;
            foreach (Tuple<int, int> calPair in CalData.calPts)
            {
                if (highestSpO2 < calPair.Item2)
                {
                    // These values generate the required SpO2 values required for success
                    highestSpO2 = calPair.Item2;
                    // When readings tie, the ratio of the first one seen is kept, because the
                    // comparison uses strict less-than.
                    highestSpO2Ratio = calPair.Item1;
                }
            }

            // Applies only if 100% was never reached. The point is placed 10 ratio units below the
            // highest reading's ratio, and never below 10. For example, 96% at ratio 75 adds [65,
            // 100]. A reading at ratio 10 or below leaves no room for the point, so none is added.
            if (highestSpO2 < SPO2_MIDDLE_RATIO && highestSpO2Ratio > MIN_RATIO)
            {
                highestSpO2Ratio -= MIN_RATIO;
                if (highestSpO2Ratio < MIN_RATIO)
                {
                    highestSpO2Ratio = MIN_RATIO;
                }

                AddCalPoint(highestSpO2Ratio, SPO2_MIDDLE_RATIO);
            }
        }
    }
}
