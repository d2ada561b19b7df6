// Stand-in for the patient simulator's network library (namespaces NetDataLib, NetParamLibCS, NetClientLib),
// which can't be had here. Only the members LordaLor calls, doing the work in process: named parameters
// with string values and change callbacks, a discovery list, connect/disconnect and the event-log calls.
// The simulator on the other side is SimulatorStandIn (same folder).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NetClientLib;
using NetDataLib;

namespace NetDataLib
{
    /// <summary>Callback with the raw new value of a parameter.</summary>
    public delegate void ByteArrayDelegate(byte[] data);
}

namespace NetParamLibCS
{
    /// <summary>A named simulator parameter as the client sees it; the value is text.</summary>
    public class Parameter
    {
        private readonly NetClientManager owner;
        private readonly List<ByteArrayDelegate> callbacks = new List<ByteArrayDelegate>();
        private string value;

        internal Parameter(NetClientManager owner, string name, string value, bool writable, IList<KeyValuePair<string, int>> enumItems)
        {
            this.owner = owner;
            Name = name;
            this.value = value;
            IsWritable = writable;
            EnumItems = enumItems;
        }

        /// <summary>The parameter's name on the simulator.</summary>
        public string Name { get; }

        /// <summary>False when the simulator refuses writes from clients.</summary>
        public bool IsWritable { get; }

        /// <summary>The named values of an enumerated parameter (empty for others).</summary>
        public IList<KeyValuePair<string, int>> EnumItems { get; }

        /// <summary>The last value received; setting it sends the new value to the simulator.</summary>
        public string paramValue
        {
            get { return value; }
            set { owner.Write(Name, value); }
        }

        /// <summary>Sends an event (a trigger, no value) to the simulator.</summary>
        public void Trigger()
        {
            owner.Trigger(Name);
        }

        /// <summary>Calls the callback with each new value received for this parameter.</summary>
        public void AddOnChangeCallback(ByteArrayDelegate callback)
        {
            lock (callbacks)
                callbacks.Add(callback);
        }

        internal void Receive(string newValue)
        {
            value = newValue;
            ByteArrayDelegate[] toCall;
            lock (callbacks)
                toCall = callbacks.ToArray();
            foreach (var callback in toCall)
                callback(Encoding.UTF8.GetBytes(newValue ?? ""));
        }
    }
}

namespace NetClientLib
{
    using NetParamLibCS;

    /// <summary>A simulator found by discovery.</summary>
    public class NetServerInfo
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
    }

    /// <summary>
    /// The process's one connection to a simulator. Values sent by the simulator are queued and handed to the
    /// parameters' callbacks by processData, as the real library does on its caller's thread.
    /// </summary>
    public sealed class NetClientManager
    {
        private static readonly NetClientManager instance = new NetClientManager();
        private readonly Dictionary<string, Parameter> parameters = new Dictionary<string, Parameter>();
        private readonly Queue<KeyValuePair<string, string>> received = new Queue<KeyValuePair<string, string>>();
        private SimulatorStandIn server;
        private Action<bool> connectionLost;
        private bool discovering;

        public static NetClientManager sGet()
        {
            return instance;
        }

        /// <summary>Name the client's parameter list is registered under.</summary>
        public string ParameterListName { get; private set; } = "";

        public void init(string parameterListName)
        {
            ParameterListName = parameterListName ?? "";
        }

        public void startDiscovery() { discovering = true; }

        public void stopDiscovery() { discovering = false; }

        public List<NetServerInfo> getDiscoveryList()
        {
            return discovering ? SimulatorStandIn.Running.Select(s => new NetServerInfo { Name = s.Name, Address = s.Address, Port = s.Port }).ToList() : new List<NetServerInfo>();
        }

        public bool isConnected()
        {
            return server != null;
        }

        public bool connect(string address, Action<bool> onConnectionLost)
        {
            disconnect();
            var found = SimulatorStandIn.Running.FirstOrDefault(s => s.Address == address);
            if (found == null)
                return false;
            lock (parameters)
            {
                parameters.Clear();
                received.Clear();
            }
            server = found;
            connectionLost = onConnectionLost;
            found.Attach(this);
            return true;
        }

        public void disconnect()
        {
            var old = server;
            server = null;
            connectionLost = null;
            old?.Detach(this);
        }

        public string getServerVersion()
        {
            return server?.Version ?? "";
        }

        /// <summary>The simulator's parameter of that name, or null when it has none.</summary>
        public Parameter getParameter(string name)
        {
            lock (parameters)
            {
                Parameter parameter;
                if (parameters.TryGetValue(name, out parameter))
                    return parameter;
                var info = server?.Describe(name);
                if (info == null)
                    return null;
                parameter = new Parameter(this, name, info.Value, info.Writable, info.EnumItems);
                parameters[name] = parameter;
                return parameter;
            }
        }

        /// <summary>Names of the parameters the simulator holds that start with the prefix.</summary>
        public List<string> getParameterNames(string prefix)
        {
            return server?.Names(prefix) ?? new List<string>();
        }

        /// <summary>Creates a parameter on the simulator that clients may write.</summary>
        public Parameter addParameter(string name, string value)
        {
            server?.Define(name, value, true);
            return getParameter(name);
        }

        /// <summary>Hands the values received since the last call to the parameters' callbacks.</summary>
        public void processData()
        {
            while (true)
            {
                KeyValuePair<string, string> item;
                Parameter parameter;
                lock (parameters)
                {
                    if (received.Count == 0)
                        return;
                    item = received.Dequeue();
                    parameters.TryGetValue(item.Key, out parameter);
                }
                parameter?.Receive(item.Value);
            }
        }

        public void reportError(string text)
        {
            server?.ReportError(ParameterListName, text);
        }

        /// <summary>Changes the marker of the simulation-log record "simTime|action|description".</summary>
        public void ChangeLogMarker(string match, int marker, int wording)
        {
            server?.ChangeLogMarker(match, marker, wording);
        }

        /// <summary>Adds an event to the simulation log.</summary>
        public void manuallyAddEvent(string eventType, string description, string action, int count, string data)
        {
            server?.AddLogRecord(action, description, data, eventType, count);
        }

        internal void Write(string name, string value)
        {
            server?.Write(this, name, value);
        }

        internal void Trigger(string name)
        {
            server?.Trigger(name);
        }

        internal void Enqueue(string name, string value)
        {
            lock (parameters)
                received.Enqueue(new KeyValuePair<string, string>(name, value));
        }

        internal void Lost()
        {
            var callback = connectionLost;
            server = null;
            connectionLost = null;
            callback?.Invoke(false);
        }
    }
}
