/*
 * Decides whether two saved states hold the same content by comparing their name, description and
 * four nested parts field by field, with one private helper per nested part. Equals chains the
 * checks with &&, so it stops at the first difference found.
 */
using System.Collections.Generic;

namespace VitalsBridgeAppCommon
{
    class SavedStatesComparer : IEqualityComparer<VitalsBridge3.VitalsBridgeCommon.SavedState>
    {
        public bool Equals(VitalsBridge3.VitalsBridgeCommon.SavedState x, VitalsBridge3.VitalsBridgeCommon.SavedState y)
        {
            // A null on either side makes the pair unequal, and returning here keeps the member
            // accesses below from running on a null state.
            if (x == null || y == null)
            {
                return false;
            }

            // Name and description are checked before the nested parts, so a state with a
            // different name is rejected without walking its vitals, overrides, toco or fhr data.
            return x.name == y.name
                && x.description == y.description
                && this.VitalsEqual(x.vitalsData, y.vitalsData)
                && this.OverridesEqual(x.vitalsOverride, y.vitalsOverride)
                && this.TocoEqual(x.toco, y.toco)
                && this.FhrEqual(x.fhr, y.fhr);
        }
        
        /// <summary>
        /// Every listed field must match exactly; a field of the vitals type that is not named here
        /// has no effect on the result.
        /// </summary>
        private bool VitalsEqual(VitalsBridge3.VitalsBridgeCommon.VitalsData x, VitalsBridge3.VitalsBridgeCommon.VitalsData y)
        {
            return x.abpZeroState == y.abpZeroState
                && x.AUXP == y.AUXP
                && x.auxZeroState == y.auxZeroState
                && x.co2FlowFactor == y.co2FlowFactor
                && x.CVP == y.CVP
                && x.cvpZeroState == y.cvpZeroState
                && x.dbp == y.dbp
                && x.dPAP == y.dPAP
                && x.etCO2 == y.etCO2
                && x.hr == y.hr
                && x.mbp == y.mbp
                && x.mPAP == y.mPAP
                && x.papZeroState == y.papZeroState
                && x.rr == y.rr
                && x.sbp == y.sbp
                && x.sPAP == y.sPAP
                && x.spO2 == y.spO2
                && x.spo2Override == y.spo2Override
                && x.spO2Ratio == y.spO2Ratio
                && x.t1 == y.t1
                && x.t2 == y.t2;
        }

        /// <summary>
        /// Each override flag is compared on its own, so two states differ if any single override
        /// differs.
        /// </summary>
        private bool OverridesEqual(VitalsBridge3.VitalsBridgeCommon.VitalsOverride x, VitalsBridge3.VitalsBridgeCommon.VitalsOverride y)
        {
            return x.nibpOverride == y.nibpOverride
                && x.spo2Override == y.spo2Override
                && x.co2Override == y.co2Override
                && x.ecgOverride == y.ecgOverride
                && x.fhrOverride == y.fhrOverride
                && x.temp1Override == y.temp1Override
                && x.temp2Override == y.temp2Override
                && x.tocoOverride == y.tocoOverride;
        }
        
        private bool TocoEqual(VitalsBridge3.VitalsBridgeCommon.Toco x, VitalsBridge3.VitalsBridgeCommon.Toco y)
        {
            return x.AutoBetDur == y.AutoBetDur
                && x.AutoContrDur == y.AutoContrDur
                && x.AutoMaxHt == y.AutoMaxHt
                && x.AutoMinHt == y.AutoMinHt
                && x.OverMmhg == y.OverMmhg
                && x.OverVal == y.OverVal;
        }
        
        private bool FhrEqual(VitalsBridge3.VitalsBridgeCommon.Fhr x, VitalsBridge3.VitalsBridgeCommon.Fhr y)
        {
            return x.fhrAuto == y.fhrAuto
                && x.fhrOverride == y.fhrOverride
                && x.fhrVar == y.fhrVar;
        }

        /// <summary>
        /// Hash-based collections call Equals only for items whose hash codes match, so this value
        /// decides which states are ever compared.
        /// </summary>
        public int GetHashCode(VitalsBridge3.VitalsBridgeCommon.SavedState obj)
        {
            return obj.GetHashCode();
        }
    }
}
