/*
 * Blends one saved simulator state into another over a fixed number of seconds. The constructor
 * stores the start and end states and shows a deep copy of the start as the current state. Each
 * IncrementTime call adds elapsed seconds, works out the fraction done and rebuilds the current
 * state from start and end. Numeric values move linearly with that fraction, while enum-like
 * values switch from start to end once half the time has passed. Callers read CurrState after each
 * increment and poll TransitionFinished to stop.
 */
using Plugin.Settings;
using System;

namespace VitalsBridge3.VitalsBridgeCommon
{
    class SavedStateTransitionModel
    {
        SavedState startState;
        SavedState currState;
        SavedState endState;
        /// <summary>
        /// Total seconds added by IncrementTime; it is compared with TimeSecsToTransition to decide
        /// when values snap to their end values.
        /// </summary>
        int currTransitionTimeSecs;
        double percTransitioned; // 0-1

        public SavedStateTransitionModel(SavedState startState, SavedState endState, int timeSecs)
        {
            this.startState = startState;
            this.endState = endState;
            // A deep copy, so later changes to the current state do not reach the start state.
            // Until the first IncrementTime, CurrState holds start values under the combined name.
            currState = startState.DeepCopy();
            percTransitioned = 0;
            currState.name = startState.name + " -> " + endState.name;
            currState.description = "0% transitioned";
            TimeSecsToTransition = timeSecs;
        }
        /// <summary>
        /// A step rather than a blend: at a fraction of 0.49 it returns a, and at exactly 0.5 it
        /// returns b. Used for values that have no in-between, such as enum types.
        /// </summary>
        int TransitionGenericType(int a, int b)
        {
            if (percTransitioned < 0.5)
            {
                return a;
            }
            else
            {
                return b;
            }
        }

        IBPZeroStateType Transition(IBPZeroStateType a, IBPZeroStateType b)
        {
            return (IBPZeroStateType)TransitionGenericType((int)a, (int)b);
        }

        VitalsOverrideType Transition(VitalsOverrideType a, VitalsOverrideType b)
        {
            return (VitalsOverrideType)TransitionGenericType((int)a, (int)b);
        }

        int Transition(int a, int b)
        {
            if (a == b)
            {
                return a;
            }
            // Rounds the blended double. With a=60, b=100 and a fraction of 0.25, the blend is 70.
            // Math.Round uses banker's rounding by default, so a midpoint of 2.5 becomes 2.
            return Convert.ToInt32(Math.Round(Transition((double)a, (double)b)));
        }

        double Transition(double a, double b)
        {
            // A zero or negative duration means the transition is already complete, so the end
            // value is returned.
            if (TimeSecsToTransition <= 0)
            {
                return b;
            }

            if (a == b)
            {
                return a;
            }
            // Once the time is used up, b is returned exactly rather than a + 1.0*(b-a), which
            // could differ by floating-point error. For example, 36.5 to 38.5 at a fraction of 0.5
            // gives 37.5.
            if (currTransitionTimeSecs < TimeSecsToTransition)
            {
                return a + (percTransitioned * (b - a));
            }
            else
            {
                return b;
            }
                
        }

        VitalsData Transition(VitalsData a, VitalsData b)
        {
            VitalsData ret = new VitalsData();

            // Each field goes through the Transition overload that matches its type.
            ret.AUXP = Transition(a.AUXP, b.AUXP);
            ret.CVP = Transition(a.CVP, b.CVP);
            ret.dbp = Transition(a.dbp, b.dbp);
            ret.dPAP = Transition(a.dPAP, b.dPAP);
            ret.etCO2 = Transition(a.etCO2, b.etCO2);
            ret.hr = Transition(a.hr, b.hr);
            // ICPWaveType is stepped at the halfway point rather than blended.
            ret.ICPWaveType = TransitionGenericType(a.ICPWaveType, b.ICPWaveType);
            ret.mbp = Transition(a.mbp, b.mbp);
            ret.mPAP = Transition(a.mPAP, b.mPAP);
            ret.PCWP = Transition(a.PCWP, b.PCWP);
            ret.rr = Transition(a.rr, b.rr);
            ret.sbp = Transition(a.sbp, b.sbp);
            ret.sPAP = Transition(a.sPAP, b.sPAP);
            ret.spO2 = Transition(a.spO2, b.spO2);
            ret.spO2Ratio = Transition(a.spO2Ratio, b.spO2Ratio);
            ret.t1 = Transition(a.t1, b.t1);
            ret.t2 = Transition(a.t2, b.t2);
            return ret;
        }

