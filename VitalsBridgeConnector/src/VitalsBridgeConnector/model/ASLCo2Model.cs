namespace VitalsBridgeConnector.model
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Timers;
    using NLog;
    using VitalsBridge3.VitalsBridgeCommon;
    using VitalsBridge3.VitalsBridgeCommon.json;
    using ASLRespEventArgs = VitalsBridge3.VitalsBridgeCommon.json.ASLResp;

    /// <summary>
    /// Buffers timed lung-position samples and, on a 500 ms timer, turns turning points into
    /// inspiration and expiration events; the sample list and timer are static, so every instance
    /// shares them.
    /// </summary>
    internal class ASLCo2Model
    {
        private readonly int deadSpaceVol = 100;

        private bool Started = false;

        private static System.Timers.Timer timer;

        /// <summary>
        /// The timer this instance made; it is the shared one until a newer instance replaces it.
        /// </summary>
        private readonly System.Timers.Timer ownTimer;

        /// <summary>
        /// Guards the shared sample list, which the data thread fills while the timer analyses it.
        /// </summary>
        private static readonly object lungPosLock = new object();

        /// <summary>
        /// Checked only when inactive seconds, truncated to whole seconds, are a multiple of 15, so
        /// the first clear after 30 s comes at 45 s.
        /// </summary>
        private const double SECS_INACTIVE_THRESHOLD = 30; // Must be longer than SECS_NO_VALID_BREATHS_THRESH

        private const double SECS_NO_VALID_BREATHS_THRESH = 10;

        private static Logger logger = LogManager.GetCurrentClassLogger();

        internal ASLCo2Model(int DeadSpaceVol = 100)
        {
            this.deadSpaceVol = DeadSpaceVol;
            // Each new instance stops and replaces the shared timer, so only the most recent
            // instance's handler is attached to a running timer.
            ASLCo2Model.timer?.Dispose();
            ASLCo2Model.timer = this.ownTimer = new System.Timers.Timer();
            ASLCo2Model.timer.Interval = 500;
            ASLCo2Model.timer.Elapsed += this.Timer_Elapsed;
            Reset();
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ASLCo2Model()
        {
            if (this.ownTimer != null)
            {
                this.ownTimer.Enabled = false;
                // Dispose runs from the finalizer too, touching only this instance's own timer.
                this.Dispose();
            }
        }

        /// <summary>
        /// Metric indicating if the ASLCo2 data had been started
        /// </summary>
        internal bool IsStarted => this.Started;

        private double secsInactive;

        private double secsNoValidBreaths;

        private double secsNoExpiration;

        private static List<LungPos> LungPosList = new List<LungPos>();

        internal delegate void ASLRespEventHandler(object sender, ASLRespEventArgs aslResp);

        internal event ASLRespEventHandler ASLRespEvent;

        internal void Stop()
        {
            this.Reset();
        }

        internal void Dispose()
        {
            if (this.ownTimer != null)
            {
                this.ownTimer.Elapsed -= this.Timer_Elapsed;
                this.ownTimer.Dispose();
            }
        }

        internal void Start()
        {
            lock (lungPosLock)
            {
                ASLCo2Model.LungPosList.Clear();
            }
            ASLCo2Model.timer.Start();   // Initiating Timer for reading Vitals
            this.Started = true;
        }

        private void Reset()
        {
            ASLCo2Model.timer.Stop();
            lock (lungPosLock)
            {
                ASLCo2Model.LungPosList.Clear();
            }
            this.Started = false;
        }

        internal void AddLungPos(ulong millis, double lungPos)
        {
            // Samples are taken only while the timer runs, so nothing is buffered before Start or
            // after Stop.
            if (ASLCo2Model.timer.Enabled)
            {
                lock (lungPosLock)
                {
                    secsInactive = 0;   // Resetting the inactivity period.
                    // Each stored value is the mean of the new sample and the previous stored value,
                    // e.g. a stored 200 and a new 300 store 250; the first sample is kept as is.
                    if (ASLCo2Model.LungPosList.Count > 0)
                    {
                        // averaging the lungPos with the previous item in the list to catch high/low data. 

                        var posAvg = .5 * ASLCo2Model.LungPosList[ASLCo2Model.LungPosList.Count - 1].pos
                         + .5 * lungPos;
                        ASLCo2Model.LungPosList.Add(new LungPos(millis, posAvg));
                    }
                    else
                    {
                        ASLCo2Model.LungPosList.Add(new LungPos(millis, lungPos));
                    }
                }
            }
        }

        /// <summary>
        /// At least three samples are needed before a direction change can be seen.
        /// </summary>
        private bool HasBreathDataToAnalyze => ASLCo2Model.LungPosList.Count >= 3;

        /// <summary>
        /// Seconds from first to last buffered sample, e.g. 1000 ms to 9500 ms gives 8.5; returns
        /// -1 with fewer than two samples, and clears the whole buffer when time does not run
        /// forward.
        /// </summary>
        private static double BreathLength
        {
            get
            {
                if (ASLCo2Model.LungPosList.Count >= 2)
                {
                    var t0 = ASLCo2Model.LungPosList[0].ms;
                    var tmax = ASLCo2Model.LungPosList[ASLCo2Model.LungPosList.Count - 1].ms;

                    if (t0 >= tmax)
                    {
                        ASLCo2Model.LungPosList.Clear();
                        logger.Warn("ASL position data t0>max, removing data.");
                        return -1;
                    }
                    var breathLenInMilli = (tmax - t0);
                    return breathLenInMilli / 1000.0;
                }
                return -1;
            }
        }

        /// <summary>
        /// Clips long breaths. If the recorded breath is longer than 8.0 secs, create an artificial inhalation
        /// event of 5.0 secs, trimming the recorded LungPosList by this time period. Afterwards, adjacent
        /// values with the same timestamp are removed.
        /// </summary>
        /// <returns>The inhalation event to fire, or null if none was generated.</returns>
        private static ASLRespEventArgs TrimLungPosData()
        {
            ASLRespEventArgs time1Resp = null;
            var deleteCandidates = new List<LungPos>();
            // Above 8 s, every sample less than 5 s after the first is dropped and the first
            // sample at or past 5 s becomes the new start; the event's max and min come from the
            // first sample and that one.
            if (BreathLength > 8.0)
            {
                logger.Info("Long breath detected, firing inspiration and trimming lung position data.");
                var t1 = ASLCo2Model.LungPosList[0].ms;      // First item in the list
                deleteCandidates.Add(ASLCo2Model.LungPosList[0]);       // Always delete the first item since it is the aggregrated pos
                                                                        // So ... loop from 1, skipping parens removal below.
                for (var i = 1; i < ASLCo2Model.LungPosList.Count; i++)
                {
                    var deltaTMillis = (ASLCo2Model.LungPosList[i].ms - t1);
                    if (deltaTMillis / 1000.0 >= 5.0)
                    {
                        // Build insp breath item
                        time1Resp = new ASLRespEventArgs()
                        {
                            respState = RespStateType.Insp,
                            ms = 5000,
                            max = (int)(ASLCo2Model.LungPosList[0].pos > ASLCo2Model.LungPosList[i].pos ? ASLCo2Model.LungPosList[0].pos : ASLCo2Model.LungPosList[i].pos),
                            min = (int)(ASLCo2Model.LungPosList[0].pos < ASLCo2Model.LungPosList[i].pos ? ASLCo2Model.LungPosList[0].pos : ASLCo2Model.LungPosList[i].pos)
                        };
                        break;
                    }
                    else
                    {
                        deleteCandidates.Add(ASLCo2Model.LungPosList[i]);
                    }
                }
                foreach (var lp in deleteCandidates)
                {
                    ASLCo2Model.LungPosList.Remove(lp);
                }
                deleteCandidates.Clear();
            }
            // Now, remove any pairwise values with the same timestamp
            for (var i = 1; i < ASLCo2Model.LungPosList.Count; i++)
            {
                if (ASLCo2Model.LungPosList[i].ms == ASLCo2Model.LungPosList[i - 1].ms)
                {
                    deleteCandidates.Add(ASLCo2Model.LungPosList[i]);
                    logger.Info("Removing value {0} at time {1}, similar to adjacent value {2} at time {3}.",
                        (int)ASLCo2Model.LungPosList[i - 1].pos, ASLCo2Model.LungPosList[i - 1].ms,
                        (int)ASLCo2Model.LungPosList[i].pos, ASLCo2Model.LungPosList[i].ms);
                }
            }
            foreach (var lp in deleteCandidates)
            {
                ASLCo2Model.LungPosList.Remove(lp);
            }
            return time1Resp;
        }

        private string LungPosListAsString()
        {
            var sb = new StringBuilder();
            sb.Append("[");
            foreach (var lp in ASLCo2Model.LungPosList)
            {
                // Round to nearest mmHg for display.
                sb.Append(string.Format("({0},{1})", lp.ms, Math.Round(lp.pos, 0)));
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Index i-1 is a peak when the slope turns from rising to falling and a trough when it
        /// turns from falling to rising; flat steps keep the last nonzero slope so a plateau still
        /// counts.
        /// </summary>
        private List<RespInflectPt> FindInflectionPoints()
        {
            var prevZi = 0.0;
            var inflectionPts = new List<RespInflectPt>();
            for (var i = 1; i < ASLCo2Model.LungPosList.Count; i++)
            {
                var zi = ASLCo2Model.LungPosList[i].pos - ASLCo2Model.LungPosList[i - 1].pos;
                // Check for local extremum <=>
                // dz/dt (local extremum) = 0 near the local maximum
                // zi+1 = zi =>  zi+1 - zi = 0
                // so, zi+1 - zi > 0 for local max inhalation
                if ((zi > 0.0) && prevZi < 0.0)
                { // Found local max, expiratory inflection pt
                    // A trough ends an expiration, so it is tagged Exp.
                    inflectionPts.Add(new RespInflectPt(i - 1, RespStateType.Exp));
                }
                if (zi < 0.0 && prevZi > 0.0)
                {
                    // A peak ends an inspiration, so it is tagged Insp.
                    inflectionPts.Add(new RespInflectPt(i - 1, RespStateType.Insp));
                }
                // Reset the zValue for the case that Z(t) was constant at LocalMax or LocalMin
                // i.e. zi+1 - zi = 0
                if (zi != 0.0)
                {
                    prevZi = zi;
                }
            }
            return inflectionPts;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The shared sample list is also filled by AddLungPos on the data thread.
            lock (lungPosLock)
            {
                try
                {
                    if (this.HasBreathDataToAnalyze)
                    {
                        // Counted on every tick that has data, and reset only by an expiration that
                        // clears the dead space.
                        secsNoExpiration += ASLCo2Model.timer.Interval / 1000.0;
                        var time1Resp = TrimLungPosData();
                        if (time1Resp != null)
                        {
                            // Invoke throws if nothing is subscribed; the catch below then clears the
                            // buffer.
                            this.ASLRespEvent.Invoke(this, time1Resp); // Fire an Inspiration event to reflect breath depth.
                        }
                        else
                        {
                            secsNoValidBreaths += ASLCo2Model.timer.Interval / 1000.0;
                        }

                        while (this.HasBreathDataToAnalyze)
                        {
                            var inflectionPts = this.FindInflectionPoints();

                            if (inflectionPts.Count > 0)
                            {
                                var i = inflectionPts[0].i;
                                logger.Info("Inflection pt i: {0}; Resp Data: {1}", i, this.LungPosListAsString());
                                // With equal timestamps the event would last 0 ms, so the first sample
                                // is dropped and the search repeats.
                                if (ASLCo2Model.LungPosList[i].ms > ASLCo2Model.LungPosList[0].ms)
                                {
                                    var aslRespEvent = new ASLRespEventArgs();
                                    aslRespEvent.respState = inflectionPts[0].respState;
                                    // Round to nearest mmHg for display.
                                    int bpos = (int)Math.Round(ASLCo2Model.LungPosList[0].pos, 0);
                                    int ipos = (int)Math.Round(ASLCo2Model.LungPosList[i].pos, 0);
                                    // Event duration runs from the start of the buffer to the turning
                                    // point, e.g. 1200 ms to 3700 ms gives 2500.
                                    aslRespEvent.ms = (int)(ASLCo2Model.LungPosList[i].ms - ASLCo2Model.LungPosList[0].ms);
                                    var diff = Math.Abs(bpos - ipos);
                                    if (aslRespEvent.respState == RespStateType.Insp)
                                    {
                                        aslRespEvent.max = ipos;
                                        aslRespEvent.min = bpos;
                                    }
                                    else if (diff > this.deadSpaceVol)
                                    {
                                        // If we haven't received an exp in a while (after the Max) then fire an impromptu expiration.
                                        if (secsNoExpiration > 6.0)
                                        {
                                            var exp = new ASLRespEventArgs()
                                            {
                                                max = -1,
                                                min = -1,
                                                ms = -1,
                                                respState = RespStateType.Insp
                                            };
                                            this.ASLRespEvent.Invoke(this, exp); // Fire an Inspiration event to reflect breath depth.
                                        }
                                        secsNoExpiration = 0;
                                        aslRespEvent.max = bpos;
                                        aslRespEvent.min = ipos;
                                        // Expirations of 5 s or more are cut to 3500 ms, and the rest
                                        // is sent as a one-unit inspiration, e.g. 6200 ms splits into
                                        // 3500 Exp and 2700 Insp.
                                        if (aslRespEvent.ms >= 5000)
                                        {
                                            // default Zalrevel BTP has a 3.5 secs pause, so split the Exp
                                            int extraMs = aslRespEvent.ms - 3500;
                                            aslRespEvent.ms = 3500;
                                            this.ASLRespEvent.Invoke(this, aslRespEvent);// Fire!
                                                                                          // Insert an Insp event
                                            aslRespEvent = new ASLRespEventArgs();
                                            aslRespEvent.ms = extraMs;
                                            aslRespEvent.respState = RespStateType.Insp;
                                            aslRespEvent.max = ipos+1;
                                            aslRespEvent.min = ipos;// Force this Insp event above the deadspace
                                        }
                                        secsNoExpiration = 0;
                                    }
                                    else
                                    {
                                        aslRespEvent.max = ipos;
                                        aslRespEvent.min = bpos;
                                        aslRespEvent.respState = RespStateType.Insp;
                                        logger.Info("ASL expiration breath too small, sending as Insp breath: {0}", aslRespEvent.ToString());
                                    }
                                    // We keep getting valid breaths from the spirometer (even if in dead space)
                                    secsNoValidBreaths = 0;
                                    this.Started = true;
                                    logger.Info(aslRespEvent.ToString());
                                    this.ASLRespEvent.Invoke(this, aslRespEvent);// Fire!'
                                    // The turning point becomes the first sample, and so the start of
                                    // the next event.
                                    this.DeleteDataBefore(i);
                                }
                                else
                                {
                                    logger.Warn("time seq. error: {0} <= {1}", 
                                        ASLCo2Model.LungPosList[i].ms, ASLCo2Model.LungPosList[0].ms);
                                    ASLCo2Model.LungPosList.RemoveAt(0);
                                    continue;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        secsInactive += ASLCo2Model.timer.Interval / 1000.0;
                    }
                    int inactive = (int)secsInactive;
                    // Truncation means the 15 s modulo matches only on whole-second ticks, and the
                    // first match above 30 is 45.
                    if ((inactive > ASLCo2Model.SECS_INACTIVE_THRESHOLD) && inactive % 15 == 0 /* Once per 15 secs */)
                    {
                        this.Started = false;
                        logger.Info("No ASL data for {0} seconds.", inactive);
                        ASLCo2Model.LungPosList.Clear();
                    }
                    else if (this.Started && secsNoValidBreaths >= SECS_NO_VALID_BREATHS_THRESH)
                    {
                        // If for some reason the breath data becomes a wash (bad data) then bail out and go back to looking for valid ASL breath. 
                        // Once the ASL becomes valid again, it will take over from Zalrevel
                        ASLCo2Model.LungPosList.Clear();
                        this.Started = false;
                        logger.Info("ASL data received, but no valid breaths for {0} seconds, reverting to Zalrevel RR.", SECS_NO_VALID_BREATHS_THRESH);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Unable to analyze breath data: {0}", ex.Message);
                    // Any failure drops all buffered data, so analysis restarts from fresh samples.
                    if (ASLCo2Model.LungPosList != null)
                    {
                        ASLCo2Model.LungPosList.Clear();
                    } else  // Should never happen
                    {
                        ASLCo2Model.LungPosList = new List<LungPos>();
                    }
                }
            }
        }

        private void DeleteDataBefore(int index)
        {
            try
            {
                var newList = new List<LungPos>();
                for (var i = index; i < ASLCo2Model.LungPosList.Count; i++)
                {
                    newList.Add(ASLCo2Model.LungPosList[i]);
                }
                // The list is replaced, not changed in place, so code still holding the old list
                // keeps the old samples.
                ASLCo2Model.LungPosList = newList;
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to delete data in LungPosList: {0}", ex.Message);
            }
        }
    }
}
