/*
 * Holds the unit's manual control state (vitals, overrides, ECG rhythm, capnogram shape, toco and
 * FHR) and turns each setter into a JSON message for the CommController. Setters go through
 * SendPart, which builds a fresh message with only one field set, makes the same change in the
 * held state, and hands the message to Send. Send passes it on only between Start and Stop.
 * SetState loads a whole saved state and sends every part, and the Curr* properties return copies
 * so callers can read where the unit stands. Service-setting and defib calls send one-off messages
 * and keep nothing.
 */
using System;
using System.Threading.Tasks;
using NLog;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Sets the unit's vitals, overrides, ECG, capnogram, toco, FHR and service settings. Each call keeps the
    /// value in the matching Curr* state and sends a message that carries only that value (every other field
    /// unset), while the controller is started.
    /// </summary>
    internal class ManualVitalsController
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The state before any call. The field is readonly, but the object itself is changed in
        /// place by every vitals setter. mbp is set here on its own and is never worked out from
        /// sbp and dbp.
        /// </summary>
        private readonly VitalsData currVitals = new VitalsData
        {
            hr = 80, spO2 = 98, rr = 12, sbp = 120, dbp = 80, mbp = 93, sPAP = 25, dPAP = 10, mPAP = 15, PCWP = 8, CVP = 5, AUXP = 10,
            ICPWaveType = (int)ICPWaveType.Normal, etCO2 = 35, t1 = 37.0, t2 = 37.0,
            abpZeroState = IBPZeroStateType.NotZeroing, papZeroState = IBPZeroStateType.NotZeroing,
            cvpZeroState = IBPZeroStateType.NotZeroing, auxZeroState = IBPZeroStateType.NotZeroing
        };
        /// <summary>
        /// Setters and SetState change this instance in place. The constructor then forces three of
        /// its overrides to On.
        /// </summary>
        private readonly VitalsOverride currOverrides = VitalsOverride.GetInstance(VitalsOverrideType.On, IBPZeroStateType.NotZeroing);
        /// <summary>
        /// compressionRate starts at 0, so no compressions are shown until SetECGCompressions is
        /// called with a positive rate.
        /// </summary>
        private readonly ECGAutoRhythm currECG = new ECGAutoRhythm
        {
            ecgAutoRhythm = ECGAutoRhythmType.Sinus, extraSystoleType = ECGExtraSystoleType.None, extraSystoleFreq = 0, compressionRate = 0
        };
        /// <summary>
        /// Not readonly, because SetState swaps in a copy of the saved FHR instead of changing
        /// fields one by one. The same holds for currToco.
        /// </summary>
        private Fhr currFhr = Fhr.DefaultFHR;
        private Toco currToco = Toco.DefaultToco;
        /// <summary>
        /// Stays false until Start. While false, Send drops every message and returns false, but
        /// SendPart still updates the held state.
        /// </summary>
        private bool started;

        internal ManualVitalsController(CommController commCont)
        {
            CommCont = commCont;
            // Nibp, FHR and PCWP overrides start On, whatever GetInstance left them at.
            currOverrides.nibpOverride = currOverrides.fhrOverride = currOverrides.pcwpOverride = VitalsOverrideType.On;
        }

        internal CommController CommCont { get; }

        /// <summary>
        /// Copies of the state last set; changing them changes nothing.
        /// </summary>
        internal VitalsData CurrVitals => currVitals.DeepCopy();
        internal VitalsOverride CurrOverrides => currOverrides.DeepCopy();
        internal ECGAutoRhythm CurrECG => currECG.DeepCopy();
        internal Fhr CurrFhr => currFhr.DeepCopy();
        internal Toco CurrToco => currToco.DeepCopy();
        internal CO2ShapeType CurrCO2Shape { get; private set; } = CO2ShapeType.Normal;
        /// <summary>
        /// Reads the live field without a DeepCopy, since an int can't be changed through the
        /// getter.
        /// </summary>
        internal int ECGCompressionRate => currECG.compressionRate;

        /// <summary>
        /// From Start to Stop the controller drives the unit.
        /// </summary>
        internal void Start()
        {
            // Nothing is resent here. Values set while stopped sit in the Curr* state until a
            // later setter, RefreshECG or SetState sends them.
            started = true;
        }

        internal void Stop()
        {
            started = false;
        }

        #region vitals
        /// <summary>
        /// For example, HeartRate(100) sends a VitalsData that has hr = 100 and every other field
        /// as a new VitalsData has it, and it also sets currVitals.hr to 100.
        /// </summary>
        internal Task<bool> HeartRate(int hr) => SendPart(currVitals, v => v.hr = hr);
        internal Task<bool> Spo2(int spO2) => SendPart(currVitals, v => v.spO2 = spO2);
        internal Task<bool> RespRate(int rr) => SendPart(currVitals, v => v.rr = rr);
        internal Task<bool> SysBP(int sbp) => SendPart(currVitals, v => v.sbp = sbp);
        internal Task<bool> DiaBP(int dbp) => SendPart(currVitals, v => v.dbp = dbp);
        internal Task<bool> MeanBP(int mbp) => SendPart(currVitals, v => v.mbp = mbp);
        internal Task<bool> SysPAP(int sPAP) => SendPart(currVitals, v => v.sPAP = sPAP);
        internal Task<bool> DiaPAP(int dPAP) => SendPart(currVitals, v => v.dPAP = dPAP);
        internal Task<bool> PulmCapWP(int pcwp) => SendPart(currVitals, v => v.PCWP = pcwp);
        internal Task<bool> CentralVP(int cvp) => SendPart(currVitals, v => v.CVP = cvp);
        /// <summary>
        /// The intracranial pressure value is written into the AUXP field.
        /// </summary>
        internal Task<bool> IntracranialP(int icp) => SendPart(currVitals, v => v.AUXP = icp);
        internal Task<bool> IntracranialPWaveType(ICPWaveType type) => SendPart(currVitals, v => v.ICPWaveType = (int)type);
        internal Task<bool> EndTidalCO2(int etCO2) => SendPart(currVitals, v => v.etCO2 = etCO2);

        /// <summary>
        /// Only CmdType.T2 selects the second probe. Any other CmdType writes t1.
        /// </summary>
        internal Task<bool> Temperature(double temperature, CmdType probe) =>
            SendPart(currVitals, v => { if (probe == CmdType.T2) v.t2 = temperature; else v.t1 = temperature; });
        #endregion

        #region overrides
        /// <summary>
        /// SetIBPZeroState runs twice: once on the fresh message and once on currOverrides.
        /// </summary>
        internal Task<bool> ZeroABP(bool zeroing) => SendPart(currOverrides, o => o.SetIBPZeroState(IBPType.ABP, zeroing));
        internal Task<bool> ZeroPAP(bool zeroing) => SendPart(currOverrides, o => o.SetIBPZeroState(IBPType.PAP, zeroing));
        internal Task<bool> ZeroCVP(bool zeroing) => SendPart(currOverrides, o => o.SetIBPZeroState(IBPType.CVP, zeroing));
        internal Task<bool> ZeroICP(bool zeroing) => SendPart(currOverrides, o => o.SetIBPZeroState(IBPType.ICP, zeroing));
        internal Task<bool> NIBPOverride(VitalsOverrideType type) => SendPart(currOverrides, o => o.nibpOverride = type);
        internal Task<bool> OverrideECGState(VitalsOverrideType type) => SendPart(currOverrides, o => o.ecgOverride = type);
        internal Task<bool> OverrideSpO2ProbeState(VitalsOverrideType type) => SendPart(currOverrides, o => o.spo2Override = type);
        internal Task<bool> CO2Override(VitalsOverrideType type) => SendPart(currOverrides, o => o.co2Override = type);
        internal Task<bool> SetPCWPOverride(VitalsOverrideType type) => SendPart(currOverrides, o => o.pcwpOverride = type);

        /// <summary>
        /// As with Temperature, any probe other than T2 sets temp1Override.
        /// </summary>
        internal Task<bool> TemperatureOverride(VitalsOverrideType type, CmdType probe) =>
            SendPart(currOverrides, o => { if (probe == CmdType.T2) o.temp2Override = type; else o.temp1Override = type; });
        #endregion

        #region ECG
        internal Task<bool> ECGRhythm(ECGAutoRhythmType rhythm) => SendPart(currECG, e => e.ecgAutoRhythm = rhythm);

        /// <summary>
        /// Type and frequency change together in one message, so the unit never gets one without
        /// the other.
        /// </summary>
        internal Task<bool> ECGExtraSystole(ECGExtraSystoleType type, int freq) =>
            SendPart(currECG, e => { e.extraSystoleType = type; e.extraSystoleFreq = freq; });

        /// <summary>
        /// Chest compressions shown on the ECG at that rate; 0 or less stops them.
        /// </summary>
        internal Task<bool> SetECGCompressions(int rate) => SendPart(currECG, e => e.compressionRate = rate);

        /// <summary>
        /// Sends the whole current ECG again.
        /// </summary>
        internal Task<bool> RefreshECG() => Send(currECG.DeepCopy());

        /// <summary>
        /// A one-off event: no ECG state changes and nothing is kept.
        /// </summary>
        internal Task<bool> Defib() => Send(new ECGDefib());
        #endregion

        #region CO2, toco and FHR
        internal Task<bool> UpdateCO2Shape(CO2ShapeType shape)
        {
            // Set before Send, so the shape is kept even when the controller is stopped and
            // nothing goes out.
            CurrCO2Shape = shape;
            return Send(new Capnograph { co2Shape = shape });
        }

        internal Task<bool> SetTocoMaxHt(int height) => SendPart(currToco, t => t.AutoMaxHt = height);
        internal Task<bool> SetTocoContractionDurSecs(int secs) => SendPart(currToco, t => t.AutoContrDur = secs);
        internal Task<bool> SetTocoBetweenContractionDurSecs(int secs) => SendPart(currToco, t => t.AutoBetDur = secs);
        internal Task<bool> SetTocoOverrideMmHg(int mmHg) => SendPart(currToco, t => t.OverMmhg = mmHg);
        internal Task<bool> SetTocoRawVal(int raw) => SendPart(currToco, t => t.OverVal = raw);
        internal Task<bool> SetFhrAuto(int fhr) => SendPart(currFhr, f => f.fhrAuto = fhr);
        internal Task<bool> SetFhrOverride(int fhr) => SendPart(currFhr, f => f.fhrOverride = fhr);

        /// <summary>
        /// The variability at that position of the screen's list.
        /// </summary>
        internal Task<bool> UpdateFHRDecel(int index) => SendPart(currFhr, f => f.fhrVar = (AutoFHRVarType)index);
        #endregion

        #region service settings
        /// <summary>
        /// The service settings are not kept. Each call sends a new ConfigDataRequest with just its
        /// one field set, and RequestConfigData sends one with no field set.
        /// </summary>
        internal Task<bool> RequestConfigData() => Send(new ConfigDataRequest());
        internal Task<bool> SetSpO2AutoOffThresh(int value) => Send(new ConfigDataRequest { SpO2AutoThresh = value });
        internal Task<bool> SetSpO2SearchCntThresh(int value) => Send(new ConfigDataRequest { spO2SearchCntThresh = value });
        internal Task<bool> SetSpO2StableCntThresh(int value) => Send(new ConfigDataRequest { spO2StableCntThresh = value });
        internal Task<bool> SetSpO2FilterAlpha(double value) => Send(new ConfigDataRequest { spO2FilterAlpha = value });
        internal Task<bool> SetT1Offset(double value) => Send(new ConfigDataRequest { t1Off = value });
        internal Task<bool> SetT2Offset(double value) => Send(new ConfigDataRequest { t2Off = value });
        internal Task<bool> SetNIBPOffset(int value) => Send(new ConfigDataRequest { nbpOffset = value });
        internal Task<bool> SetNIBPServoBase(int value) => Send(new ConfigDataRequest { defServoPos = value });
        internal Task<bool> SetNIBP_PulseHt(int value) => Send(new ConfigDataRequest { nbpPulseHt = value });
        internal Task<bool> SetNIBP_Rsys(int value) => Send(new ConfigDataRequest { nbpRs = value });
        internal Task<bool> SetNIBP_Rdia(int value) => Send(new ConfigDataRequest { nbpRd = value });
        internal Task<bool> SetCO2BaselineZero(int value) => Send(new ConfigDataRequest { co2ZeroBase = value });
        internal Task<bool> SetCO2AirflowBaseline(int value) => Send(new ConfigDataRequest { co2AirflowBase = value });
        /// <summary>
        /// A flag value of 1 asks the unit to take the action once, not to store a setting.
        /// </summary>
        internal Task<bool> CalcAirZero() => Send(new ConfigDataRequest { calcCo2AirZero = 1 });
        internal Task<bool> SetIBPPotConfigMode() => Send(new ConfigDataRequest { configIBPPot = 1 });
        internal Task<bool> ResetSpO2GainSearch() => Send(new ResetSpO2Request());
        internal Task<bool> SetTocoMinCalHt(int value) => Send(new TocoConfigData { tocoCalMin = value });
        internal Task<bool> SetTocoMaxCalHt(int value) => Send(new TocoConfigData { tocoCalMax = value });
        #endregion

        /// <summary>
        /// Makes a saved state current and sends all of it.
        /// </summary>
        internal async Task<bool> SetState(SavedState state)
        {
            // Working on copies means the later sends and field copies never change the caller's
            // SavedState.
            var vitals = state.vitalsData.DeepCopy();
            var overrides = state.vitalsOverride.DeepCopy();
            // Only the saved fields that differ from a newly built instance overwrite the current
            // state. A saved value equal to the new-instance value leaves the current value in
            // place.
            CopySetFields(vitals, currVitals);
            CopySetFields(overrides, currOverrides);
            // Only these three ECG fields are taken, so the current compression rate carries over
            // into the new state.
            currECG.ecgAutoRhythm = state.ecg.ecgAutoRhythm;
            currECG.extraSystoleType = state.ecg.extraSystoleType;
            currECG.extraSystoleFreq = state.ecg.extraSystoleFreq;
            currToco = state.toco.DeepCopy();
            currFhr = state.fhr.DeepCopy();
            CurrCO2Shape = state.capno.co2Shape;
            // Single & runs all six sends in order even after one fails. The result is true only
            // when every send returned true. The full saved vitals copy is sent, not the merged
            // currVitals.
            return await Send(vitals) & await Send(overrides) & await Send(state.ecg.DeepCopy())
                & await Send(state.capno.DeepCopy()) & await Send(state.toco.DeepCopy()) & await Send(state.fhr.DeepCopy());
        }

        /// <summary>
        /// Sets the value in the current state and sends it alone in a new message.
        /// </summary>
        private Task<bool> SendPart<T>(T current, Action<T> set) where T : new()
        {
            // A new T holds only the field that set writes, so the unit receives just that change.
            var message = new T();
            set(message);
            set(current);
            // The held state has already changed, so a send that is dropped or fails still leaves
            // the new value in the Curr* state.
            return Send(message);
        }

        private Task<bool> Send<T>(T message)
        {
            // A null CommCont counts as not connected, so a null passed to the constructor never
            // throws here.
            if (!started || CommCont == null)
            {
                logger.Info("Not sending {0}: the vitals controller is stopped.", typeof(T).Name);
                return Task.FromResult(false);
            }
            // The bool comes from the CommController and reflects its send, not whether the unit
            // applied the value.
            return CommCont.SetupAndSendJSONMessage(message);
        }

        /// <summary>
        /// Copies the fields of a partial message that are set (differ from a new message) into the target.
        /// </summary>
        private static void CopySetFields<T>(T from, T to) where T : new()
        {
            var unset = new T();
            // Only instance fields that are not public are compared and copied. Public fields of
            // the target are left untouched.
            foreach (var field in typeof(T).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
            {
                var value = field.GetValue(from);
                // object.Equals compares boxed values, including nulls, so a field counts as set
                // only when its value really differs from the fresh instance.
                if (!Equals(value, field.GetValue(unset)))
                {
                    field.SetValue(to, value);
                }
            }
        }
    }
}
