/*
 * Checks that the manual vitals controller and the saved-states controller turn their calls into
 * messages on a simulated unit. Vital signs go out as partial VitalsData messages, and overrides
 * and ECG rhythms as whole messages. Saved states are added, moved and removed on the unit, and
 * selecting a state walks the vitals to it in steps that a cancel can cut short.
 */
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using VitalsBridge3.VitalsBridgeCommon;
using VitalsBridgeConnector;
using Xunit;

namespace VitalsBridge.Tests
{
	public class ManualVitalsTests
	{
		private static ManualVitalsController StartVitals(UnitSession session)
		{
			var vitals = new ManualVitalsController(session.CommCont);
			// The controller sends nothing until Start; after Stop its setters return false
			// without sending.
			vitals.Start();
			return vitals;
		}

		[Fact]
		public void VitalsAndOverridesReachUnitAsPartialMessages()
		{
			using (var session = new UnitSession())
			{
				var vitals = StartVitals(session);
				Assert.True(vitals.HeartRate(95).Result);
				// As GenericSimControlUI.SetBP sends a blood pressure.
				vitals.SysBP(130).Wait();
				vitals.DiaBP(85).Wait();
				vitals.MeanBP(100).Wait();
				vitals.OverrideSpO2ProbeState(VitalsOverrideType.Off).Wait();
				vitals.ZeroABP(true).Wait();
				// The test relies on the unit taking messages in order: once the second override
				// is in, all four VitalsData are too.
				UnitSession.WaitFor(() => session.Unit.ReceivedOf("VitalsOverride").Count == 2);

				var sent = session.Unit.ReceivedOf("VitalsData");
				Assert.Equal(4, sent.Count);
				Assert.Equal(95, (int)sent[0]["hr"]);
				// Each setter sends a VitalsData with only its own field set and -1 in the others.
				Assert.Equal(-1, (int)sent[0]["sbp"]);
				Assert.Equal(new[] { 130, 85, 100 }, new[] { (int)sent[1]["sbp"], (int)sent[2]["dbp"], (int)sent[3]["mbp"] });
				Assert.Equal(-1, (int)sent[3]["hr"]);
				var overrides = session.Unit.ReceivedOf("VitalsOverride");
				// Override messages carry every override: fields not set read Ignore or Unknown,
				// and ZeroABP(true) sends the ABP zero state as Zeroing.
				Assert.Equal("Off", (string)overrides[0]["spo2Override"]);
				Assert.Equal("Ignore", (string)overrides[0]["ecgOverride"]);
				Assert.Equal("Zeroing", (string)overrides[1]["abpZeroState"]);
				Assert.Equal("Unknown", (string)overrides[1]["papZeroState"]);
				// The controller keeps the values it sent as its current state.
				Assert.Equal(95, vitals.CurrVitals.hr);
				Assert.Equal(VitalsOverrideType.Off, vitals.CurrOverrides.spo2Override);

				vitals.Stop();
				Assert.False(vitals.HeartRate(60).Result);
				// The pause gives any message sent after Stop time to arrive, so the unchanged
				// count shows none was sent.
				Thread.Sleep(200);
				Assert.Equal(4, session.Unit.ReceivedOf("VitalsData").Count);
			}
		}

		[Fact]
		public void EcgRhythmAndExtraSystoleReachUnit()
		{
			using (var session = new UnitSession())
			{
				var vitals = StartVitals(session);
				var rhythms = new ECGRhythmViewList().RhythmViewList;
				// The rhythm list starts on Sinus and does not offer Ignore.
				Assert.Equal(ECGAutoRhythmType.Sinus, rhythms[ECGRhythmViewList.DefaultRhythmIndex].RhythmType);
				Assert.DoesNotContain(rhythms, r => r.RhythmType == ECGAutoRhythmType.Ignore);

				vitals.ECGRhythm(ECGAutoRhythmType.VentricularTachycardia).Wait();
				vitals.ECGExtraSystole(ECGExtraSystoleType.PVC, 20).Wait();
				UnitSession.WaitFor(() => session.Unit.ReceivedOf("ECGAutoRhythm").Count == 2);
				var sent = session.Unit.ReceivedOf("ECGAutoRhythm");
				Assert.Equal("VentricularTachycardia", (string)sent[0]["ecgAutoRhythm"]);
				// A rhythm message leaves the extra systole as Ignore. Setting an extra systole
				// sends another ECGAutoRhythm message with its type and frequency.
				Assert.Equal("Ignore", (string)sent[0]["extraSystoleType"]);
				Assert.Equal("PVC", (string)sent[1]["extraSystoleType"]);
				Assert.Equal(20, (int)sent[1]["extraSystoleFreq"]);
				Assert.Equal(ECGAutoRhythmType.VentricularTachycardia, vitals.CurrECG.ecgAutoRhythm);
			}
		}

