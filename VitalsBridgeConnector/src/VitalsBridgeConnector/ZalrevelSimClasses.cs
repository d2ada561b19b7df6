/*
 * Turns timestamped raw wave samples into fixed-length, downsampled chunks raised through an
 * event, and estimates a respiratory rate from CO2 samples. ZalrevelWaveModel scales each new
 * sample newer than the last accepted timestamp and stores it in a sorted, lock-guarded buffer
 * keyed by millisecond. While the buffer spans at least five sample periods, it cuts a chunk that
 * averages each sample period into one value and removes the consumed keys, then raises
 * ZalrevelWaveModelEvent. PosPressVentilation queues CO2 samples and, per analysed second, records
 * whether a rising crossing of half etCO2 occurred. From the last 15 such seconds it reports a
 * rate through RRUpdateEvent; its queues and counters are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VitalsBridgeCommon = VitalsBridge3.VitalsBridgeCommon;
using VitalsBridge3.VitalsBridgeCommon;
using NLog;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Event data with a single paused flag, fixed at construction.
    /// </summary>
    internal class ZalrevelSimPausedEventArgs : EventArgs
    {
        private bool paused;

        public ZalrevelSimPausedEventArgs(bool paused)
        {
            this.paused = paused;
        }

        public bool Paused
        {
            get { return paused; }
        }
    }

    /// <summary>
    /// Holds which sensors are connected, the CO2 waveform shape and the ECG rhythm, and turns them
    /// into display strings; the parameterless constructor leaves all flags false and CO2Shape at
    /// its enum default.
    /// </summary>
    public class ZalrevelConnectedSensorsModel
    {
        /// <summary>
        /// Initialised here so it is not null after the parameterless constructor; the other
        /// constructor replaces it with whatever value is passed.
        /// </summary>
        internal ECGAutoRhythm ECGRhythm { get; set; }= new ECGAutoRhythm();
        internal ZalrevelConnectedSensorsModel() { }

        internal ZalrevelConnectedSensorsModel(bool ecgConnected, bool spO2Connected, bool co2Connected, CO2ShapeType co2ShapeType, ECGAutoRhythm ecgRhythm)
        {
            this.Co2Connected = co2Connected;
            this.EcgConnected = ecgConnected;
            this.SpO2Connected = spO2Connected;
            this.CO2Shape = co2ShapeType;
            this.ECGRhythm = ecgRhythm;
        }
        internal bool Co2Connected { get; set; }
        internal bool EcgConnected { get; set; }
        internal bool SpO2Connected { get; set; }

        internal CO2ShapeType CO2Shape { get; set; }
        /// <summary>
        /// Only the two obstruction shapes have text; any other shape gives an empty string.
        /// </summary>
        internal string CO2ShapeStr
        {
            get
            {
                if (CO2Shape == CO2ShapeType.ModObstruction)
                    return "Mod. Slope";
                if (CO2Shape == CO2ShapeType.SevereObstruction)
                    return "Severe Slope";
                return string.Empty;
            }
        }

        /// <summary>
        /// Shared by the three ...ConnectedStr properties: empty for a connected sensor, otherwise
        /// the fixed disabled text.
        /// </summary>
        private string getConnectedStr(bool sensorConnected)
        {
            return (sensorConnected) ? string.Empty : "Disabled in LLEAP";
        }

        internal string Co2ConnectedStr { get { return getConnectedStr(Co2Connected); } }
        internal string SpO2ConnectedStr { get { return getConnectedStr(SpO2Connected); } }
        internal string ECGConnectedStr { get { return getConnectedStr(EcgConnected); } }
    }

    /// <summary>
    /// Buffers one wave type's samples keyed by millisecond timestamp and emits them as downsampled
    /// chunks.
    /// </summary>
    internal class ZalrevelWaveModel
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Receives the wave type and one chunk of averaged samples; raised once per drained chunk.
        /// </summary>
        internal delegate void ZalrevelWaveModelEventHandler(object sender, WaveType t, System.Collections.Generic.List<int> samples);
        internal event ZalrevelWaveModelEventHandler ZalrevelWaveModelEvent;

        /// <summary>
        /// Guards cachedWaveData; callers take it once per access rather than across a whole
        /// operation, so the buffer can change between two reads.
        /// </summary>
        private readonly object locker = new object();
        /// <summary>
        /// Keys are timestamps in milliseconds and values are already-scaled samples; sorted order
        /// makes First and Last the oldest and newest entries.
        /// </summary>
        private System.Collections.Generic.SortedDictionary<int, int> cachedWaveData;

        /// <summary>
        /// Newest timestamp accepted so far; starting at -1 lets a first batch with non-negative
        /// keys pass the filter in AddWaveData.
        /// </summary>
        private int latestTimeStamp = -1;
        private const int sendIntervalMillis = 200;
        private readonly WaveType waveType;
        private readonly int maxValue;
        private int etCO2 = 35;
        /// <summary>
        /// Each emitted chunk covers five sample periods, so its length in milliseconds differs by
        /// wave type.
        /// </summary>
        private const int SAMPLES_TO_SEND = 5; //40 samples/sec

        internal ZalrevelWaveModel(WaveType waveType, int maxValue)
        {
            this.cachedWaveData = new System.Collections.Generic.SortedDictionary<int, int>();
            this.waveType = waveType;
            this.maxValue = maxValue;
        }

        /// <summary>
        /// Maps a raw value into 0..maxValue. ECG is mapped linearly from 10000..37000 onto
        /// 0..4095; for example, 23500 gives round(13500 * 4095 / 27000) = 2048. Pressure types use
        /// one fixed factor and CO2 uses another, and any other type gives 0.
        /// </summary>
        private int ScaleZalrevelWaveValue(int value)
        {
            int new_value;

            if (waveType == WaveType.ECG)
                new_value = (int)Math.Round(((value - 10000.0) * 4095.0) / (37000.0 - 10000.0));
            else if (waveType == WaveType.ABP || waveType == WaveType.CVP || waveType == WaveType.PAP || waveType == WaveType.AUX)
                new_value = (int)Math.Round(0.0002447175673768642 * value);
            else if (waveType == WaveType.CO2)
            {
                // After scaling, CO2 values below 4 become 0 and values from 4 up to 8 are halved,
                // so 6.0 becomes 3 while 9.0 stays 9.
                double dval = 0.00017803410230692076 * value;
                if (dval < 4.0)
                    dval = 0.0;
                else if (dval < 8.0)
                    dval /= 2.0;

                new_value = (int)Math.Round(dval);
            }
            else
                new_value = 0;

            // Clamping keeps every result within 0..maxValue, including the negative ECG results
            // for inputs below 10000.
            if (new_value < 0)
                new_value = 0;

            if (new_value > maxValue)
                new_value = maxValue;

            return new_value;
        }

        /// <summary>
        /// Milliseconds per output sample for each wave type; an unknown type returns 0, which
        /// makes GetWaveData return no samples.
        /// </summary>
        internal static int GetSamplePeriodMillis(WaveType waveType)
        {
            if (waveType == WaveType.ECG)
                return 10; //100 samples/sec
            else if (waveType == WaveType.ABP || waveType == WaveType.PAP || waveType == WaveType.AUX || waveType == WaveType.NONE)
                return 20; //50 samples/sec
            else if (waveType == WaveType.CVP)
                return 40; //25 samples/sec
            else if (waveType == WaveType.CO2)
                return 100; //10 samples/sec
            return 0;
        }

        /// <summary>
        /// Expects data in ascending timestamp order so that the last item is the newest. Empty
        /// input is ignored, and any exception raised during adding or sending is logged as a
        /// warning and not rethrown.
        /// </summary>
        internal void AddWaveData(System.Collections.Generic.List<KeyValuePair<int, int>> data)
        {
            if (data.Count > 0)
            {
                try
                {
                    System.Collections.Generic.List<KeyValuePair<int, int>> timedData = new System.Collections.Generic.List<KeyValuePair<int, int>>(75);

                    // A jump of more than 1500 ms past the last accepted timestamp empties the
                    // buffer before adding, so samples from before the jump are never sent.
                    if (data[data.Count - 1].Key - latestTimeStamp > 1500)
                    {
                        //zalrevel data record was back-filled (seems a 1 second max catch-up) 
                        //that was not occurring in playing-back at Slow Motion speed - must reset wave queues
                        //this doesn't work if playback speed is faster than normal
                        ClearCachedWaveData();
                    }

                    // Walking backwards stops at the first timestamp already seen, so only the
                    // tail newer than latestTimeStamp is taken; timedData ends up newest-first,
                    // which the sorted dictionary reorders.
                    for (int i = data.Count - 1; i >= 0; i--) //last in list will have the biggest timestamp
                    {
                        KeyValuePair<int, int> kvp = data[i];

                        if (kvp.Key <= latestTimeStamp)
                        {
                            break; //add data up until the timestamp of the last sample added previously
                        }

                        timedData.Add(new KeyValuePair<int, int>(kvp.Key, ScaleZalrevelWaveValue(kvp.Value)));
                    }

                    if (timedData.Count > 0) //new data to add
                    {
                        lock (locker)
                        {
                            try
                            {
                                foreach (KeyValuePair<int, int> kvp in timedData)
                                {
                                    // Add throws on a key already buffered; that exception reaches
                                    // the outer catch, so keys added before it stay,
                                    // latestTimeStamp is not updated and nothing is sent for this
                                    // call.
                                    this.cachedWaveData.Add(kvp.Key, kvp.Value);
                                }
                            }
                            catch { throw; }
                        }

                        // Every key just added is newer than the previous latestTimeStamp, so the
                        // newest buffered key is the newest key of this batch.
                        latestTimeStamp = MaxTimeStamp;
                        logger.Info("{0} samples added to {1}", timedData.Count, this.waveType);

                        // Chunk length in ms: ECG gives 10 * 5 = 50 ms and CO2 gives 100 * 5 = 500
                        // ms.
                        int waveMillisToSend = GetSamplePeriodMillis(this.waveType);
                        waveMillisToSend *= SAMPLES_TO_SEND; //40 samples/sec pushed to LLEAP, sample-rates vary each wavetype

                        // Drains whole chunks while enough data is buffered. GetWaveData removes
                        // the keys it reads, which is what lets this loop end; a chunk that
                        // returns no samples is dropped from the buffer instead.
                        while (MillisOfBufferedData >= waveMillisToSend)
                        {
                            // Returns an empty list without removing anything when the chunk's end
                            // timestamp is not buffered within 1 ms.
                            System.Collections.Generic.List<int> samples = GetWaveData(waveMillisToSend);

                            // Only CO2 chunks are squared off against etCO2 before sending.
                            if (waveType == WaveType.CO2)
                                FixInspriationCO2(samples);

                            logger.Info("Sending {0} wave samples.", samples.Count);
                            if (samples.Count > 0)
                                ZalrevelWaveModelEvent(this, this.waveType, samples);
                            else
                                RemoveDataBefore(MinTimeStamp + waveMillisToSend);
                        }
                    }
                    else
                        return;
                }
                catch (Exception e)
                {
                    logger.Warn("Cannot add data to {0}, {1}", this.waveType.ToString(), e.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Handles a CO2 chunk whose first sample exceeds its last by more than 1. Each positive
        /// sample becomes 0 if it lies more than half of etCO2 below etCO2, otherwise etCO2. With
        /// etCO2 35 the threshold is 18: a sample of 10 (difference 25) becomes 0 and a sample of
        /// 20 (difference 15) becomes 35. Other chunks and zero samples are unchanged.
        /// </summary>
        private void FixInspriationCO2(System.Collections.Generic.List<int> samples)
        {
            if (samples.Count > 1)
            {
                bool isInspired = (samples[0] - samples[samples.Count - 1] > 1.0);
                int inspirationThreshold = (int)Math.Round(0.5 * this.etCO2, 0);

                for (int i = 0; i < samples.Count; i++)
                {
                    int val = samples[i];
                    if ((val > 0 && isInspired))
                    {
                        int diffVal = this.etCO2 - val;
                        if (diffVal > inspirationThreshold)
                            samples[i] = 0;
                        else
                            samples[i] = this.etCO2;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Span in ms between the oldest and newest buffered keys; it stays 0 until more than two
        /// keys are buffered. For example, keys 100, 110 and 150 give 50.
        /// </summary>
        private int MillisOfBufferedData
        {
            get
            {
                if (this.cachedWaveData.Count <= 1)
                    return 0;

                int dataMillis = 0;
                lock (locker)
                {
                    if (this.cachedWaveData.Count > 2)
                        dataMillis = (this.cachedWaveData.Last().Key - this.cachedWaveData.First().Key);
                }
                if (dataMillis >= 0)
                    return dataMillis;

                return 0;
            }
        }

        /// <summary>
        /// Looks for the timestamp one above, then the exact one, then one below, to allow for 1 ms
        /// jitter; throws if none of the three is buffered.
        /// </summary>
        private int FindClosestTimeStamp(int timeStampToCheck)
        {
            int timeStampToCheck2 = timeStampToCheck + 1;
            lock (locker)
            {
                // Checks timeStamp + 1, then timeStamp, then timeStamp - 1, so the later key wins
                // when several are buffered.
                for (; timeStampToCheck2 >= timeStampToCheck - 1; timeStampToCheck2--)
                {
                    if (this.cachedWaveData.ContainsKey(timeStampToCheck2))
                        return timeStampToCheck2;
                }
            }

            throw new ArgumentException("Timestamp not found");
        }

        /// <summary>
        /// The exception from FindClosestTimeStamp serves as the negative answer.
        /// </summary>
        internal bool HasTimeStamp(int timeStamp)
        {
            try
            {
                FindClosestTimeStamp(timeStamp);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only the two endpoints are checked, not the timestamps between them.
        /// </summary>
        internal bool HasDataInTimeRange(int minTimeStamp, int maxTimeStamp)
        {
            try
            {
                FindClosestTimeStamp(minTimeStamp);
                FindClosestTimeStamp(maxTimeStamp);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes keys below timeStamp - 1. For timeStamp 500, key 498 is removed while 499 and
        /// 500 stay.
        /// </summary>
        internal void RemoveDataBefore(int timeStamp)
        {
            lock (locker)
            {
                try
                {
                    //get list of keys (timestamps) to remove - data up until but NOT including the provided timestamp
                    System.Collections.Generic.List<int> waveDataTimeStampKeysToRemove = new System.Collections.Generic.List<int>();
                    // Keys are collected first and removed afterwards, because a SortedDictionary
                    // cannot be modified while it is enumerated.
                    foreach (KeyValuePair<int, int> kvp in this.cachedWaveData)
                    {
                        if (kvp.Key >= timeStamp - 1)
                            break; //exit if wavedata older than timestamp not found

                        waveDataTimeStampKeysToRemove.Add(kvp.Key);
                    }

                    foreach (int key in waveDataTimeStampKeysToRemove)
                    {
                        this.cachedWaveData.Remove(key);
                    }
                }
                catch (Exception e)
                {
                    logger.Warn("Cannot remove {0} data before time {1}, {2}", waveType.ToString(), timeStamp, e.Message);
                    this.cachedWaveData.Clear(); //this operation has a tendancy to "get stuck" so need to ensure this isn't causing flatlined waveforms because the next removal attempt gets tripped up by the subsequent wave data added
                }
            }
        }

        internal void ClearCachedWaveData()
        {
            lock (locker) { this.cachedWaveData.Clear(); }
        }

        /// <summary>
        /// Builds a chunk starting at the oldest buffered key. First() throws on an empty buffer
        /// and the exception reaches the caller; a first key of 0 or below yields an empty list.
        /// </summary>
        private System.Collections.Generic.List<int> GetWaveData(int millisOfData)
        {
            try
            {
                int firstKey = -1;
                lock (locker)
                {
                    firstKey = this.cachedWaveData.First().Key;
                }
                int lastKey = firstKey + millisOfData;
                if (firstKey > 0 && HasDataInTimeRange(firstKey, lastKey))
                {
                    return GetWaveData(firstKey, lastKey);
                }
                else
                    return new System.Collections.Generic.List<int>();
            }
            catch { throw; }
        }

        /// <summary>
        /// Steps through every millisecond from the found start stamp to the found end stamp.
        /// Missing milliseconds repeat the last value seen (initially 0), each found key is
        /// removed, and each full sample period is averaged into one output value.
        /// </summary>
        private System.Collections.Generic.List<int> GetWaveData(int minTimeStamp, int maxTimeStamp)
        {
            try
            {
                System.Collections.Generic.List<int> samplesChunk = new System.Collections.Generic.List<int>();
                System.Collections.Generic.List<int> samples = new System.Collections.Generic.List<int>();
                int minStamp = FindClosestTimeStamp(minTimeStamp);
                int maxStamp = FindClosestTimeStamp(maxTimeStamp);

                int millisPointer = 0;
                int scaledMillisPerSample = GetSamplePeriodMillis(this.waveType);

                // This guard compares the requested timestamps, not the ones found within 1 ms.
                if (scaledMillisPerSample <= 0 || (maxTimeStamp - minTimeStamp) < scaledMillisPerSample)
                {
                    return samples;
                }

                int currentSample = 0;
                // For CO2, a 500 ms chunk from key 1000 walks 1000..1500: 501 milliseconds form
                // five full 100 ms groups, the final millisecond's partial group is not emitted,
                // and key 1500 is still removed.
                for (int timeStamp = minStamp; timeStamp <= maxStamp; timeStamp++)
                {
                    lock (locker)
                    {
                        if (cachedWaveData.TryGetValue(timeStamp, out int tempValue))
                        {
                            currentSample = tempValue;
                            this.cachedWaveData.Remove(timeStamp);
                        }
                        samplesChunk.Add(currentSample);
                        millisPointer++;
                    }

                    if (millisPointer == scaledMillisPerSample)
                    {
                        if (millisPointer != samplesChunk.Count)
                            logger.Warn("millis {0} != # samples {1}", millisPointer, samplesChunk.Count);
                        if (samplesChunk.Count > 0)
                        {
                            double accum = 0.0;
                            foreach (int v in samplesChunk)
                            {
                                accum += v;
                            }
                            int avg = (int)Math.Round(accum / samplesChunk.Count, 0);
                            samples.Add(avg);
                            samplesChunk.Clear();
                        }
                        millisPointer = 0;
                    }
                }
                return samples;
            }
            catch { throw; }
        }

        /// <summary>
        /// Returns Int32.MinValue when the buffer is empty.
        /// </summary>
        internal int MinTimeStamp
        {
            get
            {
                if (this.cachedWaveData.Count > 0)
                {
                    KeyValuePair<int, int> firstPair;
                    int firstValue;
                    lock (locker)
                    {
                        firstPair = this.cachedWaveData.First();
                        firstValue = firstPair.Key;
                    }
                    return firstValue;
                }
                return Int32.MinValue;
            }
        }

        /// <summary>
        /// Returns Int32.MinValue when the buffer is empty.
        /// </summary>
        internal int MaxTimeStamp
        {
            get
            {
                if (this.cachedWaveData.Count > 0)
                {
                    KeyValuePair<int, int> last;
                    int lastValue;
                    lock (locker)
                    {
                        last = this.cachedWaveData.Last();
                        lastValue = last.Key;
                    }
                    return lastValue;
                }
                return Int32.MinValue;
            }
        }

        /// <summary>
        /// Write-only; sets the reference level FixInspriationCO2 compares against, which is 35
        /// until set.
        /// </summary>
        internal int EtCO2
        {
            set { this.etCO2 = value; }
        }
    }

    /// <summary>
    /// Estimates a respiratory rate from CO2 samples in one-second steps and reports it through
    /// RRUpdateEvent.
    /// </summary>
    public class PosPressVentilation //assumption is that inspiration/expiration will be steady-state 
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        internal delegate void RRUpdateEventHandler(object sender, int rr);
        internal event RRUpdateEventHandler RRUpdateEvent;

        private enum BreathStateQueueType { FifteenSecs, SixtySecs };

        internal enum VentilationStateType { Inspiration, Expiration, Apnea };
        internal VentilationStateType CurrVentState = VentilationStateType.Apnea;

        /// <summary>
        /// Static, like the fields below, so every instance shares them, and Reset on any instance
        /// clears them for all.
        /// </summary>
        private static Queue<int> breathStateQueue15 = new Queue<int>(15);
        private static System.Collections.Generic.List<KeyValuePair<int, int>> co2SampleQueue = new System.Collections.Generic.List<KeyValuePair<int, int>>(250);

        private static double rr = 0.0;
        private static uint prevMillis = 0;
        private static uint updateRRMillis = 0;
        private const uint UPDATE_RR_TIME = 3000;
        private static double prevCO2Samp = 0.0;
        public bool Started { get; private set; }

        public PosPressVentilation()
        {
            Reset();
        }
        public void Stop()
        {
            Reset();
        }
        public void Start()
        {
            Started = true;
        }

        /// <summary>
        /// rr restarts at 12, so the first smoothed rate blends from 12.
        /// </summary>
        private void Reset()
        {
            Started = false;
            prevCO2Samp = 0.0;
            rr = 12.0;
            prevMillis = updateRRMillis = 0;

            breathStateQueue15.Clear();
            co2SampleQueue.Clear();
        }

        /// <summary>
        /// Keys are timestamps in ms and values are raw CO2 readings. Only samples at or after
        /// currTimeStamp are queued, so overlapping snippets add no duplicates as long as
        /// currTimeStamp advances. Started is not checked here.
        /// </summary>
        public void AnalyzeCO2Samples(System.Collections.Generic.List<KeyValuePair<int, int>> co2SampleSnippet, int currTimeStamp, double etCO2)
        {
            foreach (KeyValuePair<int, int> q in co2SampleSnippet) //add any new samples to the queue
            {
                if (q.Key >= currTimeStamp) //New sample
                    co2SampleQueue.Add(q);
            }

            // Nothing is analysed while no samples are queued. Analysis runs only once more
            // than 1000 ms of samples are queued.
            if (co2SampleQueue.Count == 0)
                return;
            int currSample = co2SampleQueue.First().Key;
            // At most one second is analysed per call; anything further queued waits for later
            // calls.
            if (co2SampleQueue.Last().Key - currSample > 1000) //every 1000 milliseconds calculate
            {
                int dt = 0;
                int breathState = 0;
                double threshold = (etCO2 / 2.0);
                int index = 1;
                // Sums the gaps between consecutive samples until they reach 1000 ms, scaling each
                // value like the CO2 wave. The first queued sample serves only as a time
                // reference. prevCO2Samp carries over between calls, so a crossing at a second
                // boundary still counts. With etCO2 40 the threshold is 20, and samples scaling to
                // 12 then 25 mark a breath.
                while (dt < 1000 && index < co2SampleQueue.Count)
                {
                    int dMillis = co2SampleQueue[index].Key - co2SampleQueue[index - 1].Key;
                    dt += dMillis;
                    double t = 0.00017803410230692076 * co2SampleQueue[index].Value;
                    index++;

                    if (t >= threshold && prevCO2Samp < threshold)
                        breathState = 1;

                    prevCO2Samp = t;
                }
                // Removes every sample examined, including the last one whose value was tested.
                co2SampleQueue.RemoveRange(0, index); /* remove the processed items from array */
                // The remaining queue is empty when every sample was consumed by the loop above.
                if (co2SampleQueue.Count > 0)
                {
                    currSample = co2SampleQueue.First().Key;
                    if (co2SampleQueue.Last().Key - currSample > 1000)
                    {
                        /* Something wrong - clear queue, restart */
                        co2SampleQueue.Clear();
                    }
                }

                // One entry per analysed second: 1 if a rising crossing occurred, else 0.
                breathStateQueue15.Enqueue(breathState); /* put breath 1 or 0 into queue */

                while (breathStateQueue15.Count > 15) /* store 15 seconds worth */
                    breathStateQueue15.Dequeue();

                updateRRMillis += 1000;

                int count15 = CountUniqueExpirations(BreathStateQueueType.FifteenSecs);

                // When the rate has fallen below 4, a single breath as the newest entry after at
                // least nine breath-free seconds reports 20 immediately and restarts the 3-second
                // timer; rr itself is not changed.
                if (rr < 4.0 && ExpirationAfterApnea()) /* after apnea */
                {
                    logger.Info("PosPressVentilation: Expiration after Apnea detected --------------");
                    this.RRUpdateEvent(this, 20);
                    updateRRMillis = 0;
                    return;
                }

                // Reports every 3000 ms of analysed data; subtracting rather than zeroing keeps
                // any excess for the next period.
                if (updateRRMillis >= UPDATE_RR_TIME)
                {
                    if (Apnea())
                    {
                        logger.Info("PosPressVentilation: Apnea detected -----------------");
                        rr = 0.0; /* assume apnea */
                        this.RRUpdateEvent(this, 0);
                    }
                    else
                    {
                        // For example, rr 12 with four breath-seconds gives 0.8 * 12 + 0.8 * 4 =
                        // 12.8, reported as 13; rr 12 with three gives 12.0.
                        rr = 0.8 * rr + 0.8 * count15; /* 12 second average - smoothes stuff out */
                        logger.Info("PosPressVentilation: CO2 RR = {0} updateRRMillis = {1}", (int)Math.Round(rr, 0), updateRRMillis);
                        // Rates of 4.5 or below are reported as 0.
                        if (rr > 4.5)
                            this.RRUpdateEvent(this, (int)Math.Round(rr, 0));
                        else
                            this.RRUpdateEvent(this, 0);
                    }

                    updateRRMillis -= UPDATE_RR_TIME;
                }
            }
        }

        /// <summary>
        /// True only when at least 10 entries are queued and the newest entry is the sole 1.
        /// </summary>
        private bool ExpirationAfterApnea() //Breath starts with Just one Expiration
        {
            if (breathStateQueue15.Count >= 10)
            {
                int counter = 0;
                bool expirPresent = false;
                bool onlyOneExpirPresent = true;
                foreach (int state in breathStateQueue15)
                {
                    counter++;

                    if ((counter == breathStateQueue15.Count) && (state == 1))
                        expirPresent = true;
                    else if ((counter < breathStateQueue15.Count) && (state == 1))
                    {
                        onlyOneExpirPresent = false;
                        break;
                    }
                }
                return (expirPresent & onlyOneExpirPresent);
            }
            else
                return false;
        }

        /// <summary>
        /// Needs a full 15 entries; enumeration runs oldest first, so counter &gt; 5 checks only
        /// the newest 10 seconds for a breath.
        /// </summary>
        private bool Apnea()
        {
            if (breathStateQueue15.Count >= 15)
            {
                bool apnea = true;
                int counter = 0;

                foreach (int state in breathStateQueue15)
                {
                    counter++;
                    if ((counter > 5) && (state == 1))
                        apnea = false;
                }
                return apnea;
            }
            return false;
        }

        /// <summary>
        /// Counts the seconds within the last 15 that held a rising crossing.
        /// </summary>
        private int CountUniqueExpirations(BreathStateQueueType queueType)
        {
            int count = 0;

            foreach (int tmp in breathStateQueue15) //not thread-safe!  
            {
                if (tmp == 1)
                    count++;
            }
            return count;
        }
    }
}
