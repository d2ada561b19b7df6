using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LordaLor;
using NetClientLib;
using VitalsBridge3.VitalsBridgeCommon;
using VitalsBridgeConnector;
using VitalsBridgeConnector.model;
using VitalsBridge3.VitalsBridgeCommon.json;
using Xunit;

namespace VitalsBridge.Tests
{
	public class SimulatorTabTests
	{
		/// <summary>
		/// The stand-in unit and simulator, joined as SimControlUI joins them: the manikin from ManikinFactory,
		/// connected by ZalrevelSimConnectionController, forwarded by a started ZalrevelVitalsController.
		/// </summary>
		private sealed class Forwarding : System.IDisposable
		{
			internal readonly UnitSession Session = new UnitSession();
			internal readonly SimulatorStandIn Simulator = new SimulatorStandIn();
			/// <summary>The senders of each simulator-lost report, from both controllers SimControlUI subscribes.</summary>
			internal readonly List<object> Disconnects = new List<object>();
			internal ZalrevelSimConnectionController SimConnCont;
			internal ZalrevelVitalsController VitalsCont;

			internal Forwarding(string simulatorVersion = null)
			{
				if (simulatorVersion != null)
					Simulator.Version = simulatorVersion;
				Simulator.Start();
				Link();
			}

			/// <summary>
			/// As SimControlUI.StartSimController with no interface or controllers left: new ones, connected.
			/// </summary>
			private void Link()
			{
				var manikin = ManikinFactory.CreateManikin();
				manikin.SetParameterListName(VitalsBridgeProperties.ZalrevelSDKName + "1");
				manikin.Initialize();
				SimConnCont = new ZalrevelSimConnectionController(manikin);
				SimConnCont.ZalrevelSimDisconnectEvent += Report;
				SimConnCont.ManualIPAddress = "127.0.0.1";
				Assert.True(SimConnCont.PreviouslyConnected);
				Assert.True(SimConnCont.ConnectAsync().Result);

				var vitals = new ManualVitalsController(Session.CommCont);
				vitals.Start();
				VitalsCont = new ZalrevelVitalsController(manikin, Session.CommCont, vitals);
				VitalsCont.ZalrevelSimPausedEvent += (s, e) => { };
				VitalsCont.ZalrevelSimDisconnectEvent += Report;
				VitalsCont.InitializeParameters();
				VitalsCont.Start();
			}

			private void Report(object sender)
			{
				lock (Disconnects)
					Disconnects.Add(sender);
			}

			internal bool Reported(object sender)
			{
				lock (Disconnects)
					return Disconnects.Contains(sender);
			}

			/// <summary>
			/// The simulator stops and starts again; the lost link is dropped as SimControlUI.HandleZalrevelSimDisconnectEvent
			/// drops it (its connection controller's Disconnect needs WPF), and a new one made.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal WeakReference LoseAndRelink()
			{
				Simulator.Stop();
				UnitSession.WaitFor(() => Reported(VitalsCont));
				VitalsCont.Stop(true);
				VitalsCont.Dispose();
				SimConnCont.ZalrevelSimDisconnectEvent -= Report;
				var old = new WeakReference(SimConnCont);
				Simulator.Start();
				Link();
				return old;
			}

			internal bool UnitGotVitals(string field, int value) =>
				Session.Unit.ReceivedOf("VitalsData").Any(v => (int)v[field] == value);

			public void Dispose()
			{
				VitalsCont.Stop(true);
				VitalsCont.Dispose();
				Simulator.Stop();
				Session.Dispose();
			}
		}

		[Fact]
		public void SimulatorVitalsReachTheUnit()
		{
			using (var f = new Forwarding())
			{
				UnitSession.WaitFor(() => f.UnitGotVitals("hr", 72));
				f.Simulator.SetValue("heartRate", 118.4);
				f.Simulator.SetValue("SAP", 95);
				f.Simulator.SetValue("DAP", 55);
				f.Simulator.SetValue("SaO2", 88);
				f.Simulator.SetValue("RespiratoryRate", 22);
				f.Simulator.SetValue("FeEndCO2", 0.06);
				UnitSession.WaitFor(() => f.UnitGotVitals("hr", 118) && f.UnitGotVitals("sbp", 95) && f.UnitGotVitals("dbp", 55)
					&& f.UnitGotVitals("spO2", 88) && f.UnitGotVitals("rr", 22) && f.UnitGotVitals("etCO2", 44));
			}
		}

		[Fact]
		public void ApneaWatchRateOfANewerSimulatorReachesTheUnit()
		{
			using (var f = new Forwarding("9.6.9"))
			{
				f.Simulator.SetValue("Zalrevel.Response.Respiration.awRR_BreathsPerMinute", 17);
				f.Simulator.SetValue("RespiratoryRate", 0);
				UnitSession.WaitFor(() => f.UnitGotVitals("rr", 17));
			}
		}

		[Fact]
		public void AslLungPositionIsTrackedAgainAfterARelink()
		{
			using (var f = new Forwarding())
			{
				f.LoseAndRelink();
				f.VitalsCont.UseZalrevelCO2Wave = false;
				f.Simulator.SetValue("UserDefined.ASLUserDefVar1Value", "200");
				UnitSession.WaitFor(() => f.VitalsCont.VentilationStatus == "CO2 wave source: ASL lung pos.");
			}
		}

