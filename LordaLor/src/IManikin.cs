using System;
using System.Collections.Generic;
using System.Net;
using LordaLor.Scenario;

namespace LordaLor
{
    /// <summary>
    /// The connection to a patient simulator: discovery, connection and the simulator's parameters by name.
    /// Parameter getters throw ManikinException when not connected or when the simulator has no such parameter.
    /// </summary>
    public interface IManikin
    {
        bool IsConnected { get; }

        /// <summary>
        /// The simulation log of the connected simulator (null before the first connection).
        /// </summary>
        ISimulationLog SimulationLog { get; }

        void SetParameterListName(string name);
        void Initialize();
        void StartDiscovery();
        void StopDiscovery();
        IEnumerable<ManikinInfo> GetDiscoveryList();

        /// <summary>
        /// Connects to the simulator at the address; connectionLost is called when the connection drops.
        /// </summary>
        bool Connect(string ip, Action<bool> connectionLost);
        void Disconnect();

        /// <summary>
        /// Drops the parameters handed out so far; the next getter reads them anew.
        /// </summary>
        void ResetParameters();
        string GetVersion();

        /// <summary>
        /// Hands the values received from the simulator to the parameters' ValueChanged handlers.
        /// </summary>
        void ProcessDataFromServer();
        void ReportError(string text);

        IParameterAppValue<T> GetParameterAppValue<T>(string name);
        IParameterAppEvent GetParameterAppEvent(string name);
        IParameterAppEventBool GetParameterAppEventBool(string name);
        IParameterAppEnum<T> GetParameterAppEnum<T>(string name) where T : struct;
        IParameterModelDouble GetParameterModelDouble(string name);
        IParameterModelEnum GetParameterModelEnum(string name);
        IParameterAppTimeList<T> GetParameterAppTimeList<T>(string name);
        List<IUserDefinedVariable> GetUserDefinedVariables();
        IUserDefinedVariableString AddUserDefinedVariable(string name, string value);
    }

    /// <summary>
    /// The baseboard side of the simulator connection.
    /// </summary>
    public interface IBaseboard
    {
    }

    /// <summary>
    /// A simulator found by discovery.
    /// </summary>
    public class ManikinInfo
    {
        public string ComputerName { get; set; }

        /// <summary>
        /// The simulator's addresses with their ports.
        /// </summary>
        public List<Tuple<IPAddress, int>> AddressList { get; set; } = new List<Tuple<IPAddress, int>>();
    }
}
