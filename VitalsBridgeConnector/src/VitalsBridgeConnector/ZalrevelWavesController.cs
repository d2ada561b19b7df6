using System.Collections.Generic;
using NLog;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Forwards the simulator's wave samples to the unit as WaveformData, one ZalrevelWaveModel per channel,
    /// for the channels the simulation currently needs: ECG and CVP during CPR (ABP too while a pulse check
    /// is possible), PAP while PCWP is shown, CO2 while the simulator's CO2 wave is used.
    /// </summary>
    internal class ZalrevelWavesController
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly CommController commCont;
        private readonly Dictionary<WaveType, ZalrevelWaveModel> models = new Dictionary<WaveType, ZalrevelWaveModel>();
        private readonly HashSet<WaveType> wavesToSend = new HashSet<WaveType>();
        private int etCO2 = 35;

        internal ZalrevelWavesController(CommController commCont)
        {
            this.commCont = commCont;
        }

        internal bool Started { get; private set; }

        /// <summary>
        /// True while the ECG wave is forwarded instead of the unit's own rhythm.
        /// </summary>
        internal bool ECGWaveSendEnabled
        {
            get { lock (wavesToSend) return wavesToSend.Contains(WaveType.ECG); }
        }

        /// <summary>
        /// End-tidal CO2 that the CO2 wave is shaped to.
        /// </summary>
        internal int EtCO2
        {
            set
            {
                etCO2 = value;
                lock (models)
                {
                    if (models.TryGetValue(WaveType.CO2, out var co2))
                    {
                        co2.EtCO2 = value;
                    }
                }
            }
        }

        internal void Start()
        {
            lock (models)
            {
                AddModel(WaveType.ECG, 4095);
                AddModel(WaveType.ABP, 300);
                AddModel(WaveType.PAP, 300);
                AddModel(WaveType.CVP, 300);
                AddModel(WaveType.CO2, 150);
                models[WaveType.CO2].EtCO2 = etCO2;
            }
            Started = true;
            logger.Info("Zalrevel waves controller started.");
        }

        internal void Stop()
        {
            Started = false;
            lock (models)
            {
                foreach (var model in models.Values)
                {
                    model.ZalrevelWaveModelEvent -= SendWave;
                    model.ClearCachedWaveData();
                }
                models.Clear();
            }
        }

        /// <summary>
        /// Chooses the channels to forward.
        /// </summary>
        internal void SetWavesToSend(bool cprActive, bool pulseCheck, bool pcwp, bool co2)
        {
            lock (wavesToSend)
            {
                wavesToSend.Clear();
                if (cprActive)
                {
                    wavesToSend.Add(WaveType.ECG);
                    wavesToSend.Add(WaveType.CVP);
                    if (pulseCheck)
                    {
                        wavesToSend.Add(WaveType.ABP);
                    }
                }
                if (pcwp)
                {
                    wavesToSend.Add(WaveType.PAP);
                }
                if (co2)
                {
                    wavesToSend.Add(WaveType.CO2);
                }
            }
        }

        /// <summary>
        /// Takes the simulator's latest (time in ms, value) samples of a channel; those not yet seen are
        /// averaged to the unit's sample rate and sent.
        /// </summary>
        internal void UpdateWaveSamples(List<KeyValuePair<int, int>> samples, WaveType waveType)
        {
            ZalrevelWaveModel model;
            lock (wavesToSend)
            {
                if (!Started || !wavesToSend.Contains(waveType))
                {
                    return;
                }
            }
            lock (models)
            {
                if (!models.TryGetValue(waveType, out model))
                {
                    return;
                }
            }
            model.AddWaveData(samples);
        }

        private void AddModel(WaveType waveType, int maxValue)
        {
            if (!models.ContainsKey(waveType))
            {
                var model = new ZalrevelWaveModel(waveType, maxValue);
                model.ZalrevelWaveModelEvent += SendWave;
                models[waveType] = model;
            }
        }

        private void SendWave(object sender, WaveType waveType, List<int> samples)
        {
            _ = commCont.SetupAndSendJSONMessage(new WaveformData
            {
                waveType = waveType,
                sampleIntervalMs = ZalrevelWaveModel.GetSamplePeriodMillis(waveType),
                samples = samples
            });
        }
    }

    /// <summary>
    /// The unit's rhythm for the simulator's ECG rhythm code.
    /// </summary>
    internal static class ZalrevelECGRhythmModel
    {
        private static readonly ECGAutoRhythmType[] rhythms =
        {
            ECGAutoRhythmType.Sinus,
            ECGAutoRhythmType.AtrialFibrillation,
            ECGAutoRhythmType.VentricularTachycardia,
            ECGAutoRhythmType.VentricularFibrillation,
            ECGAutoRhythmType.Asystole,
        };

        /// <summary>
        /// The rhythm for the code, or Ignore (no change) for a code the unit has no rhythm for.
        /// </summary>
        internal static ECGAutoRhythmType GetECGAutoRhythm(int simRhythmCode)
        {
            return simRhythmCode >= 0 && simRhythmCode < rhythms.Length ? rhythms[simRhythmCode] : ECGAutoRhythmType.Ignore;
        }
    }
}
