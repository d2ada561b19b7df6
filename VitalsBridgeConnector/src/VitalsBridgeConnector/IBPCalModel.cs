/*
 * Two IBP calibration models, diastolic and systolic, hand out fixed pressure setpoints one per
 * GetNextNewCalVal call, then return -1 and clear the inherited isCalibrating flag once their list
 * runs out.
 */
using NLog;

namespace VitalsBridgeConnector
{
    internal class IBPDiaCalModel : CalModel
    {
        /// <summary>
        /// Starts at zero and only ever advances, so each instance walks its list once.
        /// </summary>
        private int index;

        /// <summary>
        /// Returned in order: the first call gives 0, the eighth gives 250.
        /// </summary>
        private readonly System.Collections.Generic.List<int> currSetIBP = new System.Collections.Generic.List<int>()
        {
            0, 10, 40, 80, 120, 160, 200, 250
        };

        internal IBPDiaCalModel(string co2CalName, VitalsBridge3.VitalsBridgeCommon.CalType calType) : base(co2CalName, calType) { }
        internal IBPDiaCalModel(VitalsBridge3.VitalsBridgeCommon.CalData cal) : base(cal) { }

        internal override int GetNextNewCalVal()
        {
            if (index < currSetIBP.Count)
            {
                return currSetIBP[index++];
            }

            // From the ninth call on, index equals Count, so every call lands here.
            isCalibrating = false;
            return -1;
        }
    }

    internal class IBPSysCalModel : CalModel
    {
        private int index;

        /// <summary>
        /// Same stepping as the diastolic model, from 40 up to 300.
        /// </summary>
        private readonly System.Collections.Generic.List<int> currSetIBP = new System.Collections.Generic.List<int>()
        {
            40, 50, 80, 120, 160, 200, 240, 300
        };

        internal IBPSysCalModel(string co2CalName, VitalsBridge3.VitalsBridgeCommon.CalType calType) : base(co2CalName, calType) { }
        internal IBPSysCalModel(VitalsBridge3.VitalsBridgeCommon.CalData cal) : base(cal) { }

        internal override int GetNextNewCalVal()
        {
            if (index < currSetIBP.Count)
            {
                return currSetIBP[index++];
            }

            isCalibrating = false;
            return -1;
        }
    }
}