		[Fact]
		public void AslBreathsAreReadByTheNewestTrackerOnly()
		{
			var stale = new List<ASLResp>();
			var breaths = new List<ASLResp>();
			// A started tracker, then one disposed once the newest exists, as the Simulator tab replaces them.
			var older = new ASLCo2Model();
			older.ASLRespEvent += (s, r) => { lock (stale) stale.Add(r); };
			older.Start();
			var replaced = new ASLCo2Model();
			var tracker = new ASLCo2Model();
			tracker.ASLRespEvent += (s, r) => { lock (breaths) breaths.Add(r); };
			replaced.Dispose();
			tracker.Start();
			try
			{
				// The lung fills and empties: the peak ends an inspiration.
				foreach (var (ms, pos) in new[] { (0, 100), (500, 300), (1000, 500), (1500, 300), (2000, 100) })
					tracker.AddLungPos((ulong)ms, pos);
				UnitSession.WaitFor(() => { lock (breaths) return breaths.Count > 0; });
				Assert.Equal(RespStateType.Insp, breaths[0].respState);
				Assert.Equal(1000, breaths[0].ms);
				lock (stale)
					Assert.Empty(stale);
			}
			finally
			{
				tracker.Stop();
				tracker.Dispose();
				older.Dispose();
			}
		}

		[Fact]
		public void SimulatorRhythmReachesTheUnit()
		{
			using (var f = new Forwarding())
			{
				Assert.Equal(ECGAutoRhythmType.Ignore, ZalrevelECGRhythmModel.GetECGAutoRhythm(99));
				f.Simulator.SetValue("ecg", 3);
				UnitSession.WaitFor(() => f.Session.Unit.ReceivedOf("ECGAutoRhythm").Any(r => (string)r["ecgAutoRhythm"] == "VentricularFibrillation"));
			}
		}

		[Fact]
		public void SimulatorWaveSamplesReachTheUnit()
		{
			using (var f = new Forwarding())
			{
				// As the Simulator tab's CO2 waveform box turns the simulator's CO2 wave on.
				f.VitalsCont.UseZalrevelCO2Wave = true;
				// 35 mmHg from 1000 ms to 2000 ms, a sample every 10 ms.
				f.Simulator.SetValue("CO2TimeList", string.Join(";", Enumerable.Range(0, 101).Select(i => $"{1000 + i * 10}:196600")));
				UnitSession.WaitFor(() => f.Session.Unit.ReceivedOf("WaveformData").Count > 0);
				var wave = f.Session.Unit.ReceivedOf("WaveformData")[0];
				Assert.Equal("CO2", (string)wave["waveType"]);
				Assert.Equal(100, (int)wave["sampleIntervalMs"]);
				Assert.Equal(new[] { 35, 35, 35, 35, 35 }, wave["samples"].Select(s => (int)s));
			}
		}

		[Fact]
		public void WaveBufferReadsJitteredChunkEndsAndDropsUnreadableChunks()
		{
			var model = new ZalrevelWaveModel(WaveType.CO2, 50);
			var chunks = new List<List<int>>();
			model.ZalrevelWaveModelEvent += (s, t, samples) => chunks.Add(samples);
			List<KeyValuePair<int, int>> Samples(int from, int to, int skip, int moved) => Enumerable.Range(0, (to - from) / 10 + 1)
				.Select(i => from + i * 10).Where(ms => ms != skip).Select(ms => new KeyValuePair<int, int>(ms == moved ? ms + 1 : ms, 196600)).ToList();

			// The first chunk ends at 1500, which comes 1 ms late.
			Assert.True(System.Threading.Tasks.Task.Run(() => model.AddWaveData(Samples(1000, 2000, -1, 1500))).Wait(5000));
			Assert.Equal(new[] { 35, 35, 35, 35, 35 }, Assert.Single(chunks));
			// The next chunk's end (2010) is missing: it is dropped and the one after it is read.
			Assert.True(System.Threading.Tasks.Task.Run(() => model.AddWaveData(Samples(2010, 3000, 2010, -1))).Wait(5000));
			Assert.Equal(2, chunks.Count);
			// The jitter allowed is 1 ms either way: 2990 answers for 2989 but not for 2992.
			Assert.True(model.HasTimeStamp(2989));
			Assert.False(model.HasTimeStamp(2992));
		}

		[Fact]
		public void ConnectFallsBackToTheListedSimulatorWhenTheStoredOneIsGone()
		{
			var simulator = new SimulatorStandIn();
			simulator.Start();
			var manikin = ManikinFactory.CreateManikin();
			try
			{
				manikin.SetParameterListName(VitalsBridgeProperties.ZalrevelSDKName + "2");
				manikin.Initialize();
				var simConnCont = new ZalrevelSimConnectionController(manikin);
				simConnCont.ManualIPAddress = "127.0.0.2";
				Assert.False(simConnCont.ConnectAsync().Result);
				// As the search lists the running simulator and the user picks it.
				simConnCont.ZalrevelSimConnList.Add("Stand-in (127.0.0.1)");
				Assert.True(simConnCont.SelectZalrevelSimulator("Stand-in (127.0.0.1)"));
				Assert.True(simConnCont.ConnectAsync().Result);
			}
			finally
			{
				manikin.Disconnect();
				simulator.Stop();
			}
		}

		[Fact]
		public void LosingTheSimulatorRaisesDisconnect()
		{
			using (var f = new Forwarding())
			{
				f.Simulator.Stop();
				UnitSession.WaitFor(() => f.Reported(f.VitalsCont));
				lock (f.Disconnects)
					Assert.Single(f.Disconnects);
			}
		}

		[Fact]
		public void OldControllersFinalizerLeavesTheNewSimulatorLink()
		{
			using (var f = new Forwarding())
			{
				var old = f.LoseAndRelink();
				GC.Collect();
				GC.WaitForPendingFinalizers();
				Assert.False(old.IsAlive);
				f.Simulator.SetValue("heartRate", 118.4);
				UnitSession.WaitFor(() => f.UnitGotVitals("hr", 118));
				Assert.False(f.Reported(f.VitalsCont));
			}
		}
	}
}
