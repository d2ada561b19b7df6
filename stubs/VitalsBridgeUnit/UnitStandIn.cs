// Stand-in for a VitalsBridge unit (the device), which can't be had here. It advertises itself by UDP to
// 127.0.0.1:14998 every second, accepts the connector on TCP at 127.0.0.1 (port 14999, the connector's
// TcpCommController.VitalsBridgePort), reads STX + 4-digit length + JSON + ETX frames with the
// {"MessageType":...,"Message":{...}} envelope, prints each message it receives on one line, and answers
// as a unit does: StatusRequest with StatusData (and NetworkStatusData when asked), CalListRequest with
// the CalList it keeps, SavedStateListRequest with each SavedState it holds, ConfigDataRequest with
// ConfigData. It keeps its saved states and calibrations as the connector changes them. It holds state;
// it does not simulate a patient monitor.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VitalsBridgeUnit
{
    /// <summary>
    /// One stand-in unit.
    /// </summary>
    public class UnitStandIn : IDisposable
    {
        public const int DefaultTcpPort = 14999;
        public const int DefaultAdvertPort = 14998;

        private readonly TcpListener listener;
        private readonly List<JObject> received = new List<JObject>();
        private readonly Dictionary<int, List<string>> calibrations = new Dictionary<int, List<string>>();
        private readonly Dictionary<int, string> selectedCals = new Dictionary<int, string>();
        private readonly Dictionary<string, JObject> calData = new Dictionary<string, JObject>();
        private readonly List<JObject> savedStates = new List<JObject>();
        private readonly object sendLock = new object();
        private Thread acceptThread;
        private Thread advertThread;
        private TcpClient client;
        private volatile bool running;

        public UnitStandIn(int tcpPort = DefaultTcpPort, int advertPort = DefaultAdvertPort)
        {
            TcpPort = tcpPort;
            AdvertPort = advertPort;
            listener = new TcpListener(IPAddress.Loopback, tcpPort);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            calibrations[0] = new List<string> { "Factory SpO2" };
            selectedCals[0] = "Factory SpO2";
        }

        public int TcpPort { get; }
        public int AdvertPort { get; }
        public string Name { get; set; } = "Bench Unit";
        public string Id { get; set; } = "VB55-0001";
        public string SerialID { get; set; } = "VB55-0001";
        public string Version { get; set; } = "4.2.0_1.3";
        public bool PluggedIn { get; set; } = false;
        public int BatteryCounts { get; set; } = 760;

        /// <summary>
        /// While set, the unit reads but answers nothing.
        /// </summary>
        public bool Silent { get; set; }

        /// <summary>
        /// Each line the unit prints for a message it receives.
        /// </summary>
        public event Action<string> MessageReceived;

        /// <summary>
        /// The messages received so far, as {"MessageType":...,"Message":{...}}.
        /// </summary>
        public List<JObject> Received
        {
            get { lock (received) return received.ToList(); }
        }

        /// <summary>
        /// The messages of that type received so far.
        /// </summary>
        public List<JObject> ReceivedOf(string messageType) =>
            Received.Where(m => (string)m["MessageType"] == messageType).Select(m => (JObject)m["Message"]).ToList();

        /// <summary>
        /// Names of the saved states the unit holds, in order.
        /// </summary>
        public List<string> SavedStateNames
        {
            get { lock (savedStates) return savedStates.Select(s => (string)s["name"]).ToList(); }
        }

        /// <summary>
        /// Names of the calibrations the unit holds for a type (the connector's CalType number).
        /// </summary>
        public List<string> CalibrationNames(int calType)
        {
            lock (calibrations)
                return calibrations.TryGetValue(calType, out var list) ? list.ToList() : new List<string>();
        }

        public string SelectedCalibration(int calType)
        {
            lock (calibrations)
                return selectedCals.TryGetValue(calType, out var name) ? name : "";
        }

        /// <summary>
        /// The points of a calibration received in CalData, as [set, measured] pairs.
        /// </summary>
        public JObject CalibrationData(string calName)
        {
            lock (calibrations)
                return calData.TryGetValue(calName, out var data) ? data : null;
        }

        public bool Connected => client != null && client.Connected;

        public void Start()
        {
            listener.Start();
            running = true;
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "unit accept" };
            acceptThread.Start();
            advertThread = new Thread(AdvertLoop) { IsBackground = true, Name = "unit advert" };
            advertThread.Start();
        }

        public void Stop()
        {
            running = false;
            listener.Stop();
            client?.Close();
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Sends a message to the connector in the unit's framing.
        /// </summary>
        public void Send(string messageType, object message)
        {
            var json = JsonConvert.SerializeObject(new JObject { ["MessageType"] = messageType, ["Message"] = JToken.FromObject(message) }, Formatting.None);
            var frame = Encoding.ASCII.GetBytes((char)2 + json.Length.ToString("0000") + json + (char)3);
            lock (sendLock)
            {
                var stream = client?.GetStream();
                stream?.Write(frame, 0, frame.Length);
            }
        }

        private void AdvertLoop()
        {
            using (var udp = new UdpClient())
            {
                var advert = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(new { ipAddr = "127.0.0.1", comPort = "", name = Name, id = Id }));
                while (running)
                {
                    if (!Connected)
                        udp.Send(advert, advert.Length, new IPEndPoint(IPAddress.Loopback, AdvertPort));
                    Thread.Sleep(1000);
                }
            }
        }

        private void AcceptLoop()
        {
            while (running)
            {
                try
                {
                    var accepted = listener.AcceptTcpClient();
                    client?.Close();
                    client = accepted;
                    ReadLoop(accepted);
                }
                catch (SocketException)
                {
                    // The listener was stopped.
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        private void ReadLoop(TcpClient connection)
        {
            var stream = connection.GetStream();
            var buffer = new byte[4096];
            var pending = new StringBuilder();
            try
            {
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    foreach (var json in FrameReader.TakeFrames(pending))
                        Handle(json);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            connection.Close();
        }

        private void Handle(string json)
        {
            JObject envelope;
            try
            {
                envelope = JObject.Parse(json);
            }
            catch (JsonException)
            {
                MessageReceived?.Invoke("bad JSON: " + json);
                return;
            }
            lock (received)
                received.Add(envelope);
            MessageReceived?.Invoke(envelope.ToString(Formatting.None));

            var message = envelope["Message"] as JObject ?? new JObject();
            switch ((string)envelope["MessageType"])
            {
                case "Disconnect":
                    client?.Close();
                    return;
                case "CalSelect":
                    lock (calibrations)
                        selectedCals[(int)message["calType"]] = (string)message["calName"];
                    break;
                case "CalRemove":
                    lock (calibrations)
                    {
                        var type = (int)message["calType"];
                        if (calibrations.TryGetValue(type, out var list))
                            list.Remove((string)message["calName"]);
                        if (SelectedCalibration(type) == (string)message["calName"])
                            selectedCals[type] = "";
                    }
                    break;
                case "CalData":
                    lock (calibrations)
                    {
                        var type = (int)message["calType"];
                        var name = (string)message["calName"];
                        if (!calibrations.ContainsKey(type))
                            calibrations[type] = new List<string>();
                        if (!calibrations[type].Contains(name))
                            calibrations[type].Add(name);
                        calData[name] = message;
                        selectedCals[type] = name;
                    }
                    break;
                case "SavedStateAdd":
                    lock (savedStates)
                    {
                        var state = (JObject)message["savedStateToAdd"];
                        savedStates.RemoveAll(s => (string)s["name"] == (string)state["name"]);
                        savedStates.Add(state);
                    }
                    break;
                case "SavedStateRemove":
                    lock (savedStates)
                        savedStates.RemoveAll(s => (string)s["name"] == (string)message["remove"]);
                    break;
                case "SavedStateListReorder":
                    lock (savedStates)
                    {
                        var order = message["listReorder"].Select(n => (string)n).ToList();
                        var reordered = order.Select(n => savedStates.FirstOrDefault(s => (string)s["name"] == n)).Where(s => s != null).ToList();
                        savedStates.RemoveAll(reordered.Contains);
                        savedStates.InsertRange(0, reordered);
                    }
                    break;
            }
            if (!Silent)
                Answer((string)envelope["MessageType"], message);
        }

        private void Answer(string messageType, JObject message)
        {
            switch (messageType)
            {
                case "StatusRequest":
                    Send("StatusData", new { name = Name, serialID = SerialID, version = Version, pluggedIn = PluggedIn, battLvlCnts = BatteryCounts, battLvlPerc = -1 });
                    if ((bool?)message["requestNetworkStatus"] == true)
                        Send("NetworkStatusData", new { ssid = "", ipAddress = "127.0.0.1", otherStatus = 0 });
                    break;
                case "CalListRequest":
                    var type = (int)message["CalibType"];
                    Send("CalList", new { calType = type, calList = CalibrationNames(type), selectedCal = SelectedCalibration(type) });
                    break;
                case "SavedStateListRequest":
                    List<JObject> states;
                    lock (savedStates)
                        states = savedStates.ToList();
                    for (var i = 0; i < states.Count; i++)
                    {
                        states[i]["index"] = i;
                        Send("SavedState", states[i]);
                    }
                    break;
                case "ConfigDataRequest":
                    Send("ConfigData", new { defServoPos = 90, nbpRs = 10, nbpRd = 10, nbpPulseHt = 5, nbpPOffset = 0, co2ZeroBase = 100, co2AirZeroVal = 100, co2AirflowBase = 50, battCounts = BatteryCounts, t1Off = 0.0, t2Off = 0.0, spO2AutoThresh = 10, spO2SearchCntThresh = 5, spO2StableCntThresh = 5, spO2FilterAlpha = 0.5 });
                    break;
            }
        }
    }

    /// <summary>
    /// Cuts STX + 4-digit length + JSON + ETX frames out of received text.
    /// </summary>
    public static class FrameReader
    {
        /// <summary>
        /// Removes every complete frame from the text and gives the JSON of those whose length is right;
        /// text before an STX is dropped and an incomplete frame stays.
        /// </summary>
        public static List<string> TakeFrames(StringBuilder pending)
        {
            var frames = new List<string>();
            while (true)
            {
                var text = pending.ToString();
                var start = text.IndexOf((char)2);
                if (start < 0)
                {
                    pending.Clear();
                    return frames;
                }
                var end = text.IndexOf((char)3, start);
                if (end < 0)
                {
                    pending.Remove(0, start);
                    return frames;
                }
                pending.Remove(0, end + 1);
                var frame = text.Substring(start + 1, end - start - 1);
                if (frame.Length >= 4 && int.TryParse(frame.Substring(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var length) && length == frame.Length - 4)
                    frames.Add(frame.Substring(4));
            }
        }
    }

    public static class Program
    {
        /// <summary>
        /// Usage: mono VitalsBridgeUnit.exe [tcpPort] [advertPort]
        /// </summary>
        public static void Main(string[] args)
        {
            var tcpPort = args.Length > 0 ? int.Parse(args[0]) : UnitStandIn.DefaultTcpPort;
            var advertPort = args.Length > 1 ? int.Parse(args[1]) : UnitStandIn.DefaultAdvertPort;
            var unit = new UnitStandIn(tcpPort, advertPort);
            unit.MessageReceived += Console.WriteLine;
            unit.Start();
            Console.WriteLine($"VitalsBridge stand-in unit \"{unit.Name}\" on 127.0.0.1:{tcpPort}, advertising to 127.0.0.1:{advertPort}. Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
