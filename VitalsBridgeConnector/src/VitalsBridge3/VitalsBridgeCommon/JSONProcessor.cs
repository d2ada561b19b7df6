/*
 * Reassembles framed JSON messages from a socket stream, parses each one and raises a typed event
 * per message type; it also wraps outgoing objects in the same JSON envelope. Text from either
 * ProcessIncomingData overload is appended to a shared static buffer under a lock. GetJSONMsgs
 * cuts out each span from a 0x02 start character to a 0x03 end character and keeps any unfinished
 * tail for the next call. ProcessSingleJSONmsg checks each span's four-digit length prefix and
 * passes the JSON body to the parser chosen by ProcessDataFrom, which reads MessageType,
 * deserializes the matching MessageWrapper and raises the event while the lock is still held.
 * Errors from single messages are collected and thrown together after the whole batch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Text;

using Newtonsoft.Json;


using VitalsBridge3.VitalsBridgeCommon.json;


namespace VitalsBridge3.VitalsBridgeCommon
{
    /// <summary>
    /// Envelope used in both directions. MessageType is declared before Message.
    /// ExtractCmdTypeFromJSON reads the type from the first key/value pair of the text, so incoming
    /// JSON must carry MessageType first.
    /// </summary>
    internal class MessageWrapper<T>
    {
        /// <summary>
        /// Computed from the generic argument, not stored: for MessageWrapper&lt;VitalsData&gt; it
        /// is "VitalsData", the same string the parsers compare against. It has no setter, so
        /// deserializing fills only Message, and the caller's generic argument decides the target
        /// type.
        /// </summary>
        [JsonProperty]
        internal string MessageType => typeof(T).Name;

        /// <summary>
        /// JsonProperty is what makes Json.NET include this internal member, since by default it
        /// serializes only public members.
        /// </summary>
        [JsonProperty]
        internal T Message { get; set; }
    }

    /// <summary>
    /// JSONProcessor object contains logic responsible for building a JSON object from a properly formatted byte stream received
    /// from a socket
    /// </summary>
    // https://codereview.stackexchange.com/questions/233499/port-listener-to-receive-and-parse-json-messages/233512#233512
    public class JSONProcessor
    {
        /// <summary>
        /// Chooses which parser ProcessSingleJSONmsg calls: Server routes bodies to
        /// ParseJSONfromServer and Client to ParseJSONFromClient.
        /// </summary>
        internal enum JSONDataSource
        {
            Server,
            Client
        }

        /// <summary>
        /// Static and Server by default, so a process that receives client-sent messages must set
        /// it to Client before data arrives. It is read again for every message.
        /// </summary>
        internal static JSONDataSource ProcessDataFrom { get; set; } = JSONDataSource.Server;

        /// <summary>
        /// Used only for differences of ElapsedMilliseconds, so the moment it started does not
        /// affect the timings.
        /// </summary>
        private static readonly Stopwatch stopwatch;

        static JSONProcessor()
        {
            // Started once, when the type is first used, and never reset.
            stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Control character indicating start of JSON message
        /// </summary>
        private const char startJson = (char)0x02;

        /// <summary>
        /// Private constructor, so the static field behind Instance is the single object.
        /// </summary>
        private JSONProcessor() { }

        /// <summary>
        /// Write-only switch. While it is true, GetJSONMsgs throws away everything buffered and
        /// both parsers skip their work, so no events are raised.
        /// </summary>
        internal bool Disconnecting { set { disconnecting = value; } }

        private bool disconnecting = false;

        internal static JSONProcessor Instance { get { return instance; } }

        /// <summary>
        /// Holds text not yet cut into messages, including an unfinished frame from the previous
        /// call. In this code it is read and written only while locker is held, through
        /// ProcessReceivedData.
        /// </summary>
        private static readonly StringBuilder receivedData = new StringBuilder(2 * 1024);
        /// <summary>
        /// Guards receivedData for both ProcessIncomingData and FinishProcessingData. Event
        /// handlers raised during parsing run while it is held.
        /// </summary>
        private static readonly object locker = new object();

        private static readonly JSONProcessor instance = new JSONProcessor();

        /// <summary>
        /// Retrieve single-line JSON message(s) from receivedData
        /// </summary>
        /// <returns>List of string(s) containing JSON message(s)</returns>
        private List<string> GetJSONMsgs()
        {
            // Each returned string still begins with the 0x02 character and has no trailing 0x03.
            List<string> jsonMsgs = new List<string>();

            if (disconnecting)
            {
                // While disconnecting, pending data, including a partial frame, is dropped and an
                // empty list is returned.
                receivedData.Clear();
            }
            else
            {
                if (receivedData.Length > 0)
                {
                    // Scans a snapshot so the buffer can be cleared and refilled with only the
                    // leftover tail afterwards.
                    char[] charsReceived = receivedData.ToString().ToArray();
                    StringBuilder currentMsg = new StringBuilder();


                    // True between a start character and the next end character. Text seen while
                    // it is false is ignored.
                    bool getData = false;
                    foreach (char chr in charsReceived)
                    {
                        // The char is narrowed to its low byte before comparison. For text decoded
                        // by the byte[] overload, every char is already in the ASCII range.
                        byte b = (byte)chr;

                        // An end character closes the current span. Example: x[0x02]AB[0x03]y
                        // yields one message [0x02]AB. The leading x and trailing y are dropped
                        // because getData is false when they are read.
                        if (b == 0x03) // end character
                        {
                            string jsonMsg = currentMsg.ToString();
                            currentMsg.Clear();

                            // currentMsg is empty when an end character arrives without a start
                            // before it, so a stray end character produces nothing.
                            if (jsonMsg.Length > 0)
                            {
                                if (jsonMsg[0] == startJson)
                                {
                                    jsonMsgs.Add(jsonMsg);
                                }
                            }
                            // Resetting here lets the next 0x02 open a new span.
                            getData = false;
                        }
                        else if (b == 0x02 && getData == false) // start character
                        {
                            // The start character is kept as the first char of the message. A
                            // second 0x02 inside an open span does not restart it; it falls to the
                            // next branch and is kept as data.
                            getData = true;
                            currentMsg.Append(chr);
                        }
                        else if (getData)
                        {
                            currentMsg.Append(chr);
                        }
                    }
                    // Completed spans have already been copied out, so only an unfinished span is
                    // put back. Example: if the buffer ends with [0x02]0012{"a", those characters
                    // remain and the next ProcessIncomingData call completes them.
                    receivedData.Clear();
                    if (currentMsg.Length > 0)
                    {
                        receivedData.Append(currentMsg.ToString());
                        // Keeps at least 2 KB of capacity for the next appends.
                        receivedData.EnsureCapacity(2 * 1024);
                    }
                }
            }
            return jsonMsgs;
        }

        /// <summary>
        /// Parse each received JSON string into an object and set the properties from the JSON string
        /// </summary>
        /// <param name="jsonStr"></param>
        private int ProcessSingleJSONmsg(string jsonStr)
        {
            // GetJSONMsgs yields only strings that start with startJson, so the else branch fires
            // only if other input reaches this method.
            if (jsonStr[0] == startJson)
            {
                // Set when the declared and actual lengths differ by exactly one. It is appended
                // to any parse error so the mismatch shows up in the reported text.
                string offByOneExtraText = string.Empty;

                // The measured time covers the length check, deserialization and every event
                // handler raised for this message.
                long start = stopwatch.ElapsedMilliseconds;

                // A frame needs the start character, four length digits and a body, so it must
                // have at least 7 characters.
                if (jsonStr.Length > 6)
                {
                    // Characters 1 to 4 hold the body length in decimal. Example: [0x02]0012
                    // followed by a 12-character body gives sender 12 and receiver 12, a match. A
                    // 13-character body differs by 1 and only sets the note. A 15-character body
                    // throws.
                    string jsonLenStr = jsonStr.Substring(1, 4);
                    string jsonToParse = jsonStr.Substring(1 + 4);  // json text after startJson and packet length (4 characters)
                    // Convert.ToUInt16 parses the four characters as a decimal number. Non-numeric
                    // text throws FormatException, which is outside the try below and reaches
                    // ProcessReceivedData unchanged.
                    int sender = Convert.ToUInt16(jsonLenStr);
                    // A body longer than 65535 characters makes this conversion throw
                    // OverflowException.
                    int receiver = Convert.ToUInt16(jsonToParse.Length);
                    if (sender != receiver)
                    {
                        int dif = Math.Abs(sender - receiver);
                        // A difference of exactly one is tolerated; 2 or more rejects the frame
                        // before any parsing.
                        if (dif < 2)
                        {
                            offByOneExtraText = "Note: packet length is off by 1.";
                        }
                        else
                        {
                            throw new Exception($"Packet length {jsonLenStr} != jsonToParse.Length {jsonToParse.Length}");
                        }
                    }
                    // Only parsing is wrapped, so the length errors above never carry the
                    // off-by-one note.
                    try
                    {
                        // Setting Disconnecting mid-batch skips parsing of the remaining bodies,
                        // but each one still returns a time.
                        if (jsonToParse != string.Empty && (!disconnecting))
                        {
                            if (JSONProcessor.ProcessDataFrom.Equals(JSONProcessor.JSONDataSource.Server))
                            {
                                ParseJSONfromServer(jsonToParse);
                            }
                            else
                            {
                                ParseJSONFromClient(jsonToParse);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (!string.IsNullOrEmpty(offByOneExtraText))
                        {
                            // This replaces the exception with a plain Exception holding only the
                            // message text plus the note.
                            throw new Exception(e.Message + " - " + offByOneExtraText);
                        }
                        else
                        {
                            // Without a note, the original exception is rethrown with its stack
                            // intact.
                            throw;
                        }
                    }
                }
                else
                {
                    throw new Exception($"JSON msg is too short to parse: {jsonStr}");
                }
                // Elapsed milliseconds for this message. Example: a reading of 1000 before and
                // 1003 after returns 3.
                return Convert.ToInt32(stopwatch.ElapsedMilliseconds - start);
            }
            else
            {
                throw new Exception($"JSON msg does not start with 0x02: {jsonStr}");
            }
        }

        /// <summary>
        /// Process data in receivedData into JSON message(s) and parse each 
        /// </summary>
        /// <returns>a List whose first item is 1 if waveform data was processed (otherwise -1),
        /// followed by the time it took to parse each JSON message.</returns>
        private List<int> ProcessReceivedData()
        {
            // Completed messages are drained from the buffer first, so each is parsed once even
            // when this runs repeatedly.
            List<string> jsonMsgs = GetJSONMsgs();

            List<int> processingTimes = new List<int>(jsonMsgs.Count);
            // Index 0 is a flag, not a time. It stays -1 unless a message that parsed without
            // error contains the text WaveformData.
            processingTimes.Add(-1);

            if (jsonMsgs.Count > 0)
            {
                StringBuilder sb = new StringBuilder();

                foreach (string jsonMsg in jsonMsgs)
                {
                    try
                    {
                        int jsonMsgProcessTime = ProcessSingleJSONmsg(jsonMsg);
                        // A plain substring test on the framed text, made only after parsing
                        // succeeded. Any message whose text contains WaveformData sets the flag.
                        if (jsonMsg.Contains("WaveformData"))
                        {
                            processingTimes[0] = 1;
                        }
                        // Times follow the flag in message order, one entry per message that
                        // parsed without error.
                        processingTimes.Add(jsonMsgProcessTime);
                    }
                    catch (Exception e)
                    {
                        // A failure does not stop the batch. Later messages are still parsed and
                        // their events raised, and all error texts are joined with a comma and two
                        // spaces.
                        sb.Append(e.Message);
                        sb.Append(",  ");
                    }
                }

                if (sb.Length > 0)
                {
                    // Throwing here discards processingTimes, so callers get either the timing
                    // list or an exception, never both. Events for the messages that succeeded
                    // have already fired.
                    throw new Exception(sb.ToString());
                }
            }
            return processingTimes;
        }

        /// <summary>
        /// Once finished reading and setting Messages and reset the Message pump for the next read
        /// </summary>
        internal void FinishProcessingData()
        {
            // Repeats passes while the last pass parsed a waveform message. A pass that parses
            // none, including a pass with nothing buffered, leaves the flag at -1 and ends the
            // loop.
            while (true)
            {
                // The lock is taken again for each pass, so text appended by ProcessIncomingData
                // between passes is picked up by the next pass. An exception from a pass leaves
                // the loop.
                lock (locker)
                {
                    var processTimes = ProcessReceivedData();
                    if (processTimes.Count == 0)
                    {
                        break;
                    }
                    if (processTimes[0] < 0)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Build a JSON object from the supplied data
        /// </summary>
        /// <param name="data">data received via a port</param>
        internal List<int> ProcessIncomingData(string data)
        {
            try
            {
                // The append and the scan happen under one lock, so text from concurrent callers
                // is appended whole and never while a scan is running.
                lock (locker)
                {
                    // A frame split across calls is completed here, because the tail GetJSONMsgs
                    // kept is followed by the new text. A null data argument throws before the
                    // buffer changes.
                    receivedData.Append(data.ToCharArray());
                    return ProcessReceivedData();
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Build a JSON object from the supplied byte data
        /// </summary>
        /// <param name="data">byte data received via a port</param>
        internal List<int> ProcessIncomingData(byte[] data)
        {
            try
            {
                // Encoding.ASCII maps each byte above 0x7F to '?'. Non-ASCII bytes change a
                // frame's characters but not its length, so the length check still holds.
                return ProcessIncomingData(Encoding.ASCII.GetString(data));
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// Parse a JSON data string and pull out it's MessageType
        /// </summary>
        /// <param name="serializedJSON">A JSON string that includes a {"Message Type"}</param>
        internal string ExtractCmdTypeFromJSON(string serializedJSON)
        {
            // Takes the value between the first colon and the first comma and drops its quotes. It
            // does no JSON parsing, so it depends on MessageType being the first pair, with no
            // spaces around the colon.
            string msgTypeStr = string.Empty;
            int colon = serializedJSON.IndexOf(':');
            int comma = serializedJSON.IndexOf(',');
            // Example from the comment: the colon is at index 14 and the comma at 31, so
            // characters 16 to 29 are copied, giving CalListRequest. With no comma, IndexOf
            // returns -1, the difference is negative and the result is empty, which both parsers
            // turn into a Cannot process error.
            if (comma - colon > 3)  // `{"MessageType":"CalListRequest","Message":{"CalibType":0}}`
            {
                StringBuilder msgType = new StringBuilder();
                // Starting at colon + 2 skips the colon and the opening quote. Stopping before
                // comma - 1 leaves out the closing quote.
                for (int i = colon + 2; i < comma - 1; i++)
                {
                    msgType.Append(serializedJSON[i]);
                }
                msgTypeStr = msgType.ToString();
            }
            return msgTypeStr;
        }

        // `{"MessageType":"CalListRequest","Message":{"CalibType":0}}`
        private void ParseJSONFromClient(string serializedJSON)
        {
            try
            {
                // Checked for every message, so setting Disconnecting stops event raising for the
                // rest of a batch.
                if (!disconnecting)
                {
                    string msgType = ExtractCmdTypeFromJSON(serializedJSON);

                    if (!string.IsNullOrEmpty(msgType))
                    {


                        // Each compared name equals the C# class it deserializes, because the
                        // sender's MessageWrapper writes typeof(T).Name. Renaming one of these
                        // classes changes its wire name, and the matching string here must change
                        // with it.
                        if (string.Compare(msgType, "VitalsData") == 0)
                        {

                            // A null Message, from "Message":null or a missing Message key, raises
                            // no event.
                            VitalsData vitals = JsonConvert.DeserializeObject<MessageWrapper<VitalsData>>(serializedJSON).Message;

                            if (vitals != null)
                                VitalsEvent(this, new VitalsEventArgs(vitals));
                        }
                        else if (string.Compare(msgType, "WaveformData") == 0)
                        {

                            WaveformData waveform = JsonConvert.DeserializeObject<MessageWrapper<WaveformData>>(serializedJSON).Message; ;

                            if (waveform != null)
                                WavesEvent(this, new WavesEventArgs(waveform));
                        }
                        else if (string.Compare(msgType, "VitalsOverride") == 0)
                        {
                            VitalsOverride deserializedJSON = JsonConvert.DeserializeObject<MessageWrapper<VitalsOverride>>(serializedJSON).Message;
                            if (deserializedJSON != null)
                                VitalsOverrideEvent(this, new VitalsOverrideEventArgs(deserializedJSON));
                        }
                        else if (string.Compare(msgType, "CalListRequest") == 0)
                        {
                            CalListRequest calListRequest = JsonConvert.DeserializeObject<MessageWrapper<CalListRequest>>(serializedJSON).Message;
                            if (calListRequest != null)
                                CalListRequestEvent(this, new CalListRequestEventArgs(calListRequest.CalibType));
                        }
                        else if (string.Compare(msgType, "BPCal") == 0)
                        {
                            BPCal cal = JsonConvert.DeserializeObject<MessageWrapper<BPCal>>(serializedJSON).Message;
                            if (cal != null)
                                BPCalDataEvent(this, new BPCalDataEventArgs(cal));

                        }
                        else if (string.Compare(msgType, "CalData") == 0)
                        {
                            CalData data = JsonConvert.DeserializeObject<MessageWrapper<CalData>>(serializedJSON).Message;

                            if (data != null)
                                CalDataEvent(this, new CalDataEventArgs(data));
                        }
                        else if (string.Compare(msgType, "CalSelect") == 0)
                        {
                            CalSelect cal = JsonConvert.DeserializeObject<MessageWrapper<CalSelect>>(serializedJSON).Message;

                            if (cal != null)
                                CalSelectEvent(this, new CalSelectEventArgs(cal));
                        }
                        else if (string.Compare(msgType, "CalRemove") == 0)
                        {
                            CalRemove cal = JsonConvert.DeserializeObject<MessageWrapper<CalRemove>>(serializedJSON).Message;

                            if (cal != null)
                                CalRemoveEvent(this, new CalRemoveEventArgs(cal));
                        }
                        else if (string.Compare(msgType, "StatusRequest") == 0)
                        {
                            StatusRequest statusRequest = JsonConvert.DeserializeObject<MessageWrapper<StatusRequest>>(serializedJSON).Message;

                            if (statusRequest != null)
                            {
                                // With requestNetworkStatus set, the network status request is
                                // raised first. The general status request follows whether or not
                                // the flag is set.
                                if (statusRequest.requestNetworkStatus)
                                {
                                    WifiStatusRequestEvent(this);
                                }

                                StatusRequestEvent(this);
                            }
                        }
                        else if (string.Compare(msgType, "Capnograph") == 0)
                        {
                            Capnograph capno = JsonConvert.DeserializeObject<MessageWrapper<Capnograph>>(serializedJSON).Message;

                            if (capno != null)
                                CapnographEvent(this, new CapnographEventArgs(capno));
                        }
                        else if (string.Compare(msgType, "ASLResp") == 0)
                        {
                            ASLResp resp = JsonConvert.DeserializeObject<MessageWrapper<ASLResp>>(serializedJSON).Message;

                            if (resp != null)
                                ASLRespEvent(this, new ASLRespEventArgs(resp));
                        }
                        else if (string.Compare(msgType, "Toco") == 0)
                        {
                            Toco toco = JsonConvert.DeserializeObject<MessageWrapper<Toco>>(serializedJSON).Message;
                            if (toco != null)
                                TocoEvent(this, new TocoEventArgs(toco));
                        }
                        else if (string.Compare(msgType, "Fhr") == 0)
                        {
                            Fhr fhr = JsonConvert.DeserializeObject<MessageWrapper<Fhr>>(serializedJSON).Message;
                            if (fhr != null)
                                FhrEvent(this, new FhrEventArgs(fhr));
                        }
                        else if (string.Compare(msgType, "VitalsBridgeName") == 0)
                        {
                            VitalsBridgeName bridgeName = JsonConvert.DeserializeObject<MessageWrapper<VitalsBridgeName>>(serializedJSON).Message;
                            if (bridgeName != null)
                                NameUpdateEvent(this, bridgeName.name);
                        }
                        else if (string.Compare(msgType, "WifiCredentials") == 0)
                        {
                            WifiCredentials wifiCreds = JsonConvert.DeserializeObject<MessageWrapper<WifiCredentials>>(serializedJSON).Message;
                            if (wifiCreds != null)
                                WifiCredentialsEvent(this, wifiCreds.ssid, wifiCreds.password, wifiCreds.country);
                        }
                        else if (string.Compare(msgType, "ECGAutoRhythm") == 0)
                        {
                            ECGAutoRhythm newRhythm = JsonConvert.DeserializeObject<MessageWrapper<ECGAutoRhythm>>(serializedJSON).Message;

                            if (newRhythm != null)
                                ECGAutoRhythmEvent(this, new ECGAutoRhythmEventArgs(newRhythm));
                        }
                        else if (string.Compare(msgType, "ECGDefib") == 0)
                        {
                            ECGDefib lethalShock = JsonConvert.DeserializeObject<MessageWrapper<ECGDefib>>(serializedJSON).Message;

                            if (lethalShock != null)
                            {
                                ECGDefibEvent(this, new ECGDefibEventArgs(lethalShock));
                            }
                        }
                        else if (string.Compare(msgType, "ECGArtifact") == 0)
                        {
                            ECGArtifact turnOnOff = JsonConvert.DeserializeObject<MessageWrapper<ECGArtifact>>(serializedJSON).Message;

                            if (turnOnOff != null)
                            {
                                ECGArtifactEvent(this, new ECGArtifactEventArgs(turnOnOff));
                            }
                        }
                        else if (string.Compare(msgType, "ECGScaleOffset") == 0)
                        {
                            ECGScaleOffset scaleSize = JsonConvert.DeserializeObject<MessageWrapper<ECGScaleOffset>>(serializedJSON).Message;

                            if (scaleSize != null)
                            {
                                ECGScaleOffsetEvent(this, new ECGScaleOffsetEventArgs(scaleSize));
                            }
                        }
                        else if (string.Compare(msgType, "TempProbeOffset") == 0)
                        {
                            TempProbeOffset probeSize = JsonConvert.DeserializeObject<MessageWrapper<TempProbeOffset>>(serializedJSON).Message;

                            if (probeSize != null)
                            {
                                TempProbeOffsetEvent(this, new TempProbeOffsetEventArgs(probeSize));
                            }
                        }
                        else if (string.Compare(msgType, "LogRequest") == 0)
                        {
                            LogRequest newLogRequest = JsonConvert.DeserializeObject<MessageWrapper<LogRequest>>(serializedJSON).Message;

                            if (newLogRequest != null)
                            {
                                LogToClientRequestEvent(this, new LogRequestEventArgs(newLogRequest));
                            }
                        }
                        else if (string.Compare(msgType, "Disconnect") == 0)
                        {
                            Disconnect disconnect = JsonConvert.DeserializeObject<MessageWrapper<Disconnect>>(serializedJSON).Message;

                            if (disconnect != null)
                                DisconnectEvent(this);
                        }
                        else if (string.Compare(msgType, "TocoConfigDataRequest") == 0)
                        {
                            TocoConfigDataRequest request = JsonConvert.DeserializeObject<MessageWrapper<TocoConfigDataRequest>>(serializedJSON).Message;

                            if (request != null)
                                TocoConfigDataRequestEvent(this, new TocoConfigRequestEventArgs(request));
                        }
                        else if (string.Compare(msgType, "ConfigDataRequest") == 0)
                        {
                            ConfigDataRequest request = JsonConvert.DeserializeObject<MessageWrapper<ConfigDataRequest>>(serializedJSON).Message;

                            if (request != null)
                                ConfigDataRequestEvent(this, new ConfigDataRequestEventArgs(request));
                        }
                        else if (string.Compare(msgType, "TocoConfigData") == 0)
                        {
                            TocoConfigData data = JsonConvert.DeserializeObject<MessageWrapper<TocoConfigData>>(serializedJSON).Message;
                            if (data != null)
                                TocoConfigDataEvent(this, new TocoConfigEventArgs(data));
                        }
                        else if (string.Compare(msgType, "DateTimeStamp") == 0)
                        {
                            DateTimeStamp stamp = JsonConvert.DeserializeObject<MessageWrapper<DateTimeStamp>>(serializedJSON).Message;

                            if (stamp != null)
                                DateTimeUpdateEvent(this, new DateTimeStampEventArgs(stamp));
                        }
                        else if (string.Compare(msgType, "ResetSpO2Request") == 0)
                        {
                            var request = JsonConvert.DeserializeObject<MessageWrapper<ResetSpO2Request>>(serializedJSON);

                            // The reset flag must also be true. A message with reset false is
                            // accepted but raises nothing.
                            if (request.Message != null &&
                                request.Message.reset)
                            {
                                ResetSpO2Event(this);
                            }
                        }
                        else if (string.Compare(msgType, "SavedStateListRequest") == 0)
                        {
                            var request = JsonConvert.DeserializeObject<MessageWrapper<SavedStateListRequest>>(serializedJSON);

                            // As with reset, a message whose requested flag is false is accepted
                            // silently.
                            if (request.Message != null && request.Message.requested)
                            {
                                // respond by sending the list of the state list - preset list list and user list
                                SavedStateListRequestEvent(this);
                            }
                        }
                        else if (string.Compare(msgType, "SavedStateAdd") == 0)
                        {
                            SavedStateAdd add = JsonConvert.DeserializeObject<MessageWrapper<SavedStateAdd>>(serializedJSON).Message;

                            if (add != null)
                                SavedStateAddEvent(this, new SavedStateAddEventArgs(add.savedStateToAdd));
                        }
                        else if (string.Compare(msgType, "SavedStateRemove") == 0)
                        {
                            SavedStateRemove remove = JsonConvert.DeserializeObject<MessageWrapper<SavedStateRemove>>(serializedJSON).Message;

                            if (remove != null)
                                SavedStateRemoveEvent(this, new SavedStateRemoveEventArgs(remove.remove));
                        }
                        else if (string.Compare(msgType, "SavedStateSet") == 0)
                        {
                            SavedStateSet set = JsonConvert.DeserializeObject<MessageWrapper<SavedStateSet>>(serializedJSON).Message;

                            if (set != null)
                                SavedStateSetEvent(this, new SavedStateSetEventArgs(set));
                        }
                        else if (string.Compare(msgType, "SavedStateListReorder") == 0)
                        {
                            SavedStateListReorder reorder = JsonConvert.DeserializeObject<MessageWrapper<SavedStateListReorder>>(serializedJSON).Message;

                            if (reorder != null)
                                SavedStateListReorderEvent(this, new SavedStateListReorderEventArgs(reorder.listReorder));
                        }
						else if (string.Compare(msgType, "LogIoT") == 0)
                        {
                            LogIoT data = JsonConvert.DeserializeObject<MessageWrapper<LogIoT>>(serializedJSON).Message;

                            if (data != null)
                            {
                                LogIoTEvent(this, new LogIoTEventArgs(data));
                            }
                        }


                        // Raised after any branch, including names that match no branch, so an
                        // unknown type is not an error. On this path subscribers receive only the
                        // type name.
                        JSONMsgReceivedEvent(this, msgType);
                    }
                    else
                    {
                        // Reached when ExtractCmdTypeFromJSON finds no type, for example a body
                        // with no comma.
                        throw new Exception("Cannot process: " + serializedJSON);
                    }
                }
            }
            catch (Exception e)
            {
                // ProcessSingleJSONmsg receives a new plain Exception whose text is this method's
                // name, the original message and the full JSON. Exceptions thrown by event
                // handlers are wrapped the same way.
                throw new Exception("ParseJSONFromClient(): " + e.Message + ", " + serializedJSON);
            }
        }

        private void ParseJSONfromServer(string serializedJSON)
        {
            try
            {
                if (!disconnecting)
                {
                    string msgType = ExtractCmdTypeFromJSON(serializedJSON);

                    if (!string.IsNullOrEmpty(msgType))
                    {
                        if (string.Compare(msgType, "LogList") == 0)
                        {
                            LogList data = JsonConvert.DeserializeObject<MessageWrapper<LogList>>(serializedJSON).Message;

                            if (data != null)
                                LogListEvent(this, new LogListEventArgs(data));
                        }
                        else if (string.Compare(msgType, "NetworkStatusData") == 0)
                        {

                            NetworkStatusData networkStatus = JsonConvert.DeserializeObject<MessageWrapper<NetworkStatusData>>(serializedJSON).Message;
                            if (networkStatus != null)
                            {
                                NetworkStatusDataEvent(this, networkStatus);
                            }
                        }
                        else if (string.Compare(msgType, "StatusData") == 0)
                        {
                            StatusData status = JsonConvert.DeserializeObject<MessageWrapper<StatusData>>(serializedJSON).Message;

                            if (status != null)
                                StatusEvent(this, new StatusEventArgs(status));
                        }
                        else if (string.Compare(msgType, "ModelConfiguration") == 0)
                        {
                            var modelConfig = JsonConvert.DeserializeObject<MessageWrapper<ModelConfiguration>>(serializedJSON)
                            .Message;
                            if (modelConfig != null)
                                ModelConfigEvent(this, new ModelConfigEventArgs(modelConfig));
                        }
                        else if (string.Compare(msgType, "CalList") == 0)
                        {
                            CalList calList = JsonConvert.DeserializeObject<MessageWrapper<CalList>>(serializedJSON).Message;

                            // The inner list must also be present. A CalList whose calList is null
                            // raises nothing.
                            if (calList != null && calList.calList != null)
                                CalListEvent(this, new CalListEventArgs(calList));
                        }
                        else if (string.Compare(msgType, "SpO2Lvls") == 0)
                        {
                            SpO2Lvls levels = JsonConvert.DeserializeObject<MessageWrapper<SpO2Lvls>>(serializedJSON).Message;

                            if (levels != null)
                                SpO2LevelsEvent(this, new SpO2LvlsEventArgs(levels));
                        }
                        else if (string.Compare(msgType, "NIBPData") == 0)
                        {
                            NIBPData nibpData = JsonConvert.DeserializeObject<MessageWrapper<NIBPData>>(serializedJSON).Message;

                            if (nibpData != null)
                                NIBPDataEvent(this, new NIBPDataEventArgs(nibpData));
                        }
                        else if (string.Compare(msgType, "SavedState") == 0)
                        {
                            var savedStateData = JsonConvert.DeserializeObject<MessageWrapper<SavedState>>(serializedJSON);

                            var state = savedStateData.Message;

                            // The event receives the Message object; an envelope with a null
                            // Message raises nothing.
                            if (savedStateData.Message != null)
                                SavedStateItemEvent(this, new SavedStateItemEventArgs(state));
                        }
                        else  // ignore
                        if (string.Compare(msgType, "TocoConfigData") == 0)
                        {
                        }
                        else if (string.Compare(msgType, "ConfigData") == 0)
                        {
                            ConfigData data = JsonConvert.DeserializeObject<MessageWrapper<ConfigData>>(serializedJSON).Message;

                            if (data != null)
                                ConfigDataEvent(this, new ConfigDataEventArgs(data));
                        }
                        else if (string.Compare(msgType, "TempProbeOffset") == 0)
                        {
                            // TempProbeOffset is also handled on the client path and raises the
                            // same event there, so both directions share its subscribers.
                            TempProbeOffset offset = JsonConvert.DeserializeObject<MessageWrapper<TempProbeOffset>>(serializedJSON).Message;

                            if (offset != null)
                                TempProbeOffsetEvent(this, new TempProbeOffsetEventArgs(offset));
                        }
                        else if (string.Compare(msgType, "ShuttingDown") == 0)
                        {
                            // ** don't have the sim start another shut down and force a loop
                            // by sending back the same msgString 
                        }
                        // Unlike the client path, subscribers here receive the whole JSON body. It
                        // is raised for every recognized type, including TocoConfigData and
                        // ShuttingDown, which do nothing else, and for unknown types.
                        JSONMsgReceivedEvent(this, serializedJSON);
                    }
                    else
                    {
                        throw new Exception("Cannot process: " + serializedJSON);
                    }
                }
            }
            catch (Exception e)
            {
                // Same wrapping as the client parser, tagged with this method's name.
                throw new Exception("ParseJSONfromServer(): " + e.Message + ", " + serializedJSON);
            }
        }

        /// <summary>
        /// Produces {"MessageType":"&lt;name of T&gt;","Message":{...}} without the 0x02, length
        /// and 0x03 framing that incoming data carries. The name comes from the compile-time T, so
        /// serializing a derived object through a base-typed variable sends the base class name.
        /// </summary>
        internal static string SerializeObjectToJSON<T>(T objectToSerialize)
        {
            try
            {
                var wrapper = new MessageWrapper<T> { Message = objectToSerialize };
                return JsonConvert.SerializeObject(wrapper);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The parsers raise these from inside the lock, so a slow handler holds back incoming data
        /// until it returns.
        /// </summary>
        internal event StatusEventHandler StatusEvent;
        internal event CalListEventHandler CalListEvent;
        internal event VitalsEventHandler VitalsEvent;
        internal event VitalsOverrideEventHandler VitalsOverrideEvent;
        internal event ECGAutoEventHandler ECGAutoRhythmEvent;
        internal event ECGDefibEventHandler ECGDefibEvent;
        internal event ECGArtifactEventHandler ECGArtifactEvent;
        internal event ECGScaleOffsetEventHandler ECGScaleOffsetEvent;
        internal event TempProbeOffsetEventHandler TempProbeOffsetEvent;
        internal event WavesEventHandler WavesEvent;
        internal event TocoEventHandler TocoEvent;
        internal event FhrEventHandler FhrEvent;
        internal event CalDataEventHandler CalDataEvent;
        internal event StatusRequestEventHandler StatusRequestEvent;
        internal event LogToClientRequestEventHandler LogToClientRequestEvent;
        internal event LogListEventHandler LogListEvent;
        internal event LogIoTEventHandler LogIoTEvent;
        internal event NetworkStatusRequestEventHandler WifiStatusRequestEvent;
        internal event NetworkStatusDataEventHandler NetworkStatusDataEvent;
        internal event BPCalDataEventHandler BPCalDataEvent;
        internal event CalListRequestEventHandler CalListRequestEvent;
        internal event CalRemoveEventHandler CalRemoveEvent;
        internal event CalSelectEventHandler CalSelectEvent;
        internal event CapnographEventHandler CapnographEvent;
        internal event ASLRespEventHandler ASLRespEvent;
        internal event NameUpdateEventHandler NameUpdateEvent;
        internal event WifiCredentialsEventHandler WifiCredentialsEvent;
        internal event DisconnectEventHandler DisconnectEvent;
        internal event ConfigDataEventHandler ConfigDataEvent;
        internal event ConfigDataRequestEventHandler ConfigDataRequestEvent;
        internal event TocoConfigDataRequestEventHandler TocoConfigDataRequestEvent;
        internal event TocoConfigEventHandler TocoConfigDataEvent;
        internal event SpO2LvlsEventHandler SpO2LevelsEvent;
        internal event NIBPDataEventHandler NIBPDataEvent;
        internal event ResetSpO2EventHandler ResetSpO2Event;
        internal event SavedStateListRequestEventHandler SavedStateListRequestEvent;
        internal event SavedStateItemEventHandler SavedStateItemEvent;
        internal event SavedStateAddEventHandler SavedStateAddEvent;
        internal event SavedStateRemoveEventHandler SavedStateRemoveEvent;
        internal event SavedStateSetEventHandler SavedStateSetEvent;
        internal event SavedStateReorderEventHandler SavedStateListReorderEvent;
        internal event DateTimeUpdateEventHandler DateTimeUpdateEvent;
        internal event JSONMessageReceivedEventHandler JSONMsgReceivedEvent;
        internal event ModelConfigEventHandler ModelConfigEvent;

        /// <summary>
        /// Handlers for request-only messages take just the sender. A few others, such as the name,
        /// Wi-Fi and network status handlers, take plain values instead of an EventArgs.
        /// </summary>
        internal delegate void StatusEventHandler(object sender, StatusEventArgs e);
        internal delegate void CalListEventHandler(object sender, CalListEventArgs e);
        internal delegate void VitalsEventHandler(object sender, VitalsEventArgs e);
        internal delegate void VitalsOverrideEventHandler(object sender, VitalsOverrideEventArgs e);
        internal delegate void ECGAutoEventHandler(object sender, ECGAutoRhythmEventArgs e);
        internal delegate void ECGDefibEventHandler(object sender, ECGDefibEventArgs e);
        internal delegate void ECGArtifactEventHandler(object sender, ECGArtifactEventArgs e);
        internal delegate void ECGScaleOffsetEventHandler(object sender, ECGScaleOffsetEventArgs e);
        internal delegate void TempProbeOffsetEventHandler(object sender, TempProbeOffsetEventArgs e);
        internal delegate void WavesEventHandler(object sender, WavesEventArgs e);
        internal delegate void TocoEventHandler(object sender, TocoEventArgs e);
        internal delegate void FhrEventHandler(object sender, FhrEventArgs e);
        internal delegate void CalDataEventHandler(object sender, CalDataEventArgs e);
        internal delegate void StatusRequestEventHandler(object sender);
        internal delegate void LogToClientRequestEventHandler(object sender, LogRequestEventArgs e);
        internal delegate void LogListEventHandler(object sender, LogListEventArgs e);
        internal delegate void LogIoTEventHandler(object sender, LogIoTEventArgs e);
        internal delegate void NetworkStatusRequestEventHandler(object sender);
        internal delegate void NetworkStatusDataEventHandler(object sender, NetworkStatusData networkStatusData);
        internal delegate void BPCalDataEventHandler(object sender, BPCalDataEventArgs e);
        internal delegate void CalListRequestEventHandler(object sender, CalListRequestEventArgs e);
        internal delegate void CalRemoveEventHandler(object sender, CalRemoveEventArgs e);
        internal delegate void CalSelectEventHandler(object sender, CalSelectEventArgs e);
        internal delegate void CapnographEventHandler(object sender, CapnographEventArgs e);
        internal delegate void ASLRespEventHandler(object sender, ASLRespEventArgs resp);
        internal delegate void NameUpdateEventHandler(object sender, string newName);
        internal delegate void WifiCredentialsEventHandler(object sender, string ssid, string password, string countryCode);
        internal delegate void DisconnectEventHandler(object sender);
        internal delegate void ConfigDataEventHandler(object sender, ConfigDataEventArgs e);
        internal delegate void ConfigDataRequestEventHandler(object sender, ConfigDataRequestEventArgs e);
        internal delegate void TocoConfigDataRequestEventHandler(object sender, TocoConfigRequestEventArgs e);
        internal delegate void TocoConfigEventHandler(object sender, TocoConfigEventArgs e);
        internal delegate void SpO2LvlsEventHandler(object sender, SpO2LvlsEventArgs e);
        internal delegate void NIBPDataEventHandler(object sender, NIBPDataEventArgs e);
        internal delegate void ResetSpO2EventHandler(object sender);
        internal delegate void SavedStateListRequestEventHandler(object sender);
        internal delegate void SavedStateItemEventHandler(object sender, SavedStateItemEventArgs e);
        internal delegate void SavedStateAddEventHandler(object sender, SavedStateAddEventArgs e);
        internal delegate void SavedStateRemoveEventHandler(object sender, SavedStateRemoveEventArgs e);
        internal delegate void SavedStateSetEventHandler(object sender, SavedStateSetEventArgs e);
        internal delegate void SavedStateReorderEventHandler(object sender, SavedStateListReorderEventArgs e);
        internal delegate void DateTimeUpdateEventHandler(object sender, DateTimeStampEventArgs e);
        internal delegate void JSONMessageReceivedEventHandler(object sender, string JSON);
        internal delegate void ModelConfigEventHandler(object sender, ModelConfigEventArgs e);
    }

    /// <summary>
    /// The server-side parser recognizes this type name and raises no event for it; the flag
    /// defaults to true.
    /// </summary>
    internal class ShuttingDown
    {
        /// <summary>
        /// Needed so Json.NET includes this internal field.
        /// </summary>
        [JsonProperty]
        internal bool shutdown = true;
    }

    /// <summary>
    /// Carries the name passed to NameUpdateEvent on the client path.
    /// </summary>
    internal class VitalsBridgeName
    {
        /// <summary>
        /// Needed because the field is internal. Json.NET leaves the initializer value when the
        /// incoming object has no name key.
        /// </summary>
        [JsonProperty]
        internal string name = "Unnamed";
    }
}
