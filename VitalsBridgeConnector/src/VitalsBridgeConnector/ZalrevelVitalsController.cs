/*
 * Bridges a connected patient simulator to the vitals output. InitializeParameters looks up the
 * parameter handles once, and Start then attaches value-changed handlers that push changes into
 * ManualVitalsController while the active flag is set. An 80 ms parameter timer pumps simulator
 * data under a lock and keeps the running clock. It also detects CPR from the compression rate,
 * cuts long pauses short, and decides whether ZalrevelWavesController should stream; a 1 s timer
 * feeds it the simulator's sample lists. A slower refresh timer resends the main vitals.
 * Lung-position values from a user-defined variable drive an ASLCo2Model whose events go out as
 * JSON, and an optional internal mode writes synthetic lung positions into that variable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using LordaLor;
using LordaLor.Scenario;
using VitalsBridge3.VitalsBridgeCommon;
using VitalsBridge3.VitalsBridgeCommon.json;
using VitalsBridgeConnector.model;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Holds the simulator session for the bridge: the parameter handles, the three timers and the
    /// wave controller all live here. The active flag gates nearly every outgoing update, so Stop
    /// can silence output without detaching anything.
    /// </summary>
    public class ZalrevelVitalsController
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Last respiratory rate sent to the monitor. The -999 only marks that nothing has been
        /// sent yet, so for any real rate the first comparison in the rate handlers differs and the
        /// rate is forwarded.
        /// </summary>
        private int currRR = -999;

        /// <summary>
        /// Set to null by Dispose; after that the controller can no longer reach the simulator.
        /// </summary>
        private IManikin zalrevelSimInterface;
        private readonly ManualVitalsController vbVitalsCont;

        /// <summary>
        /// Numeric model values. Each is assigned in InitializeParameters and read through .Value
        /// whenever a handler, timer or summary needs the current number.
        /// </summary>
        private IParameterModelDouble spO2Var, heartRateVar, respRateVar,
                                    sapVar, dapVar, sPAPVar, dPAPVar, pcwpVar, 
                                    cvpVar, icpVar;
        private IParameterModelDouble tperiVar, tbloodVar;
        private IParameterModelDouble etCO2Var;
        /// <summary>
        /// The three monitor…Flatline values count as on when non-zero, while co2FlatlineVar is
        /// tested for exactly 0. cprRateVar is the live compression rate, and spo2AttachVar counts
        /// as attached when above zero.
        /// </summary>
        private IParameterAppValue<int> abpFlatlineZalrevel, cvpFlatline, papFlatline, co2FlatlineVar, co2ShapeVar, spo2AttachVar, cprRateVar;
        /// <summary>
        /// Sample lists pulled once per waves tick and copied with ToList before they are handed to
        /// the wave controller.
        /// </summary>
        private IParameterAppTimeList<int> abpWaveVar, papWaveVar, cvpWaveVar, pcwpWaveVar, ecgWaveVar, co2WaveVar;
        private IParameterModelEnum ecgRhythmVar;
        private IParameterAppEnum<ExtraSystoleEnum> ecgExtraSystoleVar;
        private IParameterAppValue<int> ecgExtraSystoleFreqVar;
        private IParameterAppEventBool simPausedVar, simStartVar, ecgAttachVar, co2AttachVar;
        /// <summary>
        /// The temperature probes count as attached when above zero. awRRVar is looked up only when
        /// LLEAP6pt7OrGreater is set and otherwise stays null.
        /// </summary>
        private IParameterAppValue<int> tperiAttachVar, tbloodAttachVar, fhrVar, awRRVar;
        private IParameterAppValue<double> tocoVar;

        /// <summary>
        /// Created lazily by ASLUserDefVar1EventHandler on the first usable lung-position value.
        /// The parameter timer disposes it and sets it back to null once it reports that it is no
        /// longer started.
        /// </summary>
        private ASLCo2Model aslRespTracker;
        /// <summary>
        /// Bound by name to the simulator's user-defined variables in InitializeParameters and
        /// cleared to null by UnsubscribeZalrevelParameters.
        /// </summary>
        private IUserDefinedVariableString ASLUserDefVar1Value, ASLUserDefVar1Units;

        /// <summary>
        /// Last rhythm code read from ecgRhythmVar; -1 means none has been read yet. The parameter
        /// timer sets it to -99 when CPR ends, so the comparison in UpdateAllValues differs and
        /// EcgRhythmEventHandler runs again.
        /// </summary>
        private int ecgRhythmCode = -1;
        private string ecgRhythmDesc = string.Empty;

        internal delegate void ZalrevelSimDisconnectedEventHandler(Object sender);

        /// <summary>
        /// Raised from the parameter timer once per loss of connection. simDisconnectEventFired
        /// suppresses repeats until a connected tick clears it.
        /// </summary>
        internal event ZalrevelSimDisconnectedEventHandler ZalrevelSimDisconnectEvent;

        internal delegate void ZalrevelSimPausedEventHandler(object sender, ZalrevelSimPausedEventArgs e);

        /// <summary>
        /// Raised by UpdateAllValues and SimPausedEventHandler with the simulator's current pause
        /// flag.
        /// </summary>
        internal event ZalrevelSimPausedEventHandler ZalrevelSimPausedEvent;

        /// <summary>
        /// Created in the constructor and kept for the controller's lifetime. SetWavesToSend
        /// decides which waves are streamed, and Start/Stop decide whether streaming runs.
        /// </summary>
        private readonly ZalrevelWavesController wavesCont;

        /// <summary>
        /// All three are System.Timers.Timer, so Elapsed runs on thread-pool threads and ticks can
        /// overlap; locker serialises the parts that touch the simulator interface.
        /// </summary>
        private Timer parameterUpdateTimer, wavesTimer, refreshValsTimer;

        /// <summary>
        /// 80 ms per parameter tick and 1 s per waves tick. 300000 ms is five minutes of continuous
        /// pause; the first tick past it is the 3751st paused tick (3751 × 80 = 300080).
        /// </summary>
        private const int PARAMETER_TIMER_INTERVAL_MS = 80, WAVES_TIMER_INTERVAL_MS = 1000, SIM_PAUSE_INTERVAL_MS = 300000;

        /// <summary>
        /// Set on the tick that briefly starts a long-paused simulation. The next tick that reads
        /// the sim as unpaused triggers pause again and clears it.
        /// </summary>
        private bool unpauseAndRepause = false;

        private DateTime startTime;

        /// <summary>
        /// Wall-clock milliseconds since startTime, recomputed on each parameter tick; Start resets
        /// both. It sets the sine phase of the ASL simulation, timestamps lung positions, and tells
        /// the refresh timer when to slow down after 6000 ms.
        /// </summary>
        private ulong runningTimeMS = 0;

        /// <summary>
        /// Taken by ParameterTimerHandler around ProcessDataFromServer, by UpdateAllValues, and by
        /// ASLUserDefVar1EventHandler.
        /// </summary>
        private readonly object locker = new object();

        /// <summary>
        /// cprActive turns on when the compression rate rises above 10 and off when it falls to 10
        /// or below. icpZero remembers that ICP was reported as zeroed, so it is un-zeroed only
        /// once.
        /// </summary>
        private bool cprActive = false, icpZero = false;

        /// <summary>
        /// Milliseconds since the compression rate last changed. It grows by 80 each parameter tick
        /// and is reset to 0 by CPRRateChangedEventHandler; starting it at 1000 leaves 2500 ms
        /// before the stuck-rate check can fire.
        /// </summary>
        private uint cprRateNotChangedMS = 0;

        /// <summary>
        /// Paused time, accumulated at 80 ms per paused tick. It is cleared on the first unpaused
        /// tick and when the sim is re-paused.
        /// </summary>
        private uint simPausedTimeMS = 0;

        /// <summary>
        /// Latches so the disconnect event is raised once per outage. active gates handler output;
        /// nibpDisabled records whether a low battery has forced NIBP off; ventStatus is rebuilt by
        /// VentilationStatus.
        /// </summary>
        private bool simDisconnectEventFired = false;
        /// <summary>
        /// Set when the version text starts with one of the listed prefixes; nothing in this class
        /// clears it once it is true.
        /// </summary>
        private bool LLEAP6pt7OrGreater = false;
        private bool nibpDisabled = false;
        private bool active = false;
        private string ventStatus = string.Empty;

        // ASL lung position simulation state (drives the ASLUserDefVar1Value user-defined variable):
        //      - None:   no simulated lung position
        //      - Active: sine wave between 0 and 500, one period per breath at the simulator's RR
        //      - Noise:  random values between 150 and 153
        private enum AslSimStateType : int
        {
            None = 0,
            Active = 1,
            Noise = 2
        }

        /// <summary>
        /// Advanced by IncrementASLStatus. Any value other than None makes the parameter timer call
        /// CheckASLSimState.
        /// </summary>
        private AslSimStateType aslSimState = AslSimStateType.None;

        // Bool used to toggle between displaying CO2 from Zalrevel sim and calculated CO2 from
        // respiratory rate and fill tidal volume (using Zalrevel LLEAP API).
        private bool co2WaveSendEnabled = false;

        //  PCWP Override
        private bool pcwpWaveSendEnabled = false;

        /// <summary>
        /// The three timers are created stopped. Start starts the parameter and refresh timers,
        /// while the waves timer is started only by ConfigureWavesController or
        /// SimPausedEventHandler. The refresh timer begins at 1200 ms and is slowed later by its
        /// own handler.
        /// </summary>
        internal ZalrevelVitalsController(IManikin zalrevelSimInterface, CommController commCont, ManualVitalsController vitalsCont)
        {
            this.zalrevelSimInterface = zalrevelSimInterface;
            vbVitalsCont = vitalsCont;

            wavesCont = new ZalrevelWavesController(commCont);

            parameterUpdateTimer = new Timer() { Interval = PARAMETER_TIMER_INTERVAL_MS };
            parameterUpdateTimer.Elapsed += ParameterTimerHandler;
            parameterUpdateTimer.Stop();

            wavesTimer = new Timer() { Interval = WAVES_TIMER_INTERVAL_MS };
            wavesTimer.Elapsed += WavesTimerHandler;
            wavesTimer.Stop();

            refreshValsTimer = new Timer() { Interval = 1200 };
            refreshValsTimer.Elapsed += RefreshValsTimerHandler;

            refreshValsTimer.Stop();

            // Set again in Start, so runningTimeMS counts from the start of streaming rather than
            // from construction.
            startTime = DateTime.Now;
        }
        /// <summary>
        /// The sim must be connected. Every parameter is looked up here, before
        /// SubscribeZalrevelParameters attaches handlers to them.
        /// </summary>
        internal void InitializeParameters()
        {
            // Fails fast with ManikinException before any lookup is attempted.
            if (!zalrevelSimInterface.IsConnected)
            {
                throw new ManikinException("Zalrevel simulation interface is not connected to any simulators.");
            }

            try
            {                                                 
                // Determine LLEAP version
                string lleapVer = zalrevelSimInterface.GetVersion();
                logger.Info("LLEAP version {0}", lleapVer);

                if (lleapVer.StartsWith("9.6.7") || lleapVer.StartsWith("9.6.8") || lleapVer.StartsWith("9.6.9") || lleapVer.StartsWith("9.7") )
                {
                    LLEAP6pt7OrGreater = true;
                }

                //STATES
                logger.Info("Init Pause and Start");
                // Both pause handles are needed: simPausedVar is read as the pause state and
                // triggered to re-pause, and simStartVar is triggered to resume.
                simPausedVar = zalrevelSimInterface.GetParameterAppEventBool("Pause Simulation");
                simStartVar = zalrevelSimInterface.GetParameterAppEventBool("Start Simulation");

                /* ECG */
                logger.Info("Init ecg rhythm");
                ecgRhythmVar = zalrevelSimInterface.GetParameterModelEnum("ecg");

                logger.Info("Init extrasystole");
                // Typed enum parameter. GetExtraSystoleType reads its nested Value and maps it to
                // the bridge's enum.
                ecgExtraSystoleVar = zalrevelSimInterface.GetParameterAppEnum<LordaLor.Scenario.ExtraSystoleEnum>("Zalrevel.Response.Ecg.Extrasystole");

                logger.Info("Init extrasystole freq");
                ecgExtraSystoleFreqVar = zalrevelSimInterface.GetParameterAppValue<int>("Zalrevel.Response.Ecg.ExtrasystoleFrequency");

                logger.Info("Init ecg attach");
                ecgAttachVar = zalrevelSimInterface.GetParameterAppEventBool("Attach 3-lead ECG");

                logger.Info("Init compression");
                // Writing 0 keeps a rate left over from an earlier session from reading as active
                // CPR. With cprActive false, the parameter timer then waits for a rate above 10.
                cprRateVar = zalrevelSimInterface.GetParameterAppValue<int>("Realtime compression rate");
                cprRateVar.Value = 0;

                cprActive = false;
                cprRateNotChangedMS = 1000;

                /* BP */
                logger.Info("Init sys bp");
                sapVar = zalrevelSimInterface.GetParameterModelDouble("SAP");

                logger.Info("Init dia bp");
                dapVar = zalrevelSimInterface.GetParameterModelDouble("DAP");

                logger.Info("Init sys pap");
                sPAPVar = zalrevelSimInterface.GetParameterModelDouble("PAPSystolic");

                logger.Info("Init dia pap");
                dPAPVar = zalrevelSimInterface.GetParameterModelDouble("PAPDiastolic");

                logger.Info("Init pcwp");
                pcwpVar = zalrevelSimInterface.GetParameterModelDouble("PCWP");

                logger.Info("Init cvp");
                cvpVar = zalrevelSimInterface.GetParameterModelDouble("CVP");

                logger.Info("Init icp");
                icpVar = zalrevelSimInterface.GetParameterModelDouble("ICP");

                /* SpO2 */
                logger.Info("Init spO2");
                spO2Var = zalrevelSimInterface.GetParameterModelDouble("SaO2");

                /* Temps */
                logger.Info("Init peri temp");
                tperiVar = zalrevelSimInterface.GetParameterModelDouble("peripheralTemperature");

                logger.Info("Init peri temp attached");
                tperiAttachVar = zalrevelSimInterface.GetParameterAppValue<int>("tperiOn");

                logger.Info("Init blood temp");
                tbloodVar = zalrevelSimInterface.GetParameterModelDouble("temperature");

                logger.Info("Init blood temp attached");
                tbloodAttachVar = zalrevelSimInterface.GetParameterAppValue<int>("tbloodOn");

                /* Resp */
                // heart
                logger.Info("Init heart rate");
                heartRateVar = zalrevelSimInterface.GetParameterModelDouble("heartRate");

                // If LLEAP 6.7+, then use the apnea-watch RR.
                if (LLEAP6pt7OrGreater)
                {
                    // awRRVar is fetched only under this flag. GetRR and
                    // UnsubscribeZalrevelParameters test it for null, and
                    // SubscribeZalrevelParameters attaches to it only under the same flag.
                    logger.Info("Init awRR");
                    awRRVar = zalrevelSimInterface.GetParameterAppValue<int>("Zalrevel.Response.Respiration.awRR_BreathsPerMinute");
                }

                logger.Info("Init resp rate");
                respRateVar = zalrevelSimInterface.GetParameterModelDouble("RespiratoryRate");

                logger.Info("Init etCO2");
                // Values from this handle are multiplied by 733 before they are sent as end-tidal
                // CO2.
                etCO2Var = zalrevelSimInterface.GetParameterModelDouble("FeEndCO2");
                logger.Info("Init co2 shape");
                // GetCurrCO2ShapeType maps this percentage: exactly 100 is severe, exactly 50 is
                // moderate, and anything else is normal.
                co2ShapeVar = zalrevelSimInterface.GetParameterAppValue<int>("Zalrevel.Response.etCO2.ExpirationSlope_Percent");
                
                logger.Info("Init co2 attach");
                co2AttachVar = zalrevelSimInterface.GetParameterAppEventBool("Attach capnometer");
                
                logger.Info("Init co2 flatline");
                co2FlatlineVar = zalrevelSimInterface.GetParameterAppValue<int>("monitorCo2Flatline");

                logger.Info("Init toco");
                // Toco pressure arrives as a double; TocoVarEventHandler rounds it to a whole mmHg
                // value.
                tocoVar = zalrevelSimInterface.GetParameterAppValue<double>("Zalrevel.Response.CTG.UA.Pressure");

                //fetal heart rate
                logger.Info("Init fhr");
                fhrVar = zalrevelSimInterface.GetParameterAppValue<int>("Zalrevel.Response.CTG.FHR.Rate");

                /* Waveform Flatline Buttons */
                logger.Info("Init abp flatline");
                abpFlatlineZalrevel = zalrevelSimInterface.GetParameterAppValue<int>("monitorAbpFlatline");

                logger.Info("Init cvp flatline");
                cvpFlatline = zalrevelSimInterface.GetParameterAppValue<int>("monitorCvpFlatline");

                logger.Info("Init pap flatline");
                papFlatline = zalrevelSimInterface.GetParameterAppValue<int>("monitorPapFlatline");

                /* SpO2 */
                logger.Info("Init spo2 attach");
                // An integer rather than a bool like the other attach handles; above 0 counts as
                // attached.
                spo2AttachVar = zalrevelSimInterface.GetParameterAppValue<int>("PulseOximeter");

                /* Waves------------------------- */

                // Ecg
                logger.Info("Init ecg wave");
                ecgWaveVar = zalrevelSimInterface.GetParameterAppTimeList<int>("EcgTimeList");           

                // Abp
                logger.Info("Init abp wave");
                abpWaveVar = zalrevelSimInterface.GetParameterAppTimeList<int>("AbpTimeList");

                logger.Info("Init pap wave");
                papWaveVar = zalrevelSimInterface.GetParameterAppTimeList<int>("PapTimeList");

                logger.Info("Init cvp wave");
                cvpWaveVar = zalrevelSimInterface.GetParameterAppTimeList<int>("CvpTimeList");

                logger.Info("Init co2 wave");
                co2WaveVar = zalrevelSimInterface.GetParameterAppTimeList<int>("CO2TimeList");

                //pcwp
                logger.Info("Init pcwp wave");

                // Housekeeping on pcwp wave in case it was initialized and then removed from a scenario.
                pcwpWaveVar = null;
                // Because the field is cleared first, a lookup that throws leaves it null rather
                // than holding a handle from an earlier scenario.
                pcwpWaveVar = zalrevelSimInterface.GetParameterAppTimeList<int>("WpTimeList");

                // Initialize ASL simulator-driven user-defined variables (monitor for existance before reinitializing).
                List<IUserDefinedVariable> currUsrVars = zalrevelSimInterface.GetUserDefinedVariables();
                // Reuses variables that already exist on the simulator, matched by exact name. The
                // as-cast gives null when a match is not a string variable, and that null sends
                // the code below to add a new one.
                foreach (IUserDefinedVariable udVar in currUsrVars)
                {
                    if (udVar.Name == "ASLUserDefVar1Value")
                    {
                        ASLUserDefVar1Value = udVar as IUserDefinedVariableString;
                        logger.Info("ASLUserDefVar1Value already defined.");
                    }

                    if (udVar.Name == "ASLUserDefVar1Units")
                    {
                        ASLUserDefVar1Units = udVar as IUserDefinedVariableString;
                        logger.Info("ASLUserDefVar1Units already defined.");
                    }
                }

                if (ASLUserDefVar1Value == null)
                {
                    logger.Info("Configuring ASLUserDefVar1Value");
                    // Created with "n/a" as its value. ASLUserDefVar1EventHandler ignores that
                    // text, so the ASL model does not start until some other value is written.
                    ASLUserDefVar1Value = zalrevelSimInterface.AddUserDefinedVariable("ASLUserDefVar1Value", "n/a");
                }

                if (ASLUserDefVar1Units == null)
                {
                    logger.Info("Configuring ASLUserDefVar1Units");
                    ASLUserDefVar1Units = zalrevelSimInterface.AddUserDefinedVariable("ASLUserDefVar1Units", "units");
                }

                logger.Info("Zalrevel parameters initialized.");
            }
            catch (ManikinException me)
            {
                throw me;
            }
        }
        /// <summary>
        /// Order matters here. active is set first because every handler called below returns early
        /// while it is false. Handlers are attached before the current states are pushed, so a
        /// change that lands in between is still delivered. Errors are logged and swallowed,
        /// leaving active set.
        /// </summary>
        internal void Start()
        {
            try
            {
                active = true;
                logger.Info("Starting Zalrevel Vitals Controller...");

                SubscribeZalrevelParameters();

                // NIBP is forced on at start; BatteryLvlCheck can later force it off while the
                // battery is low.
                vbVitalsCont.NIBPOverride(VitalsOverrideType.On);

                // Handlers are called directly with null event args to push each sensor's current
                // attach or flatline state, because no change event arrives for values that are
                // already set.
                EcgAttachEventHandler(this, null);
                AbpFlatlineEventHandler(this, null);
                PapFlatlineEventHandler(this, null);
                CvpFlatlineEventHandler(this, null);

                Co2AttachEventHandler(this, null);
                Co2FlatlineEventHandler(this, null);

                SpO2AttachEventHandler(this, null);
                TbloodAttachEventHandler(this, null);
                TperiAttachEventHandler(this, null);

                UpdateAllValues();

                //Set Waves
                UseZalrevelCO2Wave = Settings.UseZalrevelCO2Waveform;

                // Sends the rate once up front. After this, only the two rate handlers resend it,
                // and only when the GetRR result changes.
                currRR = GetRR();
                vbVitalsCont.RespRate(currRR);

                parameterUpdateTimer.Start();

                refreshValsTimer.Start();

                // The pause and running counters restart with each Start.
                startTime = DateTime.Now;
                runningTimeMS = 0;
                simPausedTimeMS = 0;

                logger.Info("...done.");
            }
            catch (Exception e)
            {
                logger.Warn("Error starting Zalrevel Vitals Controller: {0}", e.Message);
            }
        }

        /// <summary>
        /// Clearing active silences the value handlers and UpdateAllValues, and stops wave
        /// streaming on the next parameter tick. Timers and subscriptions survive unless
        /// StopAllParameterTimers is true; without it the parameter timer keeps pumping simulator
        /// data.
        /// </summary>
        internal void Stop(bool StopAllParameterTimers = false)
        {
            active = false;

            if (StopAllParameterTimers)
            {
                if (parameterUpdateTimer != null)
                {
                    logger.Info("Stopping parameter update timer");
                    parameterUpdateTimer.Stop();
                }

                if (wavesTimer != null)
                {
                    logger.Info("Stopping waves timer");
                    wavesTimer.Stop();
                }

                if (wavesCont != null)
                {
                    logger.Info("Stopping waves controller");
                    wavesCont.Stop();
                }

                if (refreshValsTimer != null)
                {
                    logger.Info("Stopping refresh vitals timer");
                    refreshValsTimer.Stop();
                }

                if (aslRespTracker != null)
                {
                    logger.Info("Stopping ASL Respiration tracker");
                    aslRespTracker.Stop();
                }

                logger.Info("Unsubscribing from parameters");
                // Unsubscribing clears parametersSubscribed, so a later Start attaches the
                // handlers again.
                UnsubscribeZalrevelParameters();
            }
            logger.Info("ZalrevelVitalsController is Stopped.");
        }

        /// <summary>
        /// Guards against attaching the handlers twice, which would make each simulator change
        /// invoke its handler twice.
        /// </summary>
        private bool parametersSubscribed = false;
        /// <summary>
        /// Runs only once until UnsubscribeZalrevelParameters clears parametersSubscribed. The sim
        /// must be connected.
        /// </summary>
        private void SubscribeZalrevelParameters()
        {
            if (!parametersSubscribed)
            {
                if (!zalrevelSimInterface.IsConnected)
                {
                    throw new ManikinException("Zalrevel simulation interface is not connected to any simulators.");
                }

                try
                {                    
                    // Determine LLEAP version
                    string lleapVer = zalrevelSimInterface.GetVersion();
                    // Same prefix test as InitializeParameters without the "9.7" prefix. It can
                    // only set the flag, never clear one already set.
                    if (lleapVer.StartsWith("9.6.7") || lleapVer.StartsWith("9.6.8") || lleapVer.StartsWith("9.6.9"))
                    {
                        LLEAP6pt7OrGreater = true;
                    }

                    /* SIM STATE */
                    simPausedVar.ValueChanged += SimPausedEventHandler;

                    /* ECG */
                    ecgRhythmVar.ValueChanged += EcgRhythmEventHandler;
                    ecgExtraSystoleVar.ValueChanged += EcgExtraSystoleEventHandler;
                    ecgExtraSystoleFreqVar.ValueChanged += EcgExtraSystoleFreqEventHandler;
                    ecgAttachVar.ValueChanged += EcgAttachEventHandler;

                    // cprRateVar and sapVar are looked up again here, replacing the handles from
                    // InitializeParameters before handlers are attached. The rate is zeroed again
                    // for the same reason as during initialisation.
                    cprRateVar = zalrevelSimInterface.GetParameterAppValue<int>("Realtime compression rate");
                    cprRateVar.Value = 0;
                    cprRateVar.ValueChanged += CPRRateChangedEventHandler;
                    cprActive = false;
                    cprRateNotChangedMS = 1000;

                    /* ARTERIAL BP*/
                    sapVar = zalrevelSimInterface.GetParameterModelDouble("SAP");
                    // Systolic and diastolic changes share one handler, which sends both values
                    // each time; the PAP pair below works the same way.
                    sapVar.ValueChanged += NpbUpdateEventHandler;
                    dapVar.ValueChanged += NpbUpdateEventHandler;

                    /* PAP BP*/
                    sPAPVar.ValueChanged += PapUpdateEventHandler;
                    dPAPVar.ValueChanged += PapUpdateEventHandler;

                    /* CVP */
                    cvpVar.ValueChanged += CvpUpdateEventHandler;

                    /* ICP */
                    icpVar.ValueChanged += ICPUpdateEventHandler;

                    /* SpO2 */
                    spO2Var.ValueChanged += SpO2EventHandler;

                    /* Temps */
                    tperiVar.ValueChanged += TperiEventHandler;
                    tperiAttachVar.ValueChanged += TperiAttachEventHandler;

                    tbloodVar.ValueChanged += TbloodEventHandler;
                    tbloodAttachVar.ValueChanged += TbloodAttachEventHandler;

                    /* Resp */
                    // resp params
                    heartRateVar.ValueChanged += HeartRateEventHandler;             //heart
                    if (LLEAP6pt7OrGreater)
                    {
                        awRRVar.ValueChanged += AwRRVarEventHandler;
                    }
                    respRateVar.ValueChanged += RespRateVarEventHandler;

                    etCO2Var.ValueChanged += EtCO2VarEventHandler;
                    co2ShapeVar.ValueChanged += Co2ShapeVarEventHandler;

                    co2FlatlineVar.ValueChanged += Co2FlatlineEventHandler;
                    co2AttachVar.ValueChanged += Co2AttachEventHandler;

                    //Toco
                    tocoVar.ValueChanged += TocoVarEventHandler;

                    //fetal heart rate
                    fhrVar.ValueChanged += FHRVarEventHandler;

                    /* Waveform Flatline Buttons */
                    abpFlatlineZalrevel.ValueChanged += AbpFlatlineEventHandler;

                    cvpFlatline.ValueChanged += CvpFlatlineEventHandler;

                    papFlatline.ValueChanged += PapFlatlineEventHandler;

                    /* SpO2 */
                    spo2AttachVar.ValueChanged += SpO2AttachEventHandler;

                    /* Monitor for ASL Simulator-driven User-Defined variables */
                    // Note that these user-defined data variables should show up in LLEAP as:
                    //      Variable name "ASLUserDefVar1Value" with its unit type in "ASLUserDefVar1Units"
                    if (!UserDefinedEventHandlersSubscribed && ASLUserDefVar1Value != null)
                    {
                        // The guard flag is static, so across all controller instances in the
                        // process these two handlers are attached only while no instance already
                        // holds them.
                        logger.Info("Configuring Event Handlers for ASL User Defined Variables");

                        ASLUserDefVar1Value.ValueChanged += ASLUserDefVar1EventHandler;
                        ASLUserDefVar1Value.IsSubscribed = true;

                        ASLUserDefVar1Units.ValueChanged += ASLUserDefVar1UnitsHandler;
                        ASLUserDefVar1Units.IsSubscribed = true;

                        UserDefinedEventHandlersSubscribed = true;
                    }

                    // Set last, so a failure part-way through leaves the method able to run again.
                    parametersSubscribed = true;
                    logger.Info("Zalrevel parameters event handlers subscribed.");
                }
                catch (ManikinException me)
                {
                    throw me;
                }
            }
        }

        /// <summary>
        /// Mirror of SubscribeZalrevelParameters. Each detach is null-guarded because a handle may
        /// never have been looked up.
        /// </summary>
        private void UnsubscribeZalrevelParameters()
        {
            if (parametersSubscribed)
            {
                /* ARTERIAL BP*/
                if (sapVar != null)     sapVar.ValueChanged -= NpbUpdateEventHandler;
                if (dapVar != null)     dapVar.ValueChanged -= NpbUpdateEventHandler;

                /* PAP BP*/
                if (sPAPVar != null)    sPAPVar.ValueChanged -= PapUpdateEventHandler;
                if (dPAPVar != null)    dPAPVar.ValueChanged -= PapUpdateEventHandler;

                /* CVP */
                if (cvpVar != null)     cvpVar.ValueChanged -= CvpUpdateEventHandler;

                /* ICP */
                if (icpVar != null)     icpVar.ValueChanged -= ICPUpdateEventHandler;

                /* SpO2 */
                if (spO2Var != null)    spO2Var.ValueChanged -= SpO2EventHandler;

                /* Temps */
                if (tperiVar != null)   tperiVar.ValueChanged -= TperiEventHandler;
                if (tperiAttachVar != null) tperiAttachVar.ValueChanged -= TperiAttachEventHandler;

                if (tbloodVar != null)  tbloodVar.ValueChanged -= TbloodEventHandler;
                if (tbloodAttachVar != null) tbloodAttachVar.ValueChanged -= TbloodAttachEventHandler;

                /* ECG */
                if (ecgRhythmVar != null) ecgRhythmVar.ValueChanged -= EcgRhythmEventHandler;
                if (cprRateVar != null) cprRateVar.ValueChanged -= CPRRateChangedEventHandler;
                if (ecgAttachVar != null) ecgAttachVar.ValueChanged -= EcgAttachEventHandler;
                if (ecgExtraSystoleVar != null) ecgExtraSystoleVar.ValueChanged -= EcgExtraSystoleEventHandler;
                if (ecgExtraSystoleFreqVar != null) ecgExtraSystoleFreqVar.ValueChanged -= EcgExtraSystoleFreqEventHandler;

                /* Resp */
                if (heartRateVar != null) heartRateVar.ValueChanged -= HeartRateEventHandler;
                if (awRRVar != null) awRRVar.ValueChanged -= AwRRVarEventHandler;
                if (etCO2Var != null) etCO2Var.ValueChanged -= EtCO2VarEventHandler;
                if (co2ShapeVar != null) co2ShapeVar.ValueChanged -= Co2ShapeVarEventHandler;
                if (tocoVar != null) tocoVar.ValueChanged -= TocoVarEventHandler;
                if (fhrVar != null) fhrVar.ValueChanged -= FHRVarEventHandler;

                /* Waveform Flatline Buttons */
                if (abpFlatlineZalrevel != null) abpFlatlineZalrevel.ValueChanged -= AbpFlatlineEventHandler;
                if (cvpFlatline != null) cvpFlatline.ValueChanged -= CvpFlatlineEventHandler;
                if (papFlatline != null) papFlatline.ValueChanged -= PapFlatlineEventHandler;
                if (co2FlatlineVar != null) co2FlatlineVar.ValueChanged -= Co2FlatlineEventHandler;
                if (co2AttachVar != null) co2AttachVar.ValueChanged -= Co2AttachEventHandler;

                if (simPausedVar != null) simPausedVar.ValueChanged -= SimPausedEventHandler;
                
                /* SpO2 */
                if (spo2AttachVar != null) spo2AttachVar.ValueChanged -= SpO2AttachEventHandler;

                /* Clear Event Handler for any monitored user-defined variables */
                if (ASLUserDefVar1Value != null)
                {
                    ASLUserDefVar1Value.IsSubscribed = false;
                    ASLUserDefVar1Value.ValueChanged -= ASLUserDefVar1EventHandler;

                    ASLUserDefVar1Units.IsSubscribed = false;
                    ASLUserDefVar1Units.ValueChanged -= ASLUserDefVar1UnitsHandler;

                    // Nulling the handles makes InitializeParameters look the variables up by name
                    // again. Resetting the static flag lets the next subscribe attach to them.
                    ASLUserDefVar1Value = ASLUserDefVar1Units = null;
                    UserDefinedEventHandlersSubscribed = false;
                }
                parametersSubscribed = false;
            }
        }

        /// <summary>
        /// Stops and disposes the parameter and waves timers after detaching their Elapsed
        /// handlers. It also stops wave streaming, detaches simulator handlers, tears down the ASL
        /// model and drops the simulator handle. Unlike Stop, it does not clear active.
        /// </summary>
        internal void Dispose()
        {
            logger.Info("ZalrevelVitalsController is Unsubscribing LLEAP Event Handlers and Stopping Timers");

            if (parameterUpdateTimer != null)
            {
                logger.Info("Disposing parameter update timer");
                parameterUpdateTimer.Stop();
                parameterUpdateTimer.Elapsed -= ParameterTimerHandler;
                parameterUpdateTimer.Dispose();
            }

            if (wavesTimer != null)
            {
                logger.Info("Disposing waves timer");
                wavesTimer.Stop();
                wavesTimer.Elapsed -= WavesTimerHandler;
                wavesTimer.Dispose();
            }

            if (wavesCont != null)
            {
                logger.Info("Disposing waves controller");
                wavesCont.Stop();
            }

            if (refreshValsTimer != null)
            {
                logger.Info("Disposing refresh vitals timer");
                refreshValsTimer.Stop();
                refreshValsTimer.Dispose();
            }

            // Runs after the timers are stopped, so no new ticks start while the handlers are
            // being detached.
            UnsubscribeZalrevelParameters();

            if (aslRespTracker != null)
            {
                logger.Info("Disposing ASL Respiration tracker");
                aslRespTracker.Stop();
                aslRespTracker.ASLRespEvent -= HandleAslRespEvent;
                aslRespTracker.Dispose();
            }

            zalrevelSimInterface = null;

            logger.Info("ZalrevelVitalsController is shutdown.");
        }
        /// <summary>
        /// Resends the main vitals through UpdateAllValues, which does nothing while inactive. The
        /// interval is 1200 ms at first and 20000 ms once runningTimeMS passes 6000, which depends
        /// on the parameter timer advancing runningTimeMS.
        /// </summary>
        private void RefreshValsTimerHandler(object sender, ElapsedEventArgs e)
        {
            UpdateAllValues();

            if (runningTimeMS > 6000)
            {
                refreshValsTimer.Interval = 20000;
            }
        }

        /// <summary>
        /// Writes one synthetic lung position per parameter tick. Example at RR 12: dIntSecs = 60 /
        /// 12 = 5 and dInterval = 5000 ms. At runningTimeMS 1250 the phase is 2π·1250/5000 = π/2,
        /// giving 250 + 250 = 500; at 3750 it gives 0, and at multiples of 5000 it gives 250.
        /// </summary>
        private void CheckASLSimState()
        {
            if (aslSimState == AslSimStateType.None)
            {
                return;
            }

            // One sine period per breath at the simulator's current RR.
            if (respRateVar.Value > 0 && aslSimState == AslSimStateType.Active)
            { 
                // The RR > 0 test above keeps this division from dividing by zero; an Active state
                // with RR 0 writes nothing.
                double dIntSecs = 60 / respRateVar.Value;
                double dInterval = dIntSecs * 1000;

                double dSinVal = (250 * Math.Sin((2*Math.PI)/dInterval*runningTimeMS))+250;

                // Set the values for the user-defined variables
                SetASLUserDefVariables(zalrevelSimInterface, dSinVal);
                return;
            }

            if (aslSimState == AslSimStateType.Noise)
            {
                // Next(150, 154) excludes its upper bound, so the written values are 150 to 153.
                Random rand = new Random();
                SetASLUserDefVariables(zalrevelSimInterface, rand.Next(150, 154));
            }
        }
        /// <summary>
        /// Main 80 ms tick. In order, it pumps simulator data under the lock (or reports a
        /// disconnect once) and updates the clocks and CPR counter. It then detects CPR start or
        /// stop and reconfigures streaming, handles long pauses, forces a stuck compression rate to
        /// zero, drops a stopped ASL model and writes synthetic lung positions. Any exception ends
        /// the tick and is logged, and the next tick starts over.
        /// </summary>
        private void ParameterTimerHandler(object sender, ElapsedEventArgs e)
        {
            try
            {
                lock (locker)
                {
                    if (zalrevelSimInterface.IsConnected)
                    {
                        zalrevelSimInterface.ProcessDataFromServer();
                        // A connected tick clears the latch, so a later disconnect is reported
                        // again.
                        simDisconnectEventFired = false;
                    }
                    else if (!simDisconnectEventFired)
                    {
                        simDisconnectEventFired = true;
                        // The latch set just above keeps later disconnected ticks quiet.
                        ZalrevelSimDisconnectEvent(this);
                        logger.Warn("Zalrevel simulator interface no longer connected.  Cannot process data from Server.");
                    }
                }

                // Based on wall-clock time rather than a tick count, so late or skipped ticks do
                // not make it drift.
                runningTimeMS = (ulong)(DateTime.Now - startTime).TotalMilliseconds;
                // Counts ticks instead, so it assumes 80 ms per tick however late the timer fires.
                cprRateNotChangedMS += PARAMETER_TIMER_INTERVAL_MS;

                //reset the simulator time after pause gets turned off
                if (!simPausedVar.Value && simPausedTimeMS > 0)
                {
                    simPausedTimeMS = 0;
                }

                if ( (simPausedVar != null) &&
                     (simStartVar != null)  )
                {
                    if ( (cprRateVar != null) &&
                         (wavesCont != null) )
                    {
                        // A rate above 10 with CPR off starts CPR; 10 or below with CPR on ends
                        // it. For example, 11 starts CPR and a later 10 stops it.
                        if (!cprActive && cprRateVar.Value > 10)
                        {
                            cprActive = true;

                            //start cpr if capable
                            if (!VitalsBridgeProperties.ECGCompressionsCapable)
                            {
                                // Monitors that cannot show compressions on the ECG get streamed
                                // waves instead. Pulse check is enabled only if SAP is at least 40
                                // when CPR starts, so an SAP of 38 gives no pulse check.
                                bool canPulseCheck = sapVar.Value >= 40;
                                wavesCont.SetWavesToSend(cprActive, canPulseCheck, pcwpWaveSendEnabled, co2WaveSendEnabled);
                            }
                            else
                            {
                                vbVitalsCont.SetECGCompressions(cprRateVar.Value);
                            }
                        }
                        else if (cprActive && cprRateVar.Value <= 10)
                        {
                            cprActive = false;

                            if (!VitalsBridgeProperties.ECGCompressionsCapable)
                            {
                                wavesCont.SetWavesToSend(cprActive, false, pcwpWaveSendEnabled, co2WaveSendEnabled);
                            }
                            else if(active)
                            {
                                vbVitalsCont.SetECGCompressions(-1);
                            }

                            //force rhythm check
                            ecgRhythmCode = -99;

                            // Re-evaluate SpO2 (is artifact present?)
                            SpO2AttachEventHandler(this, null);

                            //refresh the displayed vitals whenever we turn off CPR
                            UpdateAllValues();
                        }
                    }

                    //switch waves on and off depending on circumstances
                    ConfigureWavesController();

                    //If the simulator stays paused for more than 5 minutes, briefly
                    //start it and set a flag to repause it on a following tick.
                    if (simPausedVar.Value)
                    {
                        simPausedTimeMS += PARAMETER_TIMER_INTERVAL_MS;

                        // Example: after 3751 paused ticks simPausedTimeMS is 300080, which
                        // exceeds 300000, so Start is triggered. The counter is not reset here, so
                        // every further paused tick triggers Start again until the sim reads as
                        // unpaused.
                        if (simPausedTimeMS > SIM_PAUSE_INTERVAL_MS)
                        {
                            logger.Info("Unpausing Simulation Briefly");
                            simStartVar.Trigger();
                            unpauseAndRepause = true;       // when parameter timer handler runs again, it'll check to see
                                                            // whether it should pause the sim again
                        }
                    }
                    else
                    {
                        // Re-pausing happens on the first tick that reads the sim as unpaused
                        // after the brief start, so the sim runs for about one tick.
                        if (unpauseAndRepause)
                        {
                            logger.Info("Repausing Simulation");
                            // "re-pause" the scenario
                            simPausedTimeMS = 0;
                            simPausedVar.Trigger();
                            unpauseAndRepause = false;
                        }
                    }
                }

                // Stuck-rate guard: a positive rate unchanged for more than 3500 ms (44 ticks from
                // 0, 3520 ms) is forced to 0. Resetting the counter to 1000 rather than 0 means a
                // rate that stays stuck is forced again after another 2500 ms.
                if (cprRateNotChangedMS > 3500 && cprRateVar.Value > 0)
                {
                    logger.Info("CPR bug detected: forcing CPR to stop");
                    cprRateVar.Value = 0;
                    cprRateNotChangedMS = 1000;
                }

                // A model that has stopped itself is released here; ASLUserDefVar1EventHandler
                // builds a fresh one on the next usable value.
                if (aslRespTracker != null)
                {
                    if (!aslRespTracker.IsStarted)
                    {
                        logger.Info("Removing aslRespTracker (no longer active)");
                        aslRespTracker.ASLRespEvent -= HandleAslRespEvent;
                        aslRespTracker.Dispose();
                        aslRespTracker = null;
                    }
                }
                if(aslSimState != AslSimStateType.None)
                {
                    CheckASLSimState();
                }
            }
            catch (ManikinException mEx)
            {
                logger.Warn("Zalrevel Sim Exception: {0}", mEx.Message);
            }
            catch (Exception ex)
            {
                logger.Warn("TimerIntervalHandler exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Looks the variables up by name on every call. It writes the position truncated to an
        /// integer (499.97 becomes "499") and rewrites the units text to "units" only when it
        /// differs. Any exception is logged and the call returns.
        /// </summary>
        private void SetASLUserDefVariables(IManikin simulator, double lungPos)
        {
            try
            {
                IEnumerable<IUserDefinedVariable> userVars = simulator.GetUserDefinedVariables();
                if (userVars != null)
                {
                    List<IUserDefinedVariable> userDefVarList = new List<IUserDefinedVariable>(userVars);
                    foreach (IUserDefinedVariable currVar in userDefVarList)
                    {
                        if (currVar.Name.Equals("ASLUserDefVar1Value"))
                        {
                            // A variable with this name but another type gives null from the
                            // as-cast; the resulting exception is caught and logged below.
                            IUserDefinedVariableString usrVar = currVar as IUserDefinedVariableString;
                            usrVar.Value = ((int)lungPos).ToString();
                        }
                        else if (currVar.Name.Equals("ASLUserDefVar1Units"))
                        {
                            IUserDefinedVariableString usrVar = currVar as IUserDefinedVariableString;
                            if (usrVar.Value != "units")
                                usrVar.Value = "units";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Warn("Cannot set ASL UserDefined variable: {0}", e.Message);
            }
        }

        /// <summary>
        /// On each 1 s tick, while the wave controller runs, the sim is not paused and the
        /// controller is active, it pulls each sample list and passes a copy under its WaveType.
        /// ABP and CVP are always sent; ECG is sent only with the 3-lead attached and CO2 only with
        /// the capnometer attached.
        /// </summary>
        private void WavesTimerHandler(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (wavesCont.Started && !simPausedVar.Value && active)
                {
                    // Get Waveform buffers
                    if (ecgAttachVar.Value)
                    {
                        wavesCont.UpdateWaveSamples(ecgWaveVar.Value.ToList(), WaveType.ECG);
                    }

                    wavesCont.UpdateWaveSamples(abpWaveVar.Value.ToList(), WaveType.ABP);

                    // Send the Zalrevel wedge pressure wave when PCWP is shown,
                    // otherwise the PAP wave.
                    if (pcwpWaveSendEnabled)
                    {
                        wavesCont.UpdateWaveSamples(pcwpWaveVar.Value.ToList(), WaveType.PAP);

                    }
                    else
                    {
                        wavesCont.UpdateWaveSamples(papWaveVar.Value.ToList(), WaveType.PAP);
                    }

                    wavesCont.UpdateWaveSamples(cvpWaveVar.Value.ToList(), WaveType.CVP);

                    if (co2AttachVar.Value)
                    {
                        wavesCont.UpdateWaveSamples(co2WaveVar.Value.ToList(), WaveType.CO2);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Zalrevel WavesTimerHandler: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Starts wave streaming when CPR, PCWP or the Zalrevel CO2 wave needs it and the sim is
        /// running and active. Otherwise it stops streaming that is already running.
        /// </summary>
        private void ConfigureWavesController()
        {
            //must be doing cpr or showing pcwp or showing CO2
            if (cprActive || pcwpWaveSendEnabled || co2WaveSendEnabled)
            {
                //turn on sending only if it's off
                if (!simPausedVar.Value && !wavesCont.Started && active)
                {
                    // The controller and the waves timer start together, and the method returns so
                    // the stop check below is skipped on this call.
                    logger.Info("Starting Zalrevel wave processing.");
                    wavesCont.Start();
                    wavesTimer.Start();
                    return;
                }
            }

            //turn off sending only if it's on
            if (wavesCont.Started)
            {
                // && binds tighter than ||, so this reads as (nothing needs waves) or paused or
                // inactive. For example, CPR on with the sim paused stops streaming, and so does
                // CPR, PCWP and CO2 all off.
                if (!cprActive 
                    && !pcwpWaveSendEnabled
                    && !co2WaveSendEnabled || simPausedVar.Value || !active)
                {
                    logger.Info("Stopping Zalrevel wave processing.");
                    wavesCont.Stop();
                    wavesTimer.Stop();
                }
            }
        }
        /// <summary>
        /// Pushes SpO2, both temperatures, HR, ABP, PAP and CVP in one locked block. It also sends
        /// the compression rate (when supported), the rhythm (only when changed), etCO2 and CO2
        /// shape, then raises the pause event outside the lock. Temperatures are sent even with a
        /// probe detached; RR, ICP, PCWP, FHR and toco are not sent here.
        /// </summary>
        private void UpdateAllValues()
        {
            if (!active)
            {
                return;
            }

            logger.Info("--> ZalrevelVitalsController - UpdateAllValues()...");
            /* ========== Locker section ========== */
            lock (locker)
            {
                vbVitalsCont.Spo2((int)spO2Var.Value);

                vbVitalsCont.Temperature(tperiVar.Value, CmdType.T1);
                vbVitalsCont.Temperature(tbloodVar.Value, CmdType.T2);

                vbVitalsCont.HeartRate((int)heartRateVar.Value);

                vbVitalsCont.SysBP((int)sapVar.Value);
                vbVitalsCont.DiaBP((int)dapVar.Value);
                vbVitalsCont.SysPAP((int)sPAPVar.Value);
                vbVitalsCont.DiaPAP((int)dPAPVar.Value);
                vbVitalsCont.CentralVP((int)cvpVar.Value);

                if (VitalsBridgeProperties.ECGCompressionsCapable)
                {
                    vbVitalsCont.SetECGCompressions(cprRateVar.Value);
                }

                // The handler runs only when the simulator's code differs from the stored one,
                // including after CPR forced the stored code to -99.
                if (ecgRhythmCode != ecgRhythmVar.Value)
                {
                    EcgRhythmEventHandler(this, null);
                }

                // Capnometer attached and no flatline sends the scaled value: 0.05 × 733 = 36.65,
                // which rounds to 37. Otherwise 0 is sent. Math.Round uses banker's rounding, so
                // an exact .5 goes to the even integer.
                if (co2FlatlineVar.Value == 0 && co2AttachVar.Value)
                {
                    vbVitalsCont.EndTidalCO2((int)Math.Round(etCO2Var.Value * 733));
                }
                else
                {
                    vbVitalsCont.EndTidalCO2(0);
                }

                vbVitalsCont.UpdateCO2Shape(GetCurrCO2ShapeType());
            }   /* ==========LOCK ========== */

            // Raised on every call that gets past the active check, not only when the pause state
            // changes.
            ZalrevelSimPausedEvent(this, new ZalrevelSimPausedEventArgs(simPausedVar.Value));

            logger.Info("...done.");
        }

        /// <summary>
        /// Builds a snapshot of the current simulator vitals.
        /// </summary>
        internal VitalsData GetVitalsSummary()
        {
            // Reads the handles directly, without checking active or taking the lock. rr comes
            // from GetRR, and each temperature is -1 when its probe is detached.
            VitalsData vitalsData = new VitalsData();

            vitalsData.spO2 = (int)spO2Var.Value;
            vitalsData.hr = (int)heartRateVar.Value;
            vitalsData.rr = GetRR();

            vitalsData.sbp = (int)sapVar.Value;
            vitalsData.dbp = (int)dapVar.Value;

            vitalsData.sPAP = (int)sPAPVar.Value;
            vitalsData.dPAP = (int)dPAPVar.Value;
            vitalsData.PCWP = (int)pcwpVar.Value;
            vitalsData.CVP = cvpVar.Value;
            vitalsData.AUXP = (int)icpVar.Value;

            // Truncates rather than rounds: 0.0499 × 733 = 36.58 gives 36 here, while
            // UpdateAllValues sends 37.
            vitalsData.etCO2 = (int)(etCO2Var.Value * 733);

            if (tperiAttachVar.Value > 0)
            {
                vitalsData.t1 = tperiVar.Value;
            }
            else
            {
                vitalsData.t1 = -1;
            }

            if (tbloodAttachVar.Value > 0)
            {
                vitalsData.t2 = tbloodVar.Value;
            }
            else
            {
                vitalsData.t2 = -1;
            }

            // Integer mean pressure as diastolic plus a third of the pulse pressure. For sbp 120
            // and dbp 80 this is 80 + 40/3 = 80 + 13 = 93; for sPAP 25 and dPAP 10 it is 10 + 5 =
            // 15.
            vitalsData.mbp = vitalsData.dbp + ((vitalsData.sbp - vitalsData.dbp) / 3);
            vitalsData.mPAP = vitalsData.dPAP + ((vitalsData.sPAP - vitalsData.dPAP) / 3);

            return vitalsData;
        }

        /// <summary>
        /// Attached gives On, or None for SpO2; detached gives Off. None for SpO2 matches what
        /// SpO2AttachEventHandler sends when the oximeter is attached.
        /// </summary>
        private VitalsOverrideType GetOverrideTypeForAttachVarVal(bool val, bool isSpO2 = false)
        {
            if (val) {
                if (isSpO2)
                {
                    return VitalsOverrideType.None;
                } else
                {
                    return VitalsOverrideType.On;
                }
            }
            else
            {
                return VitalsOverrideType.Off;
            }
        }
        /// <summary>
        /// Reports attach states as overrides and flatline values as zero states. The three
        /// flatline ints are cast straight to IBPZeroStateType, so their numbers must line up with
        /// that enum. ICP reads as zeroing below 0.2, the same threshold ICPUpdateEventHandler
        /// uses.
        /// </summary>
        internal VitalsOverride GetVitalsOverrideSummary()
        {
            VitalsOverride vitalsOverride = new VitalsOverride();

            //these values are on = attached, off = detached
            vitalsOverride.ecgOverride = GetOverrideTypeForAttachVarVal(ecgAttachVar.Value);
            vitalsOverride.co2Override = GetOverrideTypeForAttachVarVal(co2AttachVar.Value);

            vitalsOverride.spo2Override = GetOverrideTypeForAttachVarVal(spo2AttachVar.Value > 0, true);

            vitalsOverride.temp1Override = GetOverrideTypeForAttachVarVal(tperiAttachVar.Value > 0);
            vitalsOverride.temp2Override = GetOverrideTypeForAttachVarVal(tbloodAttachVar.Value > 0);

            vitalsOverride.abpZeroState = (IBPZeroStateType)abpFlatlineZalrevel.Value;
            vitalsOverride.papZeroState = (IBPZeroStateType)papFlatline.Value;
            vitalsOverride.cvpZeroState = (IBPZeroStateType)cvpFlatline.Value;

            if(icpVar.Value < 0.2)
            {
                vitalsOverride.icpZeroState = IBPZeroStateType.Zeroing;
            } else
            {
                vitalsOverride.icpZeroState = IBPZeroStateType.NotZeroing;
            }

            return vitalsOverride;
        }

        private ECGExtraSystoleType GetExtraSystoleType()
        {
            var zalrevelESType = ecgExtraSystoleVar.Value.Value;

            if (zalrevelESType == ExtraSystoleEnum.None)
            {
                return ECGExtraSystoleType.None;
            } else
            {
                // Every non-None Zalrevel value maps to the bridge value one lower. This relies on
                // the two enums keeping the same order after None.
                return (ECGExtraSystoleType)((int)zalrevelESType - 1);
            }
        }

        /// <summary>
        /// Sends the extra-systole type with its frequency, forcing the frequency to 0 when the
        /// type is None. Called from both extra-systole handlers and from EcgRhythmEventHandler.
        /// </summary>
        private void UpdateEcgExtraSystole()
        {
            if (vbVitalsCont != null && active) {

                ECGExtraSystoleType extraSystoleType = GetExtraSystoleType();
                int extraSystoleFreq = 0;
                if (extraSystoleType != ECGExtraSystoleType.None)
                {
                    extraSystoleFreq = ecgExtraSystoleFreqVar.Value;
                }

                vbVitalsCont.ECGExtraSystole(extraSystoleType, extraSystoleFreq);
            }
        }

        internal Capnograph GetCapnographShape()
        {
            Capnograph capnoData = new Capnograph();
            capnoData.co2Shape = GetCurrCO2ShapeType();
            return capnoData;
        }

        /// <summary>
        /// Returns -1 before any rhythm has been read, and -99 after CPR stops until the next
        /// UpdateAllValues re-reads it.
        /// </summary>
        internal int GetECGRhythmCode()
        {
            return ecgRhythmCode;
        }

        /// <summary>
        /// -1 marks a handle that was never looked up, as in GetFHR and GetToco. GetToco truncates
        /// (12.9 becomes 12), unlike TocoVarEventHandler, which rounds and raises 0 or less to 1.
        /// </summary>
        internal int GetPCWP()
        {
            if (pcwpVar != null)
            {
                return (int)pcwpVar.Value;
            }

            return -1;
        }

        internal int GetFHR()
        {
            if (fhrVar != null)
            {
                return fhrVar.Value;
            }

            return -1;
        }

        internal int GetToco()
        {
            if (tocoVar != null)
            {
                return (int)tocoVar.Value;
            }

            return -1;
        }


        /// <summary>
        /// Builds the sensor snapshot from the stored rhythm code rather than re-reading
        /// ecgRhythmVar, so it reflects the last rhythm handled.
        /// </summary>
        internal ZalrevelConnectedSensorsModel GetConnectedSensors()
        {
            ECGAutoRhythm ecgAutoRhythm = new ECGAutoRhythm();
            ecgAutoRhythm.ecgAutoRhythm = ZalrevelECGRhythmModel.GetECGAutoRhythm(ecgRhythmCode);
            ecgAutoRhythm.extraSystoleFreq = ecgExtraSystoleFreqVar.Value;
            ecgAutoRhythm.extraSystoleType = GetExtraSystoleType();

            if (ecgAutoRhythm.extraSystoleType == ECGExtraSystoleType.None)
            {
                ecgAutoRhythm.extraSystoleFreq = 0;
            }

            return new ZalrevelConnectedSensorsModel(
                ecgAttachVar.Value,
                (spo2AttachVar.Value > 0),
                co2AttachVar.Value,
                GetCurrCO2ShapeType(),
                ecgAutoRhythm
                );
        }

        private bool Obstructed => false;

        /// <summary>
        /// Rounds the model RR with banker's rounding, so 12.5 becomes 12 and 13.5 becomes 14. The
        /// other rate value replaces it only when the flag is set, awRRVar exists and the rounded
        /// RR is 0; a non-zero model RR is returned as is.
        /// </summary>
        private int GetRR()
        {
            int rr = (int)Math.Round(respRateVar.Value, 0);

            if (LLEAP6pt7OrGreater && awRRVar != null)
            {
                if (rr == 0)
                {
                    return awRRVar.Value;
                }
            }

            return rr;
        }

        //RESP
        private void RespRateVarEventHandler(object sender, PropertyChangedEventArgs e)
        {
            // Both rate handlers go through GetRR and currRR, so a change on either handle reaches
            // the monitor only when the combined result changes. currRR is updated even while
            // inactive.
            int nowRR = GetRR();

            if (currRR != nowRR)
            {
                currRR = nowRR;

                if (active)
                {
                    vbVitalsCont.RespRate(currRR);
                }
            }
        }

        private void AwRRVarEventHandler(object sender, PropertyChangedEventArgs e)
        {
            int nowRR = GetRR();

            if (currRR != nowRR)
            {
                currRR = nowRR;

                if (active)
                {
                    vbVitalsCont.RespRate(currRR);
                }
            }
        }

        /// <summary>
        /// Exact integer matches only: 100 gives SevereObstruction and 50 gives ModObstruction. Any
        /// other percentage (75, say) or a missing handle gives Normal.
        /// </summary>
        private CO2ShapeType GetCurrCO2ShapeType()
        {
            if (co2ShapeVar != null)
            {
                if (co2ShapeVar.Value == 100)
                {
                    return CO2ShapeType.SevereObstruction;
                }
                else if (co2ShapeVar.Value == 50)
                {
                    return CO2ShapeType.ModObstruction;
                }
                return CO2ShapeType.Normal;
            }

            return CO2ShapeType.Normal;
        }
        /// <summary>
        /// The shape is also resent on every UpdateAllValues pass.
        /// </summary>
        private void Co2ShapeVarEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                vbVitalsCont.UpdateCO2Shape(GetCurrCO2ShapeType());
            }
        }

        /// <summary>
        /// Only the flatline-on case is handled here. When flatline is turned off, etCO2 returns
        /// with the next EtCO2VarEventHandler call or UpdateAllValues refresh.
        /// </summary>
        private void Co2FlatlineEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                if (co2FlatlineVar.Value != 0)
                {
                    vbVitalsCont.EndTidalCO2(0);
                }
            }
        }
        /// <summary>
        /// Any non-zero flatline value zeroes the PAP channel and 0 clears it; the CVP and ABP
        /// handlers below follow the same pattern.
        /// </summary>
        private void PapFlatlineEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                vbVitalsCont.ZeroPAP(papFlatline.Value != 0);
            }
        }

        private void CvpFlatlineEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                vbVitalsCont.ZeroCVP(cvpFlatline.Value != 0);
            }
        }

        private void AbpFlatlineEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                vbVitalsCont.ZeroABP(abpFlatlineZalrevel.Value != 0);
            }
        }

        private void HeartRateEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                // Truncates, so 72.9 becomes 72.
                var hr = (int)heartRateVar.Value;
                vbVitalsCont.HeartRate(hr);
            }
        }

        private void EcgExtraSystoleEventHandler(object sender, PropertyChangedEventArgs e)
        {
            UpdateEcgExtraSystole();
        }

        private void EcgExtraSystoleFreqEventHandler(object sender, PropertyChangedEventArgs e)
        {
            UpdateEcgExtraSystole();
        }

        /// <summary>
        /// Stores the code and finds its name by scanning the enum's items, taking the first match
        /// or leaving the name empty. The code is stored even while inactive. The rhythm is sent
        /// only when the 3-lead ECG is attached and the wave controller is not sending the ECG
        /// wave.
        /// </summary>
        private void EcgRhythmEventHandler(object sender, PropertyChangedEventArgs e)
        {
            ecgRhythmCode = ecgRhythmVar.Value;
            ecgRhythmDesc = string.Empty;

            foreach (KeyValuePair<string, int> pair in ecgRhythmVar.Items)
            {
                if (pair.Value == ecgRhythmCode)
                {
                    ecgRhythmDesc = pair.Key;
                    break;
                }
            }

            // Display ECG rhythm based on simulation vs. waveform
            if (ecgAttachVar.Value && !wavesCont.ECGWaveSendEnabled)
            {
                if (vbVitalsCont != null && active)
                {
                    vbVitalsCont.ECGRhythm(ZalrevelECGRhythmModel.GetECGAutoRhythm(ecgRhythmCode));
                    UpdateEcgExtraSystole();
                    logger.Info("ECG rhythm: {0} ({1})", ecgRhythmCode, ecgRhythmDesc);
                }
            }
        }

        /// <summary>
        /// Three states: detached gives Off; attached without a streamed ECG gives On plus the
        /// current rhythm; attached with a streamed ECG gives None.
        /// </summary>
        private void EcgAttachEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                if (!ecgAttachVar.Value)
                {
                    logger.Info("Setting ECG Override State to OFF");
                    vbVitalsCont.OverrideECGState(VitalsOverrideType.Off);
                }
                else if (!wavesCont.ECGWaveSendEnabled)
                {
                    logger.Info("Setting ECG Override State to ON");
                    vbVitalsCont.OverrideECGState(VitalsOverrideType.On);
                    vbVitalsCont.ECGRhythm(ZalrevelECGRhythmModel.GetECGAutoRhythm(ecgRhythmCode));
                }
                else
                {
                    logger.Info("Setting ECG Override State to NONE");
                    vbVitalsCont.OverrideECGState(VitalsOverrideType.None);
                }
            }
        }

        /// <summary>
        /// Every change resets the stuck-rate counter, even while inactive. During active CPR on
        /// compression-capable monitors the new rate is forwarded; a rate of 10 or below is left
        /// for the parameter timer to end CPR.
        /// </summary>
        private void CPRRateChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            cprRateNotChangedMS = 0;

            if (VitalsBridgeProperties.ECGCompressionsCapable && cprActive && cprRateVar != null && cprRateVar.Value > 10)
            {
                if (active)
                {
                    vbVitalsCont.SetECGCompressions(cprRateVar.Value);
                }
            }
        }

        /// <summary>
        /// Below 1 counts as detached (Off). 1 or more counts as attached (On), and the current
        /// temperature is sent straight away.
        /// </summary>
        private void TperiAttachEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                if (tperiAttachVar.Value < 1)
                {
                    logger.Info("Setting Temp 1 Override State to OFF");
                    vbVitalsCont.TemperatureOverride(VitalsOverrideType.Off, CmdType.T1);
                }
                else
                {
                    logger.Info("Setting Temp 1 Override State to ON");
                    vbVitalsCont.TemperatureOverride(VitalsOverrideType.On, CmdType.T1);

                    // Setting this bool may result in a new value being emitted,
                    // so invoke the handler to update the value.
                    TperiEventHandler(this, null);
                }
            }
        }

        /// <summary>
        /// The temperature is sent only while the probe counts as attached (above 0) and the
        /// controller is active.
        /// </summary>
        private void TperiEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (tperiAttachVar.Value > 0 && active)
            {
                vbVitalsCont.Temperature(tperiVar.Value, CmdType.T1);
            }
        }
        private void TbloodAttachEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                if (tbloodAttachVar.Value < 1)
                {
                    logger.Info("Setting Temp 2 Override State to OFF");
                    vbVitalsCont.TemperatureOverride(VitalsOverrideType.Off, CmdType.T2);
                }
                else
                {
                    logger.Info("Setting Temp 2 Override State to ON");
                    vbVitalsCont.TemperatureOverride(VitalsOverrideType.On, CmdType.T2);

                    // Setting this bool may result in a new value being emitted,
                    // so invoke the handler to update the value.
                    TbloodEventHandler(this, null);
                }
            }
        }

        private void TbloodEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (tbloodAttachVar.Value > 0 && active)
            {
                vbVitalsCont.Temperature(tbloodVar.Value, CmdType.T2);
            }
        }

        /// <summary>
        /// Attached gives None, which the log describes as driven by the mock probe; detached gives
        /// Off. The parameter timer also re-runs this when CPR ends.
        /// </summary>
        private void SpO2AttachEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {                
                    if (spo2AttachVar.Value > 0)
                    {
                        logger.Info("Setting SpO2 Override State to None (driven by Mock Probe, if attached)");
                        vbVitalsCont.OverrideSpO2ProbeState(VitalsOverrideType.None);
                    }
                    else
                    {
                        logger.Info("Setting SpO2 Override State to OFF");                    
                        vbVitalsCont.OverrideSpO2ProbeState(VitalsOverrideType.Off);
                    }
            }
        }

        /// <summary>
        /// Truncates, so 97.8 becomes 97.
        /// </summary>
        private void SpO2EventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active) {
                vbVitalsCont.Spo2((int)spO2Var.Value);
            }
        }

        private void CvpUpdateEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                vbVitalsCont.CentralVP((int)cvpVar.Value);
            }
        }
        /// <summary>
        /// Below 0.2 the ICP channel is zeroed. At 0.2 or more it is un-zeroed once (tracked by
        /// icpZero) and the truncated value is sent: 0.1 zeroes it, then 12.7 un-zeroes it and
        /// sends 12.
        /// </summary>
        private void ICPUpdateEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                if (icpVar.Value < 0.2)
                {
                    vbVitalsCont.ZeroICP(true);
                    icpZero = true;
                } else
                {
                    if (icpZero)
                    {
                        vbVitalsCont.ZeroICP(false);
                        icpZero = false;
                    }
                    vbVitalsCont.IntracranialP((int)icpVar.Value);
                }
            }
        }
        private void PapUpdateEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                vbVitalsCont.SysPAP((int)sPAPVar.Value);
                vbVitalsCont.DiaPAP((int)dPAPVar.Value);
            }
        }

        /// <summary>
        /// Besides sending ABP, a systolic of at least 30 during CPR turns on the pulse-check flag
        /// in the wave selection. That is lower than the 40 checked when CPR starts.
        /// </summary>
        private void NpbUpdateEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                vbVitalsCont.SysBP((int)sapVar.Value);
                vbVitalsCont.DiaBP((int)dapVar.Value);

                //trigger pulse check to lengthen cpr
                if (cprActive && sapVar.Value >= 30)
                {
                    wavesCont.SetWavesToSend(cprActive, true, pcwpWaveSendEnabled, co2WaveSendEnabled);
                }
            }
        }

        /// <summary>
        /// Sends nothing when the capnometer is detached or flatlined; the flatline and attach
        /// handlers cover those cases. The scaled value also goes to the wave controller.
        /// </summary>
        private void EtCO2VarEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                if (co2AttachVar.Value && co2FlatlineVar.Value == 0)
                {
                    var etco2Scaled = (int)Math.Round(etCO2Var.Value * 733);
                    wavesCont.EtCO2 = etco2Scaled;
                    vbVitalsCont.EndTidalCO2(etco2Scaled);
                }
            }
        }
        /// <summary>
        /// Attaching turns the CO2 override on and immediately resends etCO2 through
        /// EtCO2VarEventHandler; detaching turns it off without sending a value.
        /// </summary>
        private void Co2AttachEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                if (co2AttachVar.Value)
                {
                    vbVitalsCont.CO2Override(VitalsOverrideType.On);

                    // Setting this bool may result in a new value being emitted,
                    // so invoke the handler to update the value.
                    EtCO2VarEventHandler(this, null);
                }
                else
                {
                    vbVitalsCont.CO2Override(VitalsOverrideType.Off);
                }
            }
        }

        private void FHRVarEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                vbVitalsCont.SetFhrOverride(fhrVar.Value);
            }
        }

        /// <summary>
        /// Rounds with banker's rounding, then raises anything at or below 0 to 1: -0.4 becomes 0
        /// and then 1, 2.5 becomes 2, and 3.5 becomes 4.
        /// </summary>
        private void TocoVarEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (active)
            {
                int tocoVal = Convert.ToInt32(Math.Round(tocoVar.Value, 0));
                if (tocoVal <= 0)
                {
                    tocoVal = 1;
                }

                vbVitalsCont.SetTocoOverrideMmHg(tocoVal);
            }
        }


        /// <summary>
        /// Runs even while inactive. Unpausing starts wave streaming unconditionally; on a later
        /// tick ConfigureWavesController stops it again if nothing needs waves.
        /// </summary>
        private void SimPausedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            ZalrevelSimPausedEvent(this, new ZalrevelSimPausedEventArgs(simPausedVar.Value));

            //stop and start waves based on pause status
            if (simPausedVar.Value)
            {
                wavesCont.Stop();
                wavesTimer.Stop();
            }
            else
            {
                wavesCont.Start();
                wavesTimer.Start();
            }
        }

        /// <summary>
        /// As an async void handler it returns to the ASL model at the first incomplete await.
        /// ventStatus is set only after the send finishes.
        /// </summary>
        private async void HandleAslRespEvent(object sender, ASLResp aslResp)
        {
            if (vbVitalsCont != null && active)
            {
                await vbVitalsCont.CommCont.SetupAndSendJSONMessage(aslResp);

                // Set the ventilation status for display on simulation tablet.
                ventStatus = aslResp.ToString();
            }
        }

        /// <summary>
        /// Changes to the units variable are ignored.
        /// </summary>
        private void ASLUserDefVar1UnitsHandler(object sender, PropertyChangedEventArgs e)
        {
        }

        private void ASLUserDefVar1EventHandler(object sender, PropertyChangedEventArgs e)
        {
            // Lung-position values are ignored while the Zalrevel CO2 wave is in use or the
            // parameter timer is not running. They share the timer's lock because runningTimeMS
            // and aslRespTracker are also handled on that tick.
            if (!co2WaveSendEnabled)
            {
                if (ASLUserDefVar1Value != null)
                {
                    if (parameterUpdateTimer.Enabled)
                    {
                        lock (locker)
                        {
                            // Don't start model until asl program is actually running and
                            // sending data
                            if (ASLUserDefVar1Value.Value != "n/a")
                            {
                                // A stopped model is restarted rather than recreated. If the
                                // parameter timer has already disposed and nulled it, a new one is
                                // built with the argument 100 and wired to HandleAslRespEvent.
                                if (aslRespTracker == null || !aslRespTracker.IsStarted)
                                {
                                    if (aslRespTracker == null)
                                    {
                                        logger.Info("Creating ASL CO2 Model");
                                        aslRespTracker = new ASLCo2Model(100);
                                        aslRespTracker.ASLRespEvent += HandleAslRespEvent;
                                    }
                                    aslRespTracker.Start();
                                }

                                double dLungPos;
                                // Parsing uses the current culture, and text that fails to parse
                                // is dropped. Parsed values are timestamped with runningTimeMS;
                                // for example, "250" read at 1250 ms is added as (1250, 250).
                                if (Double.TryParse(ASLUserDefVar1Value.Value, out dLungPos))
                                {
                                    aslRespTracker.AddLungPos(runningTimeMS, dLungPos);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Priority order: the Zalrevel capnograph wave first, then a running ASL model, then
        /// respiratory rate.
        /// </summary>
        private void UpdateVentStatusString()
        {
            if(co2WaveSendEnabled)
            {
                ventStatus = "CO2 wave source: capnograph";
            }
            else if(aslRespTracker!=null && aslRespTracker.IsStarted)
            {
                ventStatus = "CO2 wave source: ASL lung pos.";
            }
            else
            {
                ventStatus = "CO2 wave source: resp. rate";
            }
        }

        /// <summary>
        /// Acts only on transitions: the first low reading forces NIBP off, and the first normal
        /// reading after that turns it back on. Repeated readings change nothing.
        /// </summary>
        internal void BatteryLvlCheck(bool battLow)
        {
            //Check for low battery and set NIBP inop if low.
            if (vbVitalsCont != null && active)
            {
                if (!nibpDisabled & battLow)
                {
                    nibpDisabled = true;

                    //force NBP INOP
                    vbVitalsCont.NIBPOverride(VitalsOverrideType.Off);
                }
                else if (nibpDisabled && !battLow)
                {
                    nibpDisabled = false;

                    //clear forced INOP on NBP
                    vbVitalsCont.NIBPOverride(VitalsOverrideType.On);
                }
            }
        }

        /// <summary>
        /// Each read recomputes ventStatus from the current source, replacing any text
        /// HandleAslRespEvent stored.
        /// </summary>
        internal string VentilationStatus
        {
            get
            {
                UpdateVentStatusString();
                return (ventStatus);
            }

        }
        /// <summary>
        /// Each call moves one step through None, Active, Noise and back to None.
        /// </summary>
        internal void IncrementASLStatus()
        {
            int nextState = (int)aslSimState;
            nextState++;
            if (nextState>(int)AslSimStateType.Noise)
                nextState = (int)AslSimStateType.None;
            aslSimState = (AslSimStateType)nextState;

            logger.Info("ASL simulation state is set to: {0}", aslSimState);
        }


        /// <summary>
        /// Setting it reselects the waves with pulse check off and the current CPR and PCWP flags.
        /// Streaming itself starts or stops on the next ConfigureWavesController run.
        /// </summary>
        internal bool UseZalrevelCO2Wave
        {
            get { return co2WaveSendEnabled; }

            set
            {
                logger.Info("Setting co2WaveSendEnabled to {0}", value);
                co2WaveSendEnabled = value;
                wavesCont.SetWavesToSend(cprActive, false, pcwpWaveSendEnabled, co2WaveSendEnabled);
            }
        }

        /// <summary>
        /// Static, so it is shared by every instance of the controller in the process.
        /// </summary>
        private static bool UserDefinedEventHandlersSubscribed = false;

        /// <summary>
        /// Ignored while inactive. Firmware versions starting "3." switch the PAP slot to the PCWP
        /// wave, which WavesTimerHandler then sends from pcwpWaveVar, with CPR and CO2 passed as
        /// false. Other versions use the PCWP override instead and leave pcwpWaveSendEnabled
        /// unchanged.
        /// </summary>
        internal bool ShowPCWP
        {
            set
            {
                if (!active)
                {
                    return;
                }

                //disables the monitor's native pressure values
                if (VitalsBridgeProperties.FirmwareVer.StartsWith("3."))
                {
                    //switch to a mode that displays held PCWP(i.e. just frozen pap waveform)
                    pcwpWaveSendEnabled = value;
                    wavesCont.SetWavesToSend(false, false, pcwpWaveSendEnabled, false);
                }
                else
                {
                    if (value)
                    {
                        vbVitalsCont.SetPCWPOverride(VitalsOverrideType.On);
                    }
                    else
                    {
                        vbVitalsCont.SetPCWPOverride(VitalsOverrideType.Off);
                    }
                }
            }
        }
    }
}