		private static SavedState State(ManualVitalsController vitals, string name, int hr)
		{
			// Builds a saved state from the controller's current values with only the heart rate
			// changed.
			var state = new SavedState { name = name, vitalsData = vitals.CurrVitals, vitalsOverride = vitals.CurrOverrides, ecg = vitals.CurrECG, toco = vitals.CurrToco, fhr = vitals.CurrFhr };
			state.vitalsData.hr = hr;
			return state;
		}

		[Fact]
		public void SavedStatesAreKeptOnTheUnit()
		{
			using (var session = new UnitSession())
			{
				var vitals = StartVitals(session);
				var states = new SavedStatesController(vitals, session.CommCont);
				states.Start(false, false);
				Assert.True(states.TryAdd(State(vitals, "Calm", 70)).Result);
				Assert.True(states.TryAdd(State(vitals, "Shock", 140)).Result);
				UnitSession.WaitFor(() => session.Unit.SavedStateNames.Count == 2);
				Assert.Equal(new[] { "Calm", "Shock" }, session.Unit.SavedStateNames);

				// Index 1 can move up but the top entry cannot. After the move Shock is first, so
				// removing index 1 removes Calm, and index 5 is out of range.
				Assert.True(states.TryMoveUpInList(1));
				Assert.False(states.TryMoveUpInList(0));
				UnitSession.WaitFor(() => session.Unit.SavedStateNames[0] == "Shock");
				Assert.True(states.TryRemove(1).Result);
				Assert.False(states.TryRemove(5).Result);
				UnitSession.WaitFor(() => session.Unit.SavedStateNames.Count == 1);
				Assert.Equal(new[] { "Shock" }, session.Unit.SavedStateNames);
				states.Dispose();

				// A new controller lists what the unit holds.
				var listed = new SavedStatesController(vitals, session.CommCont);
				SavedStateListEventArgs update = null;
				listed.SavedStatesListUIUpdateEvent += (s, e) => update = e;
				listed.Start(false, false);
				UnitSession.WaitFor(() => update != null);
				Assert.Equal("Shock", update.SavedStates.Single().name);
				Assert.Equal(140, listed.PeekSavedState("Shock").vitalsData.hr);
				listed.Dispose();
			}
		}

		[Fact]
		public void SelectTransitionsStepwiseAndCancelStops()
		{
			using (var session = new UnitSession())
			{
				var vitals = StartVitals(session);
				var states = new SavedStatesController(vitals, session.CommCont);
				states.Start(false, false);
				states.TryAdd(State(vitals, "Tachy", 140)).Wait();
				var progress = new System.Collections.Generic.List<int>();
				states.SavedStateTransitionUIUpdateEvent += (s, e) => progress.Add(e.PercTransitioned);

				// Index 3 does not exist with one saved state, so Select fails and sends no
				// vitals.
				Assert.False(states.Select(3, 0).Result);
				Assert.Empty(session.Unit.ReceivedOf("VitalsData"));

				// Three steps to 140 bpm came out as 100, 120 and 140, steps of 20 from a current
				// rate of 80, with progress at 33, 67 and 100 percent. SavedStateSet goes out
				// once, after the last step.
				Assert.True(states.Select(0, 3).Result);
				UnitSession.WaitFor(() => session.Unit.ReceivedOf("SavedStateSet").Count == 1, 8000);
				var rates = session.Unit.ReceivedOf("VitalsData").Select(v => (int)v["hr"]).ToList();
				Assert.Equal(new[] { 100, 120, 140 }, rates);
				Assert.Equal(new[] { 33, 67, 100 }, progress);
				Assert.Equal("Tachy", (string)session.Unit.ReceivedOf("SavedStateSet")[0]["name"]);
				Assert.Equal("Tachy", states.SelectedSavedStateName);
				Assert.Equal(140, vitals.CurrVitals.hr);

				states.TryAdd(State(vitals, "Brady", 40)).Wait();
				// A ten-step walk to 40 bpm is cancelled after its first step; the pause that
				// follows shows that no further step and no second SavedStateSet were sent.
				Assert.True(states.Select(1, 10).Result);
				UnitSession.WaitFor(() => session.Unit.ReceivedOf("VitalsData").Count == 4, 3000);
				states.CancelTransition().Wait();
				Thread.Sleep(2500);
				Assert.Equal(4, session.Unit.ReceivedOf("VitalsData").Count);
				Assert.Single(session.Unit.ReceivedOf("SavedStateSet"));
				states.Dispose();
			}
		}
	}
}
