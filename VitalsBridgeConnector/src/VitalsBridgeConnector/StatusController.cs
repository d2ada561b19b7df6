/*
 * Watches the link to the device by sending a status request every 3000 ms through CommController
 * and checking the shared Settings.CommunicationFromVBRecieved flag, which it clears on each tick
 * that finds it set. A tick that finds the flag unset sends a second request and counts a miss.
 * The fourth consecutive miss raises CommunicationTroubles, whose handler (added in Start) stops
 * the timer and disconnects. Stop, also run by the finalizer, detaches the handlers and disposes
 * the timer, and it copes with Start never having run.
 */
using NLog;
using System;
using System.Threading.Tasks;
using System.Timers;
using VitalsBridgeCommon = VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    class StatusController
    {
        /// <summary>
        /// Public delegate field; Start adds HandleCommunicationTroubles to it and Stop removes it.
        /// </summary>
        public EventHandler CommunicationTroubles;

        internal StatusController(CommController commCont)
        {
            this.commCont = commCont;
        }

        ~StatusController()
        {
            Stop();
        }

        internal void Start()
        {
            // AutoReset keeps its default, so Elapsed fires every 3 s on a thread-pool thread
            // until the timer is stopped.
            timer = new System.Timers.Timer
            {
                Interval = 3000
            };
            timer.Elapsed += TimerElapsed;
            timer.Start();
            CommunicationTroubles += HandleCommunicationTroubles;

        }

        private void HandleCommunicationTroubles(object sender, EventArgs e)
        {
            // Stopping the timer first keeps further ticks from requesting status while the
            // connection is torn down.
            timer.Stop();
            commCont?.Disconnect();
        }

        internal void Stop()
        {
            logger.Info($"Stopping StatusController.");

            if (CommunicationTroubles != null)
                CommunicationTroubles -= HandleCommunicationTroubles;

            if (timer != null)
            {
                timer.Stop();
                timer.Elapsed -= TimerElapsed;
                timer.Dispose();
            }

        }

        private async void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            await RequestStatus();

            // Clearing the flag makes the next tick judge only responses that arrive after this
            // one.
            if (Settings.CommunicationFromVBRecieved)
            {
                noVBCommunicationCnt = 0;
                Settings.CommunicationFromVBRecieved = false;
            }
            else
            {
                // Seconds since the last answered tick, based on misses already counted: e.g. the
                // third consecutive miss logs 2 × 3000 / 1000 = 6.
                logger.Warn("No VitalsBridge response to Status request for {0} seconds.", (noVBCommunicationCnt * timer.Interval) / 1000);

                // retrying:
                await RequestStatus();

                // Pre-increment: misses 1 to 3 only log and retry, the fourth raises
                // CommunicationTroubles, and the count then restarts at 0.
                if (++noVBCommunicationCnt >= MAX_NO_RESPONSE_TO_STATUS_REQ)
                {
                    logger.Warn("No VitalsBridge response to multiple Status requests, disconnecting...", (noVBCommunicationCnt * timer.Interval) / 1000);
                    CommunicationTroubles?.Invoke(this, EventArgs.Empty);
                    noVBCommunicationCnt = 0;
                }
            }
        }

        internal async Task RequestStatus()
        {
            // A request is sent only over a connected CommController; otherwise the reason is
            // logged and nothing is sent.
            if (commCont != null && commCont.Connected)
            {
                await commCont.SetupAndSendJSONMessage<VitalsBridgeCommon.StatusRequest>(new VitalsBridgeCommon.StatusRequest { requestNetworkStatus = true });
                logger.Info("Request Status");
            }
            else
            {
                if (commCont == null)
                    logger.Info("Unable to Request Status, commCont is null.");
                else
                    logger.Info("Unable to Request Status, commCont is not Connected.");
            }
        }
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private CommController commCont;
        private System.Timers.Timer timer;
        private int noVBCommunicationCnt;
        private const int MAX_NO_RESPONSE_TO_STATUS_REQ = 4;
    }
}
