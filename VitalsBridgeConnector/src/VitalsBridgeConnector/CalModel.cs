using System;
using System.Linq;
using NLog;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// A calibration being recorded: (set value, measured value) points in CalData. Subclasses choose the next
    /// value to set; a value below 0 ends the run (INVALID_CAL_VALUE when it finished, one less when it failed).
    /// </summary>
    abstract class CalModel
    {
        /// <summary>
        /// Returned when the run is over; INVALID_CAL_VALUE - 1 marks a failed run.
        /// </summary>
        protected const int INVALID_CAL_VALUE = -1;

        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();
        protected bool isCalibrating = true;
        protected string resultStr = string.Empty;

        internal CalModel(string calName, CalType calType)
        {
            CalData = new CalData { calName = calName, calType = calType };
        }

        /// <summary>
        /// Wraps a finished calibration.
        /// </summary>
        internal CalModel(CalData cal)
        {
            CalData = cal;
            isCalibrating = false;
        }

        internal CalData CalData { get; }

        internal CalType CalibType => CalData.calType;

        /// <summary>
        /// True until the run has ended.
        /// </summary>
        internal bool Calibrating => isCalibrating;

        /// <summary>
        /// The summary of the finished run, or what made it fail.
        /// </summary>
        internal string ResultStr => resultStr;

        /// <summary>
        /// The value to set next, or below 0 when the run is over.
        /// </summary>
        internal abstract int GetNextNewCalVal();

        internal void AddCalPoint(int setVal, int measVal)
        {
            CalData.calPts.Add(Tuple.Create(setVal, measVal));
        }

        protected bool ContainsSetVal(int setVal) => CalData.calPts.Any(p => p.Item1 == setVal);

        protected bool ContainsMeasVal(int measVal) => CalData.calPts.Any(p => p.Item2 == measVal);

        /// <summary>
        /// The reading taken at that set value (the first, when there are several), or INVALID_CAL_VALUE.
        /// </summary>
        protected int GetMeasVal(int setVal) => CalData.calPts.Where(p => p.Item1 == setVal).Select(p => p.Item2).DefaultIfEmpty(INVALID_CAL_VALUE).First();

        /// <summary>
        /// True when some reading is above the threshold.
        /// </summary>
        protected bool FindValGreaterThan(int threshold) => CalData.calPts.Any(p => p.Item2 > threshold);

        /// <summary>
        /// True when some reading is below the threshold.
        /// </summary>
        protected bool FindValLessThan(int threshold) => CalData.calPts.Any(p => p.Item2 < threshold);

        /// <summary>
        /// Orders the points by set value.
        /// </summary>
        protected void Sort()
        {
            CalData.calPts.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
        }

        /// <summary>
        /// Names the calibration, its outcome and lists its points as [set, measured].
        /// </summary>
        protected string GetCalSummary(string vitalName, string setName, string unit, bool success)
        {
            var points = string.Join("\n", CalData.calPts.Select(p => string.Format("[{0}, {1}]", p.Item1, p.Item2)));
            return string.Format("\n{0} calibration \"{1}\" {2}.\n[{3}, {0} {4}]\n{5}", vitalName, CalData.calName, success ? "complete" : "failed", setName, unit, points);
        }
    }
}
