/*
 * Connects the LordaLor manikin client to the in-process simulator and checks discovery, parameter
 * traffic both ways, the simulation log and connection loss. Values the simulator sets are queued
 * for the client and reach parameter objects and the log only when the test calls
 * ProcessDataFromServer. Values the client writes reach the simulator at once. ConnectedSimulator
 * sets up the usual started simulator and connected manikin, and disposing it disconnects before
 * stopping the simulator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LordaLor;
using NetClientLib;
using Xunit;

namespace VitalsBridge.Tests
{
	/// <summary>
	/// A started simulator stand-in and a manikin connected to it as the Simulator tab connects.
	/// </summary>
	public sealed class ConnectedSimulator : IDisposable
	{
		public readonly SimulatorStandIn Simulator = new SimulatorStandIn();
		public readonly IManikin Manikin = ManikinFactory.CreateManikin();
		/// <summary>
		/// Each value passed to the lost-connection callback is added here.
		/// </summary>
		public readonly List<bool> Lost = new List<bool>();

		public ConnectedSimulator()
		{
			Simulator.Start();
			// The parameter list name labels this client in the errors the simulator collects.
			Manikin.SetParameterListName("tests");
			Manikin.Initialize();
			Assert.True(Manikin.Connect("127.0.0.1", Lost.Add));
		}

		public void Dispose()
		{
			Manikin.Disconnect();
			Simulator.Stop();
		}
	}

	/// <summary>
	/// Tests in one xUnit collection run one after another. The list of running simulators is
	/// process-wide, and the discovery test expects exactly one running simulator.
	/// </summary>
	[Collection("Simulator")]
	public class LordaLorTests
	{
		/// <summary>
		/// These are the same field and record separators the simulator uses in event-archive text.
		/// </summary>
		private const char F = (char)0x1A;
		private const char R = (char)0x1B;

		[Fact]
		public void DiscoversAndConnectsToSimulator()
		{
			var simulator = new SimulatorStandIn("Sim room");
			simulator.Start();
			try
			{
				var manikin = ManikinFactory.CreateManikin();
				manikin.Initialize();
				manikin.StartDiscovery();
				// Single holds only while no other simulator is started in the process.
				var found = manikin.GetDiscoveryList().Single();
				Assert.Equal("Sim room", found.ComputerName);
				Assert.Equal("127.0.0.1", found.AddressList.First().Item1.ToString());
				// An address with no simulator fails to connect.
				Assert.False(manikin.Connect("127.0.0.2", null));
				Assert.True(manikin.Connect(found.AddressList.First().Item1.ToString(), null));
				Assert.True(manikin.IsConnected);
				Assert.Equal(simulator.Version, manikin.GetVersion());
				manikin.Disconnect();
				Assert.False(manikin.IsConnected);
				// Once disconnected, asking for a parameter throws ManikinException.
				Assert.Throws<ManikinException>(() => manikin.GetParameterModelDouble("heartRate"));
			}
			finally
			{
				simulator.Stop();
			}
		}

		[Fact]
		public void ParameterChangesRaiseValueChangedWithNewValue()
		{
			using (var sim = new ConnectedSimulator())
			{
				var heartRate = sim.Manikin.GetParameterModelDouble("heartRate");
				var fhr = sim.Manikin.GetParameterAppValue<int>("Zalrevel.Response.CTG.FHR.Rate");
				var seen = new List<string>();
				heartRate.ValueChanged += (s, e) => seen.Add(e.PropertyName + "=" + heartRate.Value);
				fhr.ValueChanged += (s, e) => seen.Add(e.PropertyName + "=" + fhr.Value);

				// 95.5 travels as invariant-culture text.
				sim.Simulator.SetValue("heartRate", 95.5);
				sim.Simulator.SetValue("Zalrevel.Response.CTG.FHR.Rate", 155);
				// Nothing changes until ProcessDataFromServer takes in the queued values, and then
				// the events come in the order the values were set.
				Assert.Empty(seen);
				sim.Manikin.ProcessDataFromServer();
				Assert.Equal(new[] { "heartRate=95.5", "Zalrevel.Response.CTG.FHR.Rate=155" }, seen);

				var cpr = sim.Manikin.GetParameterAppValue<int>("Realtime compression rate");
				// A client write to a writable parameter reaches the simulator without any
				// processing call.
				cpr.Value = 110;
				Assert.Equal("110", sim.Simulator.GetValue("Realtime compression rate"));

				var ecg = sim.Manikin.GetParameterModelEnum("ecg");
				sim.Simulator.SetValue("ecg", 3);
				sim.Manikin.ProcessDataFromServer();
				// The enum value 3 maps to Ventricular fibrillation through the item list the
				// simulator supplies for ecg.
				Assert.Equal("Ventricular fibrillation", ecg.Items.Single(i => i.Value == ecg.Value).Key);
				Assert.Throws<ManikinException>(() => sim.Manikin.GetParameterModelDouble("noSuchParameter"));
			}
		}

		[Fact]
		public void WritingReadOnlyParameterIsRefused()
		{
			using (var sim = new ConnectedSimulator())
			{
				var reload = sim.Manikin.GetParameterAppValue<string>("eventArchiveReload");
				// eventArchiveReload is read-only in the simulator, so the write fails on the
				// client with a read-only message and the value stays empty.
				var error = Assert.Throws<ManikinException>(() => reload.Value = "forged");
				Assert.Contains("read-only", error.Message);
				Assert.Equal("", sim.Simulator.GetValue("eventArchiveReload"));
			}
		}

		[Fact]
		public void SimulationLogReloadsMergesAndReportsBadRecords()
		{
			using (var sim = new ConnectedSimulator())
			{
				var log = sim.Manikin.SimulationLog;
				var changes = new List<SimulationLogChangeType>();
				log.OnChanged += (s, c) => changes.Add(c);

				// There are two records. The first has an empty data field and loads with a
				// Neutral marker; the second's marker="2,1" loads as Positive with Relative
				// wording.
				sim.Simulator.SetValue("eventArchiveReload",
					$"2026-01-01 08:00:00{F}00:00:00{F}Start{F}Scenario started{F}{R}" +
					$"2026-01-01 08:00:05{F}00:00:05{F}CPR{F}Compressions{F}marker=\"2,1\"{R}");
				sim.Manikin.ProcessDataFromServer();
				var items = log.Items;
				Assert.Equal(2, items.Count);
				Assert.Equal(SimulationLogMarker.Neutral, items[0].Marker);
				Assert.Equal(SimulationLogMarker.Positive, items[1].Marker);
				Assert.Equal(SimulationLogWording.Relative_PositiveNegativeNeutral, items[1].Wording);

				// The first change has the same times and action as the CPR entry and updates that
				// item, so the count stays 2, with marker 0 read as Negative. The second has only
				// three fields and is reported back to the simulator as an error.
				sim.Simulator.SetValue("eventArchiveChanges",
					$"2026-01-01 08:00:05{F}00:00:05{F}CPR{F}Compressions stopped{F}marker=\"0,1\"{R}" +
					$"2026-01-01 08:00:09{F}00:00:09{F}too few fields{R}");
				sim.Manikin.ProcessDataFromServer();
				items = log.Items;
				Assert.Equal(2, items.Count);
				Assert.Equal("Compressions stopped", items[1].Description);
				Assert.Equal(SimulationLogMarker.Negative, items[1].Marker);
				// Each processed batch raises one change event: Reloaded for the reload and
				// Changed for the changes.
				Assert.Equal(new[] { SimulationLogChangeType.Reloaded, SimulationLogChangeType.Changed }, changes.ToArray());
				Assert.Contains(sim.Simulator.Errors, e => e.Contains("Invalid number of fields"));
			}
		}

		[Fact]
		public void CommentsAndMarkersReachTheSimulator()
		{
			using (var sim = new ConnectedSimulator())
			{
				var log = sim.Manikin.SimulationLog;
				// A comment goes to the simulator and shows up in the log only once the archive
				// change comes back through ProcessDataFromServer.
				log.AddComment("Good ventilation", SimulationLogMarker.Positive, log.DefaultLogWording);
				sim.Manikin.ProcessDataFromServer();
				var comment = log.Items.Single();
				Assert.Equal("Good ventilation", comment.Description);
				Assert.Equal(SimulationLogMarker.Positive, comment.Marker);
				Assert.Equal(SimulationLogWording.Absolute_CorrectStepIncorrectStepNotApplicable, comment.Wording);

				// Negative with Relative wording goes out as marker="0,1" in the record the
				// simulator sends back.
				log.ChangeLogMarker(comment, SimulationLogMarker.Negative, SimulationLogWording.Relative_PositiveNegativeNeutral);
				sim.Manikin.ProcessDataFromServer();
				Assert.Contains("marker=\"0,1\"", sim.Simulator.GetValue("eventArchiveChanges"));
				Assert.Equal(SimulationLogMarker.Negative, log.Items.Single().Marker);

				// A reload replaces the items with the archive, so the comment is still the only
				// item.
				log.RequestReload();
				sim.Manikin.ProcessDataFromServer();
				Assert.Single(log.Items);
			}
		}

		[Fact]
		public void LosingTheSimulatorCallsTheCallback()
		{
			using (var sim = new ConnectedSimulator())
			{
				// Stopping the simulator calls the client's lost-connection callback once, with
				// false, and leaves the client disconnected.
				sim.Simulator.Stop();
				Assert.Equal(new[] { false }, sim.Lost);
				Assert.False(sim.Manikin.IsConnected);
			}
		}
	}
}
