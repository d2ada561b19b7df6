/*
 * Walks through LordaLor against an in-process SimulatorStandIn. It builds a manikin, discovers
 * and connects to the first simulator found, and reads and watches heartRate. It then changes
 * heartRate and adds a log record on the simulator side, adds a comment on the client side and
 * prints the simulation log. Each simulator change is followed by ProcessDataFromServer before the
 * client side is read, then it disconnects and stops the simulator.
 */
using System;
using System.Linq;
using LordaLor;
using NetClientLib;

namespace SimulatorExample
{
    /// <summary>
    /// Starts the simulator stand-in, finds and connects to it through LordaLor, prints a parameter as it
    /// changes and the simulation log.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var simulator = new SimulatorStandIn();
            simulator.Start();

            var manikin = ManikinFactory.CreateManikin();
            manikin.SetParameterListName("SimulatorExample");
            manikin.Initialize();
            manikin.StartDiscovery();
            // The list is read straight after StartDiscovery without waiting, and First throws
            // InvalidOperationException if nothing has been found yet.
            var found = manikin.GetDiscoveryList().First();
            var address = found.AddressList.First().Item1.ToString();
            Console.WriteLine($"found {found.ComputerName} ({address})");
            // Connect's result is printed as returned, and the callback prints a line if the
            // connection drops later.
            Console.WriteLine("connected: " + manikin.Connect(address, lost => Console.WriteLine("connection lost")) + ", version " + manikin.GetVersion());

            var heartRate = manikin.GetParameterModelDouble("heartRate");
            Console.WriteLine("heartRate = " + heartRate.Value);
            // The handler is attached before the simulator changes the value, so the next
            // ProcessDataFromServer call can raise it.
            heartRate.ValueChanged += (s, e) => Console.WriteLine("heartRate changed to " + heartRate.Value);
            simulator.SetValue("heartRate", 110);
            manikin.ProcessDataFromServer();

            simulator.AddLogRecord("Scenario", "Scenario started", "");
            manikin.SimulationLog.AddComment("Airway opened", SimulationLogMarker.Positive, manikin.SimulationLog.DefaultLogWording);
            manikin.ProcessDataFromServer();
            // The log is printed only after processing server data, so the simulator's record can
            // appear alongside the client's comment.
            foreach (var item in manikin.SimulationLog.Items)
                Console.WriteLine($"log: {item.TimeStamp} {item.SimulationTime} {item.Action}: {item.Description} [{item.Marker}]");

            manikin.Disconnect();
            simulator.Stop();
        }
    }
}
