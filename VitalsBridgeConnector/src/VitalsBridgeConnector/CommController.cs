using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;
using VitalsBridge3.VitalsBridgeCommon;


namespace VitalsBridgeConnector
{
    using VBDisconnectEventHandler = CommController.VBDisconnectEventHandler;

    abstract internal class CommController
    {
        protected readonly CommType commType = CommType.Unknown;
        protected ConnectionType connType;
        protected JSONProcessor jsonProcessor;
        protected CancellationTokenSource cancelTokenSource;
        public string statusStr = string.Empty;                             // updated with connection status or other detail
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        protected CommController(CommType commType)
        {
            this.commType = commType;
            this.jsonProcessor = JSONProcessor.Instance;
        }

        ~CommController()
        {
        }

        internal ConnectionType TypeOfConnection
        {
            get { return connType; }
        }

        internal async Task StartReadingAsync()
        {

            // Note: A connecting client will send a connection Id and wait for the VB
            // to respond. 

            try
            {
                if (this.Connected) // should be connected now!
                {
                    logger.Info("Ready to read data from VitalsBridge");
                    // A fresh token source per read session, so StopReadingAsync cancels only the
                    // loop started here.
                    this.cancelTokenSource = new CancellationTokenSource();
                    // this starts an infinite read - not on a thread per se - a Task, probably executed on the main thread (async/await).
                    // this function should ideally return immediately - but because of the nature of the read stream
                    // the return only happens when the connection ends or times out.
                    await this.ReadAndProcessDataAsync(this.cancelTokenSource.Token);
                    // ReadAndProcessDataAsync only returns when the link ends, times out or is
                    // cancelled, so this check decides whether the loss is reported.
                    if (this.Connected == false)
                    {
                        // if read returns with Connected == false, fire the disconnect event.
                        // The user will have to re-connect manually.
                        logger.Info("No longer connected, Firing VBDisconnectEvent");
                        this.VBDisconnectEvent(this);
                    }
                }
                else
                {
                    logger.Info("Never connected, Firing VBDisconnectEvent");
                    this.VBDisconnectEvent(this);
                }
            }
            catch (Exception ex)
            {
                logger.Warn("StartReadingAsync() exception: {0}", ex.Message);
            }
        }

        internal void StopReadingAsync()
        {
            // Null before the first StartReadingAsync, so stopping early does nothing.
            if (this.cancelTokenSource != null)
            {
                this.cancelTokenSource.Cancel();
            }
        }

        protected async Task<bool> SendData(string serializedJSONData)
        {
            try
            {
                // Sends are refused once MessageNotSentCnt passes 9, so after ten straight
                // failures the link is treated as dead even if Connected still reads true.
                if (this.Connected && MessageNotSentCnt <= 9)
                {
                    // adjoin length of packet to the packet - a mini-header:
                    if (serializedJSONData.Length < 10000)
                    {
                        string len = string.Format("{0:0000}", serializedJSONData.Length);
                        // Frame is STX, a four-digit zero-padded length, the JSON, then ETX. A
                        // 57-char payload becomes (char)2 + "0057" + payload + (char)3, 63 chars
                        // in all. The length counts only the JSON, not the header or the two
                        // control chars.
                        serializedJSONData = (char)2 + len + serializedJSONData + (char)3;
                        // ASCII encoding turns any non-ASCII char into '?', which keeps the byte
                        // count equal to the char count the header gives.
                        await this.SendByteData(Encoding.ASCII.GetBytes(serializedJSONData));
                        // Any successful send resets the failure streak, so only consecutive
                        // failures lead to a disconnect.
                        MessageNotSentCnt = 0;
                        return true;
                    }
                    else
                    {
                        logger.Warn("Serialized JSON data packet length exceeds maximum (9999 bytes), not sending.");
                        return false;
                    }
                }
                else
                {
                    logger.Info("Message Not Sent Count = {0}", (++this.MessageNotSentCnt));
                    if (MessageNotSentCnt > 9)
                    {
                        // The counter is reset before firing so a later reconnect on this instance
                        // starts with a clean count.
                        MessageNotSentCnt = 0;
                        // Cancelling the read loop first keeps ReadAndProcessDataAsync from
                        // running on a link that is being reported as gone.
                        this.StopReadingAsync();
                        // Invoked without a null check, so this throws if no handler is attached;
                        // the outer catch then counts it as another failure.
                        this.VBDisconnectEvent(this);
                    }
                    return false;
                }
            }
            catch (System.IO.IOException ex)
            {
                logger.Warn("System.IO.IOException: sendData() data {0} not sent: {1} ", serializedJSONData, ex.Message);
                // Exceptions from SendByteData count toward the same ten-failure limit but never
                // fire the disconnect here; that happens on the next refused send.
                this.MessageNotSentCnt++;
                return false;
            }
            catch (Exception ex)
            {
                this.MessageNotSentCnt++;
                logger.Warn("Exception: sendData() data {0} not sent: {1} ", serializedJSONData, ex.Message);
                return false;
            }
        }

        private int MessageNotSentCnt = 0;

        protected abstract Task ReadAndProcessDataAsync(CancellationToken cancelToken);

