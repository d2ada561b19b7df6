/*
 * Produces the sequence of toco values to request during a calibration, based on the configured
 * range and the points already collected.
 */
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    internal class TocoCalModel : CalModel
    {
        private const int TOCO_UPPER_CAL_THRESHOLD = 99;
        private int currToco;

        internal TocoCalModel(string tocoCalName) : base(tocoCalName, CalType.Toco)
        {
        }

        internal override int GetNextNewCalVal()
        {
            // Integer midpoint: with min 10 and max 100 this is 10 + 45 = 55.
            int midTocoVal = VitalsBridgeProperties.TocoMinCalVal + ((VitalsBridgeProperties.TocoMaxCalVal - VitalsBridgeProperties.TocoMinCalVal) / 2);
            if (CalData.calPts.Count == 0)
            {
                return currToco = VitalsBridgeProperties.TocoMinCalVal;
            }
            else if (CalData.calPts.Count == 1)
            {
                currToco = midTocoVal;
                return currToco;
            }
            else if (!FindValGreaterThan(TOCO_UPPER_CAL_THRESHOLD) && currToco <= VitalsBridgeProperties.TocoMaxCalVal)
            {
                currToco += 25;
                return currToco;
            }
            else if (currToco >= midTocoVal)
            {
                currToco = (VitalsBridgeProperties.TocoMinCalVal + midTocoVal) / 2;
                return currToco;
            }
            else
            {
                isCalibrating = false;
                return -1;
            }
        }
    }
}
