/*
 * Adapts the network client from NetClientManager.sGet() to IManikin. Connect records this
 * instance in the static connectedManikin, and IsConnected holds only while that record names this
 * instance and the client reports a connection, so every parameter getter refuses any other
 * Manikin. Getters hand out wrappers cached under their concrete type and parameter name; Connect
 * and ResetParameters empty that cache, so wrappers are never reused across connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NetClientLib;

namespace LordaLor
{
    /// <summary>
    /// The simulator connection over the network library; see IManikin.
    /// </summary>
    internal class Manikin : IManikin, IBaseboard
    {
        /// <summary>
        /// Marks user-defined variables among the simulator's parameter names; their wrappers get
        /// the name without it.
        /// </summary>
        private const string UserVariablePrefix = "UserDefined.";
        private readonly NetClientManager client = NetClientManager.sGet();
        /// <summary>
        /// Wrapper cache keyed by "wrapper type full name|parameter name"; every access locks the
        /// dictionary itself.
        /// </summary>
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        private string parameterListName;
        /// <summary>The manikin that made the shared client's current connection; only it answers for it.</summary>
        private static Manikin connectedManikin;

        public Manikin(bool baseboard)
        {
            // Initialize reads parameterListName when it is called, so SetParameterListName only
            // takes effect if called before Initialize.
            parameterListName = baseboard ? "LordaLor.Baseboard" : "LordaLor";
        }

        public bool IsConnected
        {
            get { return connectedManikin == this && client.isConnected(); }
        }

        public ISimulationLog SimulationLog { get; private set; }

        public void SetParameterListName(string name)
        {
            parameterListName = name;
        }

        public void Initialize()
        {
            client.init(parameterListName);
        }

        public void StartDiscovery()
        {
            client.startDiscovery();
        }

        public void StopDiscovery()
        {
            client.stopDiscovery();
        }

        public IEnumerable<ManikinInfo> GetDiscoveryList()
        {
            // Each discovered server becomes a ManikinInfo with a single address and port; ToList
            // takes the snapshot now, and IPAddress.Parse throws FormatException on an address it
            // can't parse.
            return client.getDiscoveryList().Select(server => new ManikinInfo
            {
                ComputerName = server.Name,
                AddressList = { Tuple.Create(IPAddress.Parse(server.Address), server.Port) }
            }).ToList();
        }

        public bool Connect(string ip, Action<bool> connectionLost)
        {
            ResetParameters();
            // The claim is made before client.connect so that the loss callback, if raised, finds
            // this instance recorded and clears it.
            connectedManikin = this;
            // The callback clears the claim only while this instance holds it, so a late loss on
            // this connection doesn't drop a newer Manikin's claim; the caller's handler gets the
            // flag as given.
            if (!client.connect(ip, lost => { if (connectedManikin == this) connectedManikin = null; connectionLost?.Invoke(lost); }))
            {
                // A failed connect leaves no instance recorded and keeps the earlier
                // SimulationLog.
                connectedManikin = null;
                return false;
            }
            SimulationLog = new SimulationLog(this);
            return true;
        }

        public void Disconnect()
        {
            // Calls from a Manikin that didn't make the connection do nothing, so it can't close
            // another's connection.
            if (connectedManikin != this)
                return;
            connectedManikin = null;
            client.disconnect();
        }

        public void ResetParameters()
        {
            lock (parameters)
                parameters.Clear();
        }

        public string GetVersion()
        {
            return client.getServerVersion();
        }

        public void ProcessDataFromServer()
        {
            client.processData();
        }

        public void ReportError(string text)
        {
            client.reportError(text);
        }

        public IParameterAppValue<T> GetParameterAppValue<T>(string name)
        {
            return Get(name, p => new TypedParameter<T>(name, p));
        }

        public IParameterAppEvent GetParameterAppEvent(string name)
        {
            return Get(name, p => new ParameterAppEvent(name, p));
        }

        public IParameterAppEventBool GetParameterAppEventBool(string name)
        {
            // TResult is inferred from the lambda as ParameterAppEvent, so this getter and
            // GetParameterAppEvent share one cached wrapper per name.
            return Get(name, p => new ParameterAppEvent(name, p));
        }

        public IParameterAppEnum<T> GetParameterAppEnum<T>(string name) where T : struct
        {
            return Get(name, p => new ParameterAppEnum<T>(name, p));
        }

        public IParameterModelDouble GetParameterModelDouble(string name)
        {
            return Get(name, p => new ParameterModelDouble(name, p));
        }

        public IParameterModelEnum GetParameterModelEnum(string name)
        {
            return Get(name, p => new ParameterModelEnum(name, p));
        }

        public IParameterAppTimeList<T> GetParameterAppTimeList<T>(string name)
        {
            return Get(name, p => new ParameterAppTimeList<T>(name, p));
        }

        public List<IUserDefinedVariable> GetUserDefinedVariables()
        {
            // Names come from the client before any connection check: with no prefixed names the
            // result is an empty list, otherwise Get throws when not connected. Substring strips
            // the prefix length from each full name.
            return client.getParameterNames(UserVariablePrefix)
                .Select(full => (IUserDefinedVariable)Get(full, p => new UserDefinedVariableString(full.Substring(UserVariablePrefix.Length), p)))
                .ToList();
        }

        public IUserDefinedVariableString AddUserDefinedVariable(string name, string value)
        {
            if (!IsConnected)
                throw new ManikinException("Not connected to a simulator.");
            // The parameter is added even when a wrapper is cached; Get then returns that wrapper,
            // under the same key GetUserDefinedVariables uses.
            client.addParameter(UserVariablePrefix + name, value);
            return Get(UserVariablePrefix + name, p => new UserDefinedVariableString(name, p));
        }

        /// <summary>
        /// One wrapper per name and kind, made from the simulator's parameter of that name.
        /// </summary>
        private TResult Get<TResult>(string name, Func<NetParamLibCS.Parameter, TResult> create) where TResult : class
        {
            if (!IsConnected)
                throw new ManikinException("Not connected to a simulator.");
            // GetParameterModelDouble("HR") uses "LordaLor.ParameterModelDouble|HR", so
            // GetParameterAppValue<double>("HR") gets a separate wrapper.
            var key = typeof(TResult).FullName + "|" + name;
            lock (parameters)
            {
                object found;
                if (parameters.TryGetValue(key, out found) && found is TResult)
                    return (TResult)found;
                var parameter = client.getParameter(name);
                if (parameter == null)
                    throw new ManikinException("The simulator has no parameter '" + name + "'.");
                var created = create(parameter);
                parameters[key] = created;
                return created;
            }
        }
    }
}
