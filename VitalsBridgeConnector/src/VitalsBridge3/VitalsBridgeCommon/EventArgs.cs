namespace VitalsBridge3.VitalsBridgeCommon
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Carries the StatusData of one message.
    /// </summary>
    internal class StatusEventArgs : EventArgs
    {
        internal StatusEventArgs(StatusData status)
        {
            Status = status;
        }

        internal StatusData Status { get; }
    }

    /// <summary>
    /// Carries the CalList of one message.
    /// </summary>
    internal class CalListEventArgs : EventArgs
    {
        internal CalListEventArgs(CalList calibList)
        {
            CalibList = calibList;
        }

        internal CalList CalibList { get; }
    }

    /// <summary>
    /// Carries the VitalsData of one message.
    /// </summary>
    internal class VitalsEventArgs : EventArgs
    {
        internal VitalsEventArgs(VitalsData vitals)
        {
            Vitals = vitals;
        }

        internal VitalsData Vitals { get; }
    }

    /// <summary>
    /// Carries the VitalsOverride of one message.
    /// </summary>
    internal class VitalsOverrideEventArgs : EventArgs
    {
        internal VitalsOverrideEventArgs(VitalsOverride vitalsOverride)
        {
            Override = vitalsOverride;
        }

        internal VitalsOverride Override { get; }
    }

    /// <summary>
    /// Carries the ECGAutoRhythm of one message.
    /// </summary>
    internal class ECGAutoRhythmEventArgs : EventArgs
    {
        internal ECGAutoRhythmEventArgs(ECGAutoRhythm rhythm)
        {
            Rhythm = rhythm;
        }

        internal ECGAutoRhythm Rhythm { get; }
    }

    /// <summary>
    /// Carries the ECGDefib of one message.
    /// </summary>
    internal class ECGDefibEventArgs : EventArgs
    {
        internal ECGDefibEventArgs(ECGDefib defib)
        {
            Defib = defib;
        }

        internal ECGDefib Defib { get; }
    }

    /// <summary>
    /// Carries the ECGArtifact of one message.
    /// </summary>
    internal class ECGArtifactEventArgs : EventArgs
    {
        internal ECGArtifactEventArgs(ECGArtifact artifact)
        {
            Artifact = artifact;
        }

        internal ECGArtifact Artifact { get; }
    }

    /// <summary>
    /// Carries the ECGScaleOffset of one message.
    /// </summary>
    internal class ECGScaleOffsetEventArgs : EventArgs
    {
        internal ECGScaleOffsetEventArgs(ECGScaleOffset scaleOffset)
        {
            ScaleOffset = scaleOffset;
        }

        internal ECGScaleOffset ScaleOffset { get; }
    }

    /// <summary>
    /// Carries the TempProbeOffset of one message.
    /// </summary>
    internal class TempProbeOffsetEventArgs : EventArgs
    {
        internal TempProbeOffsetEventArgs(TempProbeOffset temperatureOffset)
        {
            TemperatureOffset = temperatureOffset;
        }

        internal TempProbeOffset TemperatureOffset { get; }
    }

    /// <summary>
    /// Carries the WaveformData of one message.
    /// </summary>
    internal class WavesEventArgs : EventArgs
    {
        internal WavesEventArgs(WaveformData waveform)
        {
            Waveform = waveform;
        }

        internal WaveformData Waveform { get; }
    }

    /// <summary>
    /// Carries the Toco of one message.
    /// </summary>
    internal class TocoEventArgs : EventArgs
    {
        internal TocoEventArgs(Toco toco)
        {
            Toco = toco;
        }

        internal Toco Toco { get; }
    }

    /// <summary>
    /// Carries the Fhr of one message.
    /// </summary>
    internal class FhrEventArgs : EventArgs
    {
        internal FhrEventArgs(Fhr fhr)
        {
            Fhr = fhr;
        }

        internal Fhr Fhr { get; }
    }

    /// <summary>
    /// Carries the CalData of one message.
    /// </summary>
    internal class CalDataEventArgs : EventArgs
    {
        internal CalDataEventArgs(CalData cal)
        {
            Cal = cal;
        }

        internal CalData Cal { get; }
    }

    /// <summary>
    /// Carries the LogRequest of one message.
    /// </summary>
    internal class LogRequestEventArgs : EventArgs
    {
        internal LogRequestEventArgs(LogRequest request)
        {
            Request = request;
        }

        internal LogRequest Request { get; }
    }

    /// <summary>
    /// Carries the LogList of one message.
    /// </summary>
    internal class LogListEventArgs : EventArgs
    {
        internal LogListEventArgs(LogList logEntries)
        {
            LogEntries = logEntries;
        }

        internal LogList LogEntries { get; }
    }

    /// <summary>
    /// Carries the LogIoT of one message.
    /// </summary>
    internal class LogIoTEventArgs : EventArgs
    {
        internal LogIoTEventArgs(LogIoT config)
        {
            Config = config;
        }

        internal LogIoT Config { get; }
    }

    /// <summary>
    /// Carries the BPCal of one message.
    /// </summary>
    internal class BPCalDataEventArgs : EventArgs
    {
        internal BPCalDataEventArgs(BPCal cal)
        {
            Cal = cal;
        }

        internal BPCal Cal { get; }
    }

    /// <summary>
    /// Carries the CalRemove of one message.
    /// </summary>
    internal class CalRemoveEventArgs : EventArgs
    {
        internal CalRemoveEventArgs(CalRemove cal)
        {
            Cal = cal;
        }

        internal CalRemove Cal { get; }
    }

    /// <summary>
    /// Carries the CalSelect of one message.
    /// </summary>
    internal class CalSelectEventArgs : EventArgs
    {
        internal CalSelectEventArgs(CalSelect cal)
        {
            Cal = cal;
        }

        internal CalSelect Cal { get; }
    }

    /// <summary>
    /// Carries the Capnograph of one message.
    /// </summary>
    internal class CapnographEventArgs : EventArgs
    {
        internal CapnographEventArgs(Capnograph capno)
        {
            Capno = capno;
        }

        internal Capnograph Capno { get; }
    }

    /// <summary>
    /// Carries the ASLResp of one message.
    /// </summary>
    internal class ASLRespEventArgs : EventArgs
    {
        internal ASLRespEventArgs(json.ASLResp resp)
        {
            Resp = resp;
        }

        internal json.ASLResp Resp { get; }
    }

    /// <summary>
    /// Carries the ConfigData of one message.
    /// </summary>
    internal class ConfigDataEventArgs : EventArgs
    {
        internal ConfigDataEventArgs(ConfigData config)
        {
            Config = config;
        }

        internal ConfigData Config { get; }
    }

    /// <summary>
    /// Carries the ConfigDataRequest of one message.
    /// </summary>
    internal class ConfigDataRequestEventArgs : EventArgs
    {
        internal ConfigDataRequestEventArgs(ConfigDataRequest request)
        {
            Request = request;
        }

        internal ConfigDataRequest Request { get; }
    }

    /// <summary>
    /// Carries the TocoConfigDataRequest of one message.
    /// </summary>
    internal class TocoConfigRequestEventArgs : EventArgs
    {
        internal TocoConfigRequestEventArgs(TocoConfigDataRequest request)
        {
            Request = request;
        }

        internal TocoConfigDataRequest Request { get; }
    }

    /// <summary>
    /// Carries the TocoConfigData of one message.
    /// </summary>
    internal class TocoConfigEventArgs : EventArgs
    {
        internal TocoConfigEventArgs(TocoConfigData tocoConfData)
        {
            TocoConfData = tocoConfData;
        }

        internal TocoConfigData TocoConfData { get; }
    }

    /// <summary>
    /// Carries the SpO2Lvls of one message.
    /// </summary>
    internal class SpO2LvlsEventArgs : EventArgs
    {
        internal SpO2LvlsEventArgs(SpO2Lvls lvls)
        {
            Lvls = lvls;
        }

        internal SpO2Lvls Lvls { get; }
    }

    /// <summary>
    /// Carries the NIBPData of one message.
    /// </summary>
    internal class NIBPDataEventArgs : EventArgs
    {
        internal NIBPDataEventArgs(NIBPData nibpData)
        {
            NibpData = nibpData;
        }

        internal NIBPData NibpData { get; }
    }

    /// <summary>
    /// Carries the SavedState of one message.
    /// </summary>
    internal class SavedStateItemEventArgs : EventArgs
    {
        internal SavedStateItemEventArgs(SavedState savedStateItem)
        {
            SavedStateItem = savedStateItem;
        }

        internal SavedState SavedStateItem { get; }
    }

    /// <summary>
    /// Carries the SavedState of one message.
    /// </summary>
    internal class SavedStateAddEventArgs : EventArgs
    {
        internal SavedStateAddEventArgs(SavedState savedStateToAdd)
        {
            SavedStateToAdd = savedStateToAdd;
        }

        internal SavedState SavedStateToAdd { get; }
    }

    /// <summary>
    /// Carries the string of one message.
    /// </summary>
    internal class SavedStateRemoveEventArgs : EventArgs
    {
        internal SavedStateRemoveEventArgs(string savedStateToRemove)
        {
            SavedStateToRemove = savedStateToRemove;
        }

        internal string SavedStateToRemove { get; }
    }

    /// <summary>
    /// Carries the SavedStateSet of one message.
    /// </summary>
    internal class SavedStateSetEventArgs : EventArgs
    {
        internal SavedStateSetEventArgs(SavedStateSet savedStateToSet)
        {
            SavedStateToSet = savedStateToSet;
        }

        internal SavedStateSet SavedStateToSet { get; }
    }

    /// <summary>
    /// Carries the List<string> of one message.
    /// </summary>
    internal class SavedStateListReorderEventArgs : EventArgs
    {
        internal SavedStateListReorderEventArgs(List<string> listReorder)
        {
            ListReorder = listReorder;
        }

        internal List<string> ListReorder { get; }
    }

    /// <summary>
    /// Carries the DateTimeStamp of one message.
    /// </summary>
    internal class DateTimeStampEventArgs : EventArgs
    {
        internal DateTimeStampEventArgs(DateTimeStamp stamp)
        {
            Stamp = stamp;
        }

        internal DateTimeStamp Stamp { get; }
    }

    /// <summary>
    /// Carries the ModelConfiguration of one message.
    /// </summary>
    internal class ModelConfigEventArgs : EventArgs
    {
        internal ModelConfigEventArgs(ModelConfiguration config)
        {
            Config = config;
        }

        internal ModelConfiguration Config { get; }
    }

    /// <summary>
    /// Carries the CalType of one message.
    /// </summary>
    internal class CalListRequestEventArgs : EventArgs
    {
        internal CalListRequestEventArgs(CalType calibType)
        {
            CalibType = calibType;
        }

        internal CalType CalibType { get; }
    }

    /// <summary>
    /// One step of a new calibration: the value to set next (as the vitals or toco message that sets it), the
    /// number of points taken, and at the end the result.
    /// </summary>
    internal class NewCalEventArgs : EventArgs
    {
        internal NewCalEventArgs(CalType calibType, float calSetValue, int ptNum, bool calIsComplete, string msg)
        {
            CalibType = calibType;
            CalSetValue = (int)calSetValue;
            PtNum = ptNum;
            CalIsComplete = calIsComplete;
            Msg = msg;
        }

        internal CalType CalibType { get; }
        /// <summary>
        /// The value to set next; below 0 at the end (-2 when the calibration failed).
        /// </summary>
        internal int CalSetValue { get; }
        internal int PtNum { get; }
        internal bool CalIsComplete { get; }
        internal string Msg { get; }

        /// <summary>
        /// Vitals that put the set value on the channel being calibrated.
        /// </summary>
        internal VitalsData CalVitals
        {
            get
            {
                var vitals = new VitalsData();
                var value = CalSetValue;
                switch (CalibType)
                {
                    case CalType.SpO2: vitals.spO2Ratio = CalSetValue; break;
                    case CalType.CO2: vitals.co2FlowFactor = value; break;
                    case CalType.Temp: vitals.t1 = vitals.t2 = CalSetValue; break;
                    case CalType.ABPSys: vitals.sbp = value; break;
                    case CalType.ABPDia: vitals.dbp = value; break;
                    case CalType.PAPSys: vitals.sPAP = value; break;
                    case CalType.PAPDia: vitals.dPAP = value; break;
                    case CalType.CVP: vitals.CVP = value; break;
                    case CalType.ICP: vitals.AUXP = value; break;
                }
                return vitals;
            }
        }

        /// <summary>
        /// Toco that puts the set value on the toco channel.
        /// </summary>
        internal Toco CalToco => new Toco { OverVal = CalSetValue };
    }
}
