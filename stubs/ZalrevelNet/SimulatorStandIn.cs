// Stand-in for the patient simulator, which can't be had here. It holds the simulator's named parameters
// (the ones the VitalsBridge Connector reads, with plain adult values), keeps the event archive (the
// simulation log) and hands values to connected NetClientManager clients, in process. It shows up in
// discovery as this machine (127.0.0.1). It does not simulate a patient: values change only when set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NetClientLib
{
    /// <summary>
    /// A simulator that clients in this process can discover and connect to.
    /// </summary>
    public class SimulatorStandIn
    {
        private const char RecordSeparator = (char)0x1B;
        private const char FieldSeparator = (char)0x1A;

        internal class ParameterInfo
        {
            public string Value;
            public bool Writable;
            public IList<KeyValuePair<string, int>> EnumItems = new List<KeyValuePair<string, int>>();
        }

        private static readonly List<SimulatorStandIn> running = new List<SimulatorStandIn>();
        private readonly Dictionary<string, ParameterInfo> parameters = new Dictionary<string, ParameterInfo>();
        private readonly List<NetClientManager> clients = new List<NetClientManager>();
        private readonly List<string[]> records = new List<string[]>();
        private readonly DateTime startTime = new DateTime(2026, 1, 1, 8, 0, 0);

        /// <summary>The ECG rhythms the stand-in offers for the "ecg" parameter.</summary>
        public static readonly KeyValuePair<string, int>[] EcgRhythms =
        {
            new KeyValuePair<string, int>("Sinus", 0),
            new KeyValuePair<string, int>("Atrial fibrillation", 1),
            new KeyValuePair<string, int>("Ventricular tachycardia", 2),
            new KeyValuePair<string, int>("Ventricular fibrillation", 3),
            new KeyValuePair<string, int>("Asystole", 4),
        };

        public SimulatorStandIn(string name = "Simulator stand-in", string address = "127.0.0.1", int port = 7000)
        {
            Name = name;
            Address = address;
            Port = port;
            foreach (var pair in new Dictionary<string, string>
            {
                { "heartRate", "72" }, { "SAP", "120" }, { "DAP", "80" }, { "PAPSystolic", "25" }, { "PAPDiastolic", "10" },
                { "PCWP", "8" }, { "CVP", "5" }, { "ICP", "10" }, { "SaO2", "97" }, { "peripheralTemperature", "36.5" },
                { "temperature", "37" }, { "RespiratoryRate", "14" }, { "FeEndCO2", "0.05" },
            })
                Define(pair.Key, pair.Value, false);
            foreach (var pair in new Dictionary<string, string>
            {
                { "Pause Simulation", "0" }, { "Start Simulation", "0" }, { "Attach 3-lead ECG", "1" }, { "Attach capnometer", "1" },
                { "Realtime compression rate", "0" }, { "tperiOn", "1" }, { "tbloodOn", "1" }, { "PulseOximeter", "1" },
                { "Zalrevel.Response.Ecg.Extrasystole", "0" }, { "Zalrevel.Response.Ecg.ExtrasystoleFrequency", "0" },
                { "Zalrevel.Response.Respiration.awRR_BreathsPerMinute", "14" }, { "Zalrevel.Response.etCO2.ExpirationSlope_Percent", "0" },
                { "monitorCo2Flatline", "0" }, { "Zalrevel.Response.CTG.UA.Pressure", "10" }, { "Zalrevel.Response.CTG.FHR.Rate", "140" },
                { "monitorAbpFlatline", "0" }, { "monitorCvpFlatline", "0" }, { "monitorPapFlatline", "0" },
                { "EcgTimeList", "" }, { "AbpTimeList", "" }, { "PapTimeList", "" }, { "CvpTimeList", "" }, { "CO2TimeList", "" }, { "WpTimeList", "" },
                { "logMarkerWording", "0" }, { "eventArchiveRequestReload", "0" },
            })
                Define(pair.Key, pair.Value, true);
            Define("ecg", "0", false).EnumItems = EcgRhythms;
            Define("eventArchiveReload", "", false);
            Define("eventArchiveChanges", "", false);
        }

        /// <summary>The simulators started in this process.</summary>
        public static IList<SimulatorStandIn> Running
        {
            get { lock (running) return running.ToList(); }
        }

        public string Name { get; }
        public string Address { get; }
        public int Port { get; }
        public string Version { get; set; } = "8.0.0 (stand-in)";

        /// <summary>Errors the clients reported, as "client: text".</summary>
        public List<string> Errors { get; } = new List<string>();

        /// <summary>Makes the simulator discoverable and open for connections.</summary>
        public void Start()
        {
            lock (running)
                if (!running.Contains(this))
                    running.Add(this);
        }

        /// <summary>Stops the simulator: it leaves discovery and its clients lose the connection.</summary>
        public void Stop()
        {
            lock (running)
                running.Remove(this);
            NetClientManager[] lost;
            lock (clients)
            {
                lost = clients.ToArray();
                clients.Clear();
            }
            foreach (var client in lost)
                client.Lost();
        }

        /// <summary>The current value of a parameter, or null when there is none.</summary>
        public string GetValue(string name)
        {
            lock (parameters)
                return parameters.TryGetValue(name, out var info) ? info.Value : null;
        }

        /// <summary>Sets a parameter as the simulation would and sends it to every client.</summary>
        public void SetValue(string name, string value)
        {
            lock (parameters)
            {
                if (!parameters.TryGetValue(name, out var info))
                    info = Define(name, value, false);
                info.Value = value;
            }
            NetClientManager[] targets;
            lock (clients)
                targets = clients.ToArray();
            foreach (var client in targets)
                client.Enqueue(name, value);
        }

        /// <summary>Sets a number with the invariant culture, as the simulator sends numbers.</summary>
        public void SetValue(string name, double value)
        {
            SetValue(name, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Adds a record to the event archive and sends it as a change.</summary>
        public void AddLogRecord(string action, string description, string data, string eventType = "", int count = 1)
        {
            string[] record;
            lock (records)
            {
                var time = TimeSpan.FromSeconds(records.Count * 5);
                record = new[] { (startTime + time).ToString("yyyy-MM-dd HH:mm:ss"), time.ToString(@"hh\:mm\:ss"), action, description, data ?? "" };
                records.Add(record);
            }
            SetValue("eventArchiveChanges", Format(record));
        }

        internal ParameterInfo Define(string name, string value, bool writable)
        {
            var info = new ParameterInfo { Value = value, Writable = writable };
            lock (parameters)
                parameters[name] = info;
            return info;
        }

        internal ParameterInfo Describe(string name)
        {
            lock (parameters)
                return parameters.TryGetValue(name, out var info) ? new ParameterInfo { Value = info.Value, Writable = info.Writable, EnumItems = info.EnumItems } : null;
        }

        internal List<string> Names(string prefix)
        {
            lock (parameters)
                return parameters.Keys.Where(k => k.StartsWith(prefix)).ToList();
        }

        internal void Attach(NetClientManager client)
        {
            lock (clients)
                clients.Add(client);
        }

        internal void Detach(NetClientManager client)
        {
            lock (clients)
                clients.Remove(client);
        }

        internal void Write(NetClientManager client, string name, string value)
        {
            var info = Describe(name);
            if (info == null || !info.Writable)
            {
                ReportError(client.ParameterListName, "write refused: " + name);
                return;
            }
            SetValue(name, value);
        }

        internal void Trigger(string name)
        {
            if (name == "Pause Simulation")
                SetValue("Pause Simulation", "1");
            else if (name == "Start Simulation")
                SetValue("Pause Simulation", "0");
            else if (name == "eventArchiveRequestReload")
                lock (records)
                    SetValue("eventArchiveReload", string.Concat(records.Select(Format)));
        }

        internal void ReportError(string client, string text)
        {
            lock (Errors)
                Errors.Add(client + ": " + text);
        }

        internal void ChangeLogMarker(string match, int marker, int wording)
        {
            string[] found;
            lock (records)
            {
                found = records.FirstOrDefault(r => r[1] + "|" + r[2] + "|" + r[3] == match);
                if (found == null)
                    return;
                var start = found[4].IndexOf("marker=\"");
                var kept = start < 0 ? found[4] : found[4].Substring(0, start) + found[4].Substring(found[4].IndexOf('"', start + 8) + 1);
                found[4] = (kept.Trim() + " marker=\"" + marker + "," + wording + "\"").Trim();
            }
            SetValue("eventArchiveChanges", Format(found));
        }

        private static string Format(string[] record)
        {
            return string.Join(FieldSeparator.ToString(), record) + RecordSeparator;
        }
    }
}