        VitalsOverride Transition(VitalsOverride a, VitalsOverride b)
        {
            VitalsOverride ret = new VitalsOverride();

            ret.abpZeroState = Transition(a.abpZeroState, b.abpZeroState);
            ret.co2Override = Transition(a.co2Override, b.co2Override);
            ret.cvpZeroState = Transition(a.cvpZeroState, b.cvpZeroState);
            ret.ecgOverride = Transition(a.ecgOverride, b.ecgOverride);
            ret.fhrOverride = Transition(a.fhrOverride, b.fhrOverride);
            ret.nibpOverride = Transition(a.nibpOverride, b.nibpOverride);
            ret.icpZeroState = Transition(a.icpZeroState, b.icpZeroState);
            ret.papZeroState = Transition(a.papZeroState, b.papZeroState);
            ret.pcwpOverride = Transition(a.pcwpOverride, b.pcwpOverride);
            ret.spo2Override = Transition(a.spo2Override, b.spo2Override);
            ret.temp1Override = Transition(a.temp1Override, b.temp1Override);
            ret.temp2Override = Transition(a.temp2Override, b.temp2Override);
            ret.tocoOverride = Transition(a.tocoOverride, b.tocoOverride);
            return ret;
        }

        ECGAutoRhythm Transition(ECGAutoRhythm a, ECGAutoRhythm b)
        {
            ECGAutoRhythm ret = new ECGAutoRhythm();

            ret.extraSystoleFreq = Transition(a.extraSystoleFreq, b.extraSystoleFreq);
            // The extra-systole frequency is blended, while its type and the rhythm switch at the
            // halfway point.
            ret.extraSystoleType = (ECGExtraSystoleType)TransitionGenericType((int)a.extraSystoleType, (int)b.extraSystoleType);
            ret.ecgAutoRhythm = (ECGAutoRhythmType)TransitionGenericType((int)a.ecgAutoRhythm, (int)b.ecgAutoRhythm);
            return ret;
        }

        Toco Transition(Toco a, Toco b)
        {
            Toco ret = new Toco();

            ret.AutoBetDur = Transition(a.AutoBetDur, b.AutoBetDur);
            ret.AutoContrDur = Transition(a.AutoContrDur, b.AutoContrDur);
            ret.AutoMaxHt = Transition(a.AutoMaxHt, b.AutoMaxHt);
            ret.AutoMinHt = Transition(a.AutoMinHt, b.AutoMinHt);
            ret.OverMmhg = Transition(a.OverMmhg, b.OverMmhg);
            ret.OverVal = Transition(a.OverVal, b.OverVal);
            return ret;
        }

        Fhr Transition(Fhr a, Fhr b)
        {
            Fhr ret = new Fhr();

            ret.fhrAuto = Transition(a.fhrAuto, b.fhrAuto);
            ret.fhrOverride = Transition(a.fhrOverride, b.fhrOverride);
            ret.fhrVar = (AutoFHRVarType)TransitionGenericType((int)a.fhrVar, (int)b.fhrVar);
            return ret;
        }

        /// <summary>
        /// Time only accumulates; with a zero or negative duration the transition is complete at
        /// once, so every field takes its end value.
        /// </summary>
        internal void IncrementTime(uint seconds)
        {
            // With a 60 s duration, three increments of 15 s give 45/60 = 0.75, and the
            // description reads "75% transitioned".
            currTransitionTimeSecs += (int)seconds;
            if (TimeSecsToTransition > 0)
            {
                percTransitioned = (double)currTransitionTimeSecs / (double)TimeSecsToTransition;

                if (percTransitioned > 1)
                {
                    percTransitioned = 1;
                }
            }
            else
            {
                percTransitioned = 1;
            }
            // Rebuilt fresh from start and end on every call, not from the previous current state,
            // so the result depends only on the total time elapsed.
            currState = new SavedState();
            // This test uses the rounded percentage, so at a fraction of 0.996 the name already
            // switches to the end name while the truncated description still says 99%.
            if (PercTransitioned < 100)
            {
                currState.name = startState.name + " -> " + endState.name;
            }
            else
            {
                currState.name = endState.name ?? "";
            }
            currState.description = string.Format("{0}% transitioned", (int)(percTransitioned * 100));

            currState.vitalsOverride = Transition(startState.vitalsOverride, endState.vitalsOverride);
            currState.vitalsData = Transition(startState.vitalsData, endState.vitalsData);
            currState.capno = new Capnograph();
            // Only the CO2 shape is carried over for the capnograph, switching at the halfway
            // point.
            currState.capno.co2Shape = (CO2ShapeType)TransitionGenericType((int)startState.capno.co2Shape, (int)endState.capno.co2Shape);
            currState.ecg = Transition(startState.ecg, endState.ecg);
            currState.toco = Transition(startState.toco, endState.toco);
            currState.fhr = Transition(startState.fhr, endState.fhr);
        }

        internal bool TransitionFinished
        {
            // With a duration of zero this is true even before any IncrementTime call.
            get { return currTransitionTimeSecs >= TimeSecsToTransition; }
        }

        internal SavedState CurrState { get => currState; }

        /// <summary>
        /// The 0–1 fraction rounded to a whole percentage from 0 to 100.
        /// </summary>
        internal int PercTransitioned { get => (int)Math.Round(percTransitioned * 100); }
        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        internal int TimeSecsToTransition { get; private set; }
    }
}