        /// <summary>
        /// Hands what the stream delivers to the JSON processor until it ends, fails or is cancelled.
        /// </summary>
        protected async Task ReadStreamAsync(System.IO.Stream stream, CancellationToken cancelToken)
        {
            byte[] buffer = new byte[4096];
            while (this.Connected && !cancelToken.IsCancellationRequested)
            {
                int count;
                try
                {
                    count = await stream.ReadAsync(buffer, 0, buffer.Length, cancelToken);
                }
                catch (Exception ex)
                {
                    logger.Info("Read from VitalsBridge ended: {0}", ex.Message);
                    return;
                }
                if (count == 0)
                {
                    return;
                }
                Settings.CommunicationFromVBRecieved = true;
                try
                {
                    this.jsonProcessor.ProcessIncomingData(Encoding.ASCII.GetString(buffer, 0, count));
                }
                catch (Exception ex)
                {
                    logger.Warn("Cannot process data from VitalsBridge: {0}", ex.Message);
                }
            }
        }

        protected abstract Task SendByteData(byte[] dataToSend);

        abstract internal void CloseConnection();


        // derived SppDevice class needs to be able to fire this event. Events cannot
        // generally be invoked outside of the class in which they are defined. There
        // are two ways to work around this, one is to wrap the event invocation in a 
        // method, the second is to raise the event from sender.

        public void Disconnect()
        {
            this.CloseConnection();
            // Unlike the other fire sites, this one tolerates having no subscribers.
            this.VBDisconnectEvent?.Invoke(this);
        }


        abstract internal Task SendDisconnectMessage();

        abstract internal bool Connected
        {
            get;
        }

        internal event VBDisconnectEventHandler VBDisconnectEvent;

        internal delegate void VBDisconnectEventHandler(object sender);

        internal async Task<bool> SendCalListRequest(CalType calType)
        {
            try
            {
                CalListRequest req = new CalListRequest();
                req.CalibType = calType;
                // Over serial or Bluetooth the request goes out twice; the first copy's result is
                // ignored and only the second decides the return value.
                if (this.connType == ConnectionType.SerialOrBluetooth)
                {
                    // just spoof the first one because for some reason 
                    // we first read data from the serial port as though it
                    // were always something else. Not sure why this is!
                    await this.SetupAndSendJSONMessage<CalListRequest>(req);
                }
                return await this.SetupAndSendJSONMessage<CalListRequest>(req);
            }
            catch (Exception ex)
            {
                logger.Warn("SendCalListRequest(): {0}", ex.Message);
                return false;
            }
        }

        internal async Task<bool> SendSystemTimeUpdate()
        {
            try
            {
                DateTimeStamp dateTime = new DateTimeStamp();
                DateTime dt = DateTime.Now;
                // DateTime.Now is already local, so ToLocalTime leaves it unchanged; the string
                // uses DateTimeStamp.format for the device to parse.
                dt = dt.ToLocalTime();
                dateTime.DateTimeStr = dt.ToString(DateTimeStamp.format);
                logger.Info("Requesting VitalsBridge to update system date/time to {0}", dateTime.DateTimeStr);
                return await this.SetupAndSendJSONMessage<DateTimeStamp>(dateTime);
            }
            catch (Exception ex)
            {
                logger.Warn("Cannot update VitalsBridge system date/time: {0}", ex.Message);
                return false;
            }
        }

        internal async Task<bool> RequestServerLogEntries(bool enabled)
        {
            LogRequest logRequest = new LogRequest();
            logRequest.sendLogEntriesToClient = enabled;
            return await this.SetupAndSendJSONMessage<LogRequest>(logRequest);
        }

        internal async Task<bool> SetupAndSendLegacyVitals(VitalsDataLegacy v)
        {
            try
            {
                MessageWrapper<VitalsDataLegacy> mw = new MessageWrapper<VitalsDataLegacy>();
                mw.Message = v;

                // serialize to JSON
                string json = JsonConvert.SerializeObject(mw);
                // The device expects the type name "VitalsData", so every occurrence of the legacy
                // name in the JSON, values included, is renamed before sending.
                json = json.Replace("VitalsDataLegacy", "VitalsData");
                logger.Info("Sending legacy VitalsData {0}", json);
                // send data
                return await this.SendData(json);
            }
            catch (Exception ex)
            {
                logger.Warn(string.Format("SetupAndSendLegacyVitals() Exception: {0} ", ex.Message));
                return false;
            }
        }

        internal async Task<bool> SetupAndSendJSONMessage<T>(T objectToSerializeAsJSON)
        {
            // Checked before serializing so nothing is built when disconnected; this early return
            // does not raise MessageNotSentCnt, unlike a refusal inside SendData.
            if (!this.Connected)
            {
                return false;
            }
            try
            {
                MessageWrapper<T> mw = new MessageWrapper<T>();
                mw.Message = objectToSerializeAsJSON;
                // serialize to JSON
                string json = JsonConvert.SerializeObject(mw);
                // send data
                return await this.SendData(json);
            }
            catch (Exception ex)
            {
                // GetType() on a null argument would throw inside this catch and escape the
                // method.
                logger.Warn(string.Format("SetupAndSendJSONMessage() Exception: {0} {1} ", objectToSerializeAsJSON.GetType().ToString(), ex.Message));
                return false;
            }
        }
    }
}
