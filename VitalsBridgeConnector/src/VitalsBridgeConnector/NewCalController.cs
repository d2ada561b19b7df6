/*
 * Runs one calibration session by pairing the model's requested set values with the measurements
 * reported back. The constructor chooses a CalModel subclass from the CalType, and Start asks it
 * for the first set value. Each AddCalPoint records the measurement against the last value sent,
 * asks for the next one and raises NewCalEvent. Once the model stops calibrating, that event is
 * flagged as done and carries the model's result text. Start must run before AddCalPoint, since
 * setCalVal starts at -1.
 */
using System;
using VitalsBridgeCommon = VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    public class NewCalController
    {
        internal event NewCalEventHandler NewCalEvent;

        internal delegate void NewCalEventHandler(object sender, VitalsBridgeCommon.NewCalEventArgs e);

        /// <summary>
        /// CO2, SpO2 and Toco each get their own model, while the systolic and diastolic-type
        /// pressures share two models that also receive the CalType. Any other type leaves calModel
        /// null, and later calls then fail.
        /// </summary>
        internal NewCalController(string calName, VitalsBridgeCommon.CalType calType)
        {
            if (calType == VitalsBridgeCommon.CalType.SpO2)
            {
                calModel = new SpO2CalModel(calName);
            }
            else if (calType == VitalsBridgeCommon.CalType.CO2)
            {
                calModel = new CO2CalModel(calName);
            }
            else if (
                calType == VitalsBridgeCommon.CalType.ABPSys ||
                calType == VitalsBridgeCommon.CalType.PAPSys
                )
            {
                calModel = new IBPSysCalModel(calName, calType);
            }
            else if (
                calType == VitalsBridgeCommon.CalType.ABPDia ||
                calType == VitalsBridgeCommon.CalType.PAPDia ||
                calType == VitalsBridgeCommon.CalType.CVP ||
                calType == VitalsBridgeCommon.CalType.ICP
                )
            {
                calModel = new IBPDiaCalModel(calName, calType);
            }
            else if (calType == VitalsBridgeCommon.CalType.Toco)
            {
                calModel = new TocoCalModel(calName);
            }
        }

        internal void Start()
        {
            setCalVal = calModel.GetNextNewCalVal();
            // A negative first value raises no event. NewCalEvent is invoked without a null check,
            // so a handler must be attached before Start.
            if (setCalVal >= 0)
            {
                NewCalEvent(this, new VitalsBridgeCommon.NewCalEventArgs(calModel.CalibType, setCalVal, 0, false, string.Empty));
            }
        }

        internal void AddCalPoint(int measured)
        {
            // setCalVal still holds the value sent by the previous Start or AddCalPoint, so the
            // measurement is paired with the set point that produced it.
            calModel.AddCalPoint(setCalVal, measured);

            setCalVal = calModel.GetNextNewCalVal();
            if (calModel.Calibrating)
            {
                NewCalEvent(this, new VitalsBridgeCommon.NewCalEventArgs(calModel.CalibType, setCalVal, calModel.CalData.calPts.Count, false, string.Empty));
            }
            else
            {
                // Final event: the done flag is true and ResultStr is attached; setCalVal is
                // whatever the model returned when it stopped.
                NewCalEvent(this, new VitalsBridgeCommon.NewCalEventArgs(calModel.CalibType, setCalVal, calModel.CalData.calPts.Count, true, calModel.ResultStr));
            }
        }

        internal void SetSpO2Gain(int redGain, int irGain)
        {
            if (!spO2GainSet)
            {
                // Only positive gains overwrite the values in CalData; zero or negative gains
                // leave them unchanged.
                if (redGain > 0)
                    calModel.CalData.redGain = redGain;
                if (irGain > 0)
                    calModel.CalData.irGain = irGain;
            }
        }

        internal VitalsBridgeCommon.CalData NewCalData
        {
            get { return calModel.CalData; }
        }

        /// <summary>
        /// The int set value widened to double; it is -1 before Start.
        /// </summary>
        internal double SetCalVal // last set cal value that was sent
        {
            get { return setCalVal; }
        }

        private CalModel calModel;
        private int setCalVal = -1;
        private bool spO2GainSet;
    }
}
