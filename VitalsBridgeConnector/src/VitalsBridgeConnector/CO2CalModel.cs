/*
 * Drives an etCO2 calibration as a series of flow-factor set points. GetNextNewCalVal is called
 * after each measurement is recorded and returns either the next flow to apply or an
 * INVALID_CAL_VALUE result when it stops. Each call rebuilds a copy of the recorded points keyed
 * by measured etCO2 and rejects the set if flow doesn't rise with etCO2. It then steps flow up
 * from 400 toward 1199, jumps to 324, steps down toward 100, and finally splits large etCO2 gaps.
 * The currFlowFactor field carries the step position between calls, and on finishing fixed points
 * are added and resultStr is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VitalsBridgeCommon = VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    class CO2CalModel : CalModel
    {
        internal CO2CalModel(string co2CalName) : base(co2CalName, VitalsBridgeCommon.CalType.CO2)
        {
            
        }

        /// <summary>
        /// Builds an ascending map from measured etCO2 (Item2) to set flow (Item1). When two points
        /// share an etCO2 reading, only the first recorded one is kept and later repeats are
        /// ignored.
        /// </summary>
        SortedDictionary<int, int> GetSortedCalPts()
        {
            SortedDictionary<int, int> sortedCals = new SortedDictionary<int, int>();

            foreach (Tuple<int, int> tup in CalData.calPts)
            {
                if (!sortedCals.ContainsKey(tup.Item2))
                {
                    sortedCals.Add(tup.Item2, tup.Item1);
                }
            }
            return sortedCals;
        }

        /// <summary>
        /// Returns true, after filling resultStr, when flow doesn't strictly rise with etCO2
        /// between any two neighbouring points. For example, etCO2 20 at flow 535 and etCO2 30 at
        /// flow 400 give a flow difference of -135. Equal flows also fail, since the test is &lt;=
        /// 0. Fewer than two points can't be compared and pass.
        /// </summary>
        bool CheckForNegativeFlows(SortedDictionary<int, int> sortedPts)
        {
            if (sortedPts.Count >= 2)
            {
                int[] etco2Array = sortedPts.Keys.ToArray();
                int[] flowFactorArray = sortedPts.Values.ToArray();

                for (int i = 1; i < sortedPts.Count; ++i)
                {
                    int etCO2diff = etco2Array[i] - etco2Array[i - 1];
                    int flowConcdiff = flowFactorArray[i] - flowFactorArray[i - 1];

                    if (flowConcdiff <= 0)
                    {
                        GenerateErrResult(sortedPts, string.Format("Negative flow difference in etCO2 calibration discovered: [{0}, {1}] - [{2}, {3}] = [{4}, {5}]", flowFactorArray[i], etco2Array[i], flowFactorArray[i - 1], etco2Array[i - 1], flowConcdiff, etCO2diff));
                        logger.Warn(resultStr);
                        return true;
                    }
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Scans neighbouring points whose flows both lie within [minFlow, maxFlow] for an etCO2
        /// jump larger than gapThresh whose upper reading is at most 55, and returns the integer
        /// midpoint flow of the first such pair. Example: flows 100 and 265 reading 10 and 30 mmHg
        /// with gapThresh 15 give a jump of 20 and a midpoint of 100 + 165/2 = 182. Returns
        /// INVALID_CAL_VALUE when no pair qualifies, and INVALID_CAL_VALUE - 1 on a non-rising
        /// flow.
        /// </summary>
        int FindGapFlow(SortedDictionary<int, int> sortedPts, int minFlow, int maxFlow, int gapThresh)
        {
            if (sortedPts.Count >= 2)
            {
                int[] etco2Array = sortedPts.Keys.ToArray();
                int[] flowFactorArray = sortedPts.Values.ToArray();

                for (int i = 1; i < sortedPts.Count; ++i)
                {
                    if ((flowFactorArray[i] > minFlow) && (flowFactorArray[i - 1] >= minFlow) && (flowFactorArray[i] <= maxFlow) && (flowFactorArray[i - 1] < maxFlow))
                    {
                        int etCO2diff = etco2Array[i] - etco2Array[i - 1];
                        int flowConcdiff = flowFactorArray[i] - flowFactorArray[i - 1];

                        if (flowConcdiff <= 0)
                        {
                            GenerateErrResult(sortedPts, "Negative or zero flow difference in etCO2 calibration discovered while determining Gap Flow.");
                            logger.Warn(resultStr);
                            return INVALID_CAL_VALUE - 1;
                        }

                        if (etCO2diff > gapThresh && etco2Array[i] <= 55)
                        {
                            int gapFlow = flowFactorArray[i - 1] + flowConcdiff / 2;
                            logger.Info("{0}-{1} = {2} mmHg EtCO2 difference found between flows {3} and {4}, setting cal flow to {5}",
                                etco2Array[i], etco2Array[i - 1], etCO2diff, flowFactorArray[i - 1], flowFactorArray[i], gapFlow);
                            return gapFlow;
                        }
                    }
                }
            }
            return INVALID_CAL_VALUE;
        }

        /// <summary>
        /// Lists points in ascending etCO2 order, printing flow before etCO2 to match the header.
        /// </summary>
        string CalibrationPointsStr(SortedDictionary<int, int> sortedPts)
        {
            string calStr = "[Flow Factor, etCO2]\n";

            foreach (KeyValuePair<int, int> calPt in sortedPts)
            {
                calStr += string.Format("[{0}, {1}]\n", calPt.Value, calPt.Key);
            }
            return calStr;
        }

        void GenerateErrResult(SortedDictionary<int, int> sortedPts, string msg)
        {
            // Overwrites any earlier resultStr rather than appending to it.
            resultStr = "CO2 Calibration Error: " + msg + " \n";
            resultStr += CalibrationPointsStr(sortedPts);
        }

        /// <summary>
        /// Anchors the finished curve: adds a point at flow 1199 with measured value 135 unless a
        /// point was already set at 1199, and adds a (0, 0) point unless some point already
        /// measured 0, then calls Sort.
        /// </summary>
        void AddThresholdCalPoints()
        {
            if (!ContainsSetVal(MAX_FLOW_FACTOR))
            {
                AddCalPoint(MAX_FLOW_FACTOR, FLOW_FACTOR_DELTA_INCR);
            }
            if (!ContainsMeasVal(ZERO_FLOW_FACTOR))
            {
                AddCalPoint(ZERO_FLOW_FACTOR, ZERO_FLOW_FACTOR);
            }

            Sort();
        }

        /// <summary>
        /// Every call re-derives its state from the recorded points, so branch order matters: the
        /// flow check and the finish test for a point at flow 100 run before any stepping.
        /// </summary>
        internal override int GetNextNewCalVal()
        {
            SortedDictionary<int, int> sortedPts = GetSortedCalPts();
            
            if (CheckForNegativeFlows(sortedPts))
            {
                isCalibrating = false;
                return INVALID_CAL_VALUE - 1;
            }

            // Once a point has been taken at flow 100, calibration ends with a successful summary,
            // whatever the later branches would choose.
            if (ContainsSetVal(MIN_FLOW_FACTOR))
            {
                isCalibrating = false;
                AddThresholdCalPoints();
                resultStr = GetCalSummary("CO2", "set flow", "mmHg", true);

                // A reading above 15 mmHg at the lowest flow is only noted, not treated as an
                // error.
                if (GetMeasVal(MIN_FLOW_FACTOR) > ETCO2_LOWER_CAL_THRESHOLD)
                {
                    resultStr += "\nNOTE: high CO2 reading for minimum set flow detected.";
                }

                logger.Info(resultStr);
                return INVALID_CAL_VALUE;
            }
            else if (sortedPts.Count == 0)
            {
                // First call: no points yet, so start at flow 400; currFlowFactor and
                // isCalibrating are left untouched.
                return MIDDLE_FLOW_FACTOR;
            }
            else if (sortedPts.Count == 1)
            {
                // Second call: 400 + 135 = 535, again without updating currFlowFactor.
                return MIDDLE_FLOW_FACTOR + FLOW_FACTOR_DELTA_INCR;
            }
            else if (currFlowFactor != MAX_FLOW_FACTOR && !FindValGreaterThan(ETCO2_UPPER_CAL_THRESHOLD) && !ContainsSetVal(MAX_FLOW_FACTOR))
            {
                // Upward phase, taken while flow is below 1199, FindValGreaterThan(77) finds
                // nothing and no point was set at 1199. The next flow is 135 above the flow of the
                // highest-etCO2 point, e.g. 535 → 670 → 805 → 940 → 1075 → 1210, clamped to 1199.
                if (currFlowFactor < MAX_FLOW_FACTOR)
                {
                    currFlowFactor = sortedPts.Last().Value + FLOW_FACTOR_DELTA_INCR;

                    if (currFlowFactor > MAX_FLOW_FACTOR)
                    {
                        currFlowFactor = MAX_FLOW_FACTOR;
                    }
                }
            }
            else if (currFlowFactor >= MIDDLE_FLOW_FACTOR && !FindValLessThan(ETCO2_LOWER_CAL_THRESHOLD))
            {
                // With flow at or above 400 and FindValLessThan(15) finding nothing, jump to flow
                // 324. That is below 400, so the next call takes the downward branch.
                currFlowFactor = 324;
            }
            else if (currFlowFactor < MIDDLE_FLOW_FACTOR && !FindValLessThan(ETCO2_LOWER_CAL_THRESHOLD))
            {
                if (currFlowFactor > MIN_FLOW_FACTOR)
                {
                    // Downward phase: 115 below the flow of the lowest-etCO2 point, e.g. 324 → 209
                    // → 94, clamped to 100. A point at 100 then ends calibration through the test
                    // above.
                    currFlowFactor = sortedPts.First().Value - FLOW_FACTOR_DELTA_DECR;

                    if (currFlowFactor < MIN_FLOW_FACTOR)
                    {
                        currFlowFactor = MIN_FLOW_FACTOR;
                    }
                }
            }
            else
            {
                if (!FindValLessThan(ETCO2_LOWER_CAL_THRESHOLD) && currFlowFactor == MIN_FLOW_FACTOR)
                {
                    GenerateErrResult(sortedPts, $"Cannot find etCO2 value <= {ETCO2_LOWER_CAL_THRESHOLD} mmHg at min flow factor {MIN_FLOW_FACTOR}.");
                    logger.Warn(resultStr);

                    isCalibrating = false;
                    return INVALID_CAL_VALUE - 1; // Negative Calibration Result
                }
                // This branch is reached only when FindValLessThan(15) reports a reading, since
                // otherwise one of the two previous branches covers every flow. The gap search
                // looks first at flows 100–400 with a 15 mmHg threshold, then at 400–800 with 20
                // mmHg, and a found midpoint becomes the next set flow.
                logger.Info($"Looking for large gaps in CO2 calibration between flows {MIN_FLOW_FACTOR} and {MIDDLE_FLOW_FACTOR}.");
                currFlowFactor = FindGapFlow(sortedPts, MIN_FLOW_FACTOR, MIDDLE_FLOW_FACTOR, ETCO2_LOWER_CAL_THRESHOLD);
                if (currFlowFactor == INVALID_CAL_VALUE)
                {
                    logger.Info($"Looking for large gaps in CO2 calibration between flows {MIDDLE_FLOW_FACTOR} and {UPPER_FLOW_FACTOR}.");
                    currFlowFactor = FindGapFlow(sortedPts, MIDDLE_FLOW_FACTOR, UPPER_FLOW_FACTOR, 20);
                }

                // No qualifying gap in either window ends calibration normally.
                if (currFlowFactor == INVALID_CAL_VALUE)
                {
                    logger.Info("Finished with calibration.");
                }
            }

            // Calibration continues exactly when the chosen flow is at least 100.
            isCalibrating = (currFlowFactor >= MIN_FLOW_FACTOR);

            if (!isCalibrating)
            {
                AddThresholdCalPoints();
                // The last argument is true only when currFlowFactor is the plain
                // INVALID_CAL_VALUE, so the INVALID_CAL_VALUE - 1 error from FindGapFlow is
                // summarised differently.
                resultStr = GetCalSummary("CO2", "set flow", "mmHg", currFlowFactor == INVALID_CAL_VALUE);
                logger.Info(resultStr);
            }

            return currFlowFactor;
        }

        private const int MAX_FLOW_FACTOR = 1199;
        private const int UPPER_FLOW_FACTOR = 800;
        private const int MIN_FLOW_FACTOR = 100;
        private const int ZERO_FLOW_FACTOR = 0;
        private const int MIDDLE_FLOW_FACTOR = 400;
        private const int ETCO2_UPPER_CAL_THRESHOLD = 77;
        private const int ETCO2_LOWER_CAL_THRESHOLD = 15;
        private const int FLOW_FACTOR_DELTA_INCR = 135;
        private const int FLOW_FACTOR_DELTA_DECR = 115;
        /// <summary>
        /// Step position shared across calls; it starts at 400 and is moved only by the stepping
        /// and gap branches.
        /// </summary>
        private int currFlowFactor = MIDDLE_FLOW_FACTOR;
    }
}
