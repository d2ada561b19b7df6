/*
 * Drives the calibration controllers against a simulated unit held by UnitSession and checks both
 * the replies the controllers raise and what the unit ends up storing. The list test watches
 * CalList events from the shared JSONProcessor instance. The new-calibration tests go through
 * RunCalibration, which answers each set value with a reading from a supplied monitor function and
 * records the set values in order. A finished run sends its CalData to the unit and a failed one
 * does not, and the tests then read the stored points and the VitalsData messages back from the
 * unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VitalsBridge3.VitalsBridgeCommon;
using VitalsBridgeConnector;
using Xunit;

namespace VitalsBridge.Tests
{
	public class CalibrationTests
	{
		[Fact]
		public void CalListFollowsUnitAndSelectRemoveReachIt()
		{
			using (var session = new UnitSession())
			{
				var lists = new List<CalList>();
				// Replies are collected under a lock because the event may be raised on another
				// thread; Reply(i) gives the i-th list seen, or null while it has not arrived,
				// which is what the WaitFor calls poll.
				JSONProcessor.CalListEventHandler handler = (s, e) => { lock (lists) lists.Add(e.CalibList); };
				CalList Reply(int i) { lock (lists) return lists.Count > i ? lists[i] : null; }
				// Subscribed after the controller's own handler, so a list seen here is already taken in by it.
				var cal = new CalController(session.CommCont);
				JSONProcessor.Instance.CalListEvent += handler;
				try
				{
					// Nothing is selected before the first list arrives, so the selection starts
					// as an empty string.
					Assert.Equal("", cal.SelectedCal(CalType.SpO2));
					Assert.True(cal.RequestCalList(CalType.SpO2).Result);
					UnitSession.WaitFor(() => Reply(0) != null);
					Assert.Equal(new[] { "Factory SpO2" }, Reply(0).calList);
					Assert.Equal("Factory SpO2", cal.SelectedCal(CalType.SpO2));

					// The unit handles each message in turn, so each list reply follows the step before it.
					session.CommCont.SetupAndSendJSONMessage(new CalData { calName = "Bench", calType = CalType.SpO2 }).Wait();
					Assert.True(cal.SelectCal(CalType.SpO2, "Factory SpO2").Result);
					UnitSession.WaitFor(() => Reply(1) != null);
					Assert.Equal(new[] { "Factory SpO2", "Bench" }, Reply(1).calList);
					// The unit itself reports Factory SpO2 as selected, so SelectCal reached the
					// unit and not only the controller's state.
					Assert.Equal("Factory SpO2", session.Unit.SelectedCalibration((int)CalType.SpO2));
					Assert.True(cal.RemoveCal(CalType.SpO2, "Bench").Result);
					UnitSession.WaitFor(() => Reply(2) != null);
					Assert.Equal(new[] { "Factory SpO2" }, Reply(2).calList);
					// After Bench is removed the selection is still the factory entry, and the
					// unit holds that entry alone.
					Assert.Equal("Factory SpO2", cal.SelectedCal(CalType.SpO2));
					Assert.Equal(new[] { "Factory SpO2" }, session.Unit.CalibrationNames((int)CalType.SpO2));
				}
				finally
				{
					// JSONProcessor.Instance is shared by every test in the process, so the
					// handler is removed even when an assertion fails, or it would keep collecting
					// lists from later tests.
					JSONProcessor.Instance.CalListEvent -= handler;
				}
			}
		}

		/// <summary>
		/// Runs a new calibration as CalControlUI does: each set value goes to the unit, the monitor's reading
		/// is entered, and a finished run sends its CalData.
		/// </summary>
		private static NewCalEventArgs RunCalibration(UnitSession session, string name, CalType type, Func<float, int> monitor, List<float> setValues)
		{
			// Start and each AddCalPoint must raise NewCalEvent before they return: the loop reads
			// last straight after Start, so a controller that raised its first event later would
			// leave last null.
			var newCal = new NewCalController(name, type);
			NewCalEventArgs last = null;
			newCal.NewCalEvent += (s, e) =>
			{
				last = e;
				if (e.CalIsComplete)
				{
					// A set value of -2 marks a failed run, as the failure test asserts, so only a
					// successful run sends its NewCalData to the unit.
					if (e.CalSetValue != -2)
						session.CommCont.SetupAndSendJSONMessage(newCal.NewCalData).Wait();
					return;
				}
				// An unfinished event carries the next set value; it is recorded for the test, and
				// its CalVitals go to the unit as the point at which the reading is taken.
				setValues.Add(e.CalSetValue);
				session.CommCont.SetupAndSendJSONMessage(e.CalVitals).Wait();
			};
			newCal.Start();
			while (!last.CalIsComplete)
				newCal.AddCalPoint(monitor(last.CalSetValue));
			return last;
		}

		[Fact]
		public void NewSpO2CalibrationWalksAllPointsAndIsSent()
		{
			using (var session = new UnitSession())
			{
				var ratios = new List<float>();
				// With integer division the monitor gives 110 - ratio/4: ratio 100 reads 85, 75
				// reads 92, 60 reads 95, 53 reads 97, then 135, 195 and 255 read 77, 62 and 47, so
				// SpO2 falls as the ratio rises.
				var end = RunCalibration(session, "Bench SpO2", CalType.SpO2, ratio => Math.Max(0, 110 - (int)ratio / 4), ratios);

				Assert.Equal(new float[] { 100, 75, 60, 53, 135, 195, 255 }, ratios);
				Assert.Equal(-1, end.CalSetValue);
				// There are nine stored points against seven set values: the stored curve also
				// holds 43 and 400, which were never sent as set values.
				Assert.Equal(9, end.PtNum);
				Assert.Contains("complete", end.Msg);
				UnitSession.WaitFor(() => session.Unit.CalibrationData("Bench SpO2") != null);
				var points = session.Unit.CalibrationData("Bench SpO2")["calPts"].Select(p => (int)p["Item1"]).ToList();
				Assert.Equal(new[] { 43, 53, 60, 75, 100, 135, 195, 255, 400 }, points);
				Assert.Equal("Bench SpO2", session.Unit.SelectedCalibration((int)CalType.SpO2));
				// The unit's second VitalsData carries the second set value, 75, as spO2Ratio, so
				// each SpO2 set value reaches the unit as a ratio.
				Assert.Equal(75.0, (double)session.Unit.ReceivedOf("VitalsData")[1]["spO2Ratio"]);
			}
		}

		[Fact]
		public void NewIBPCalibrationUsesItsOwnSetPoints()
		{
			using (var session = new UnitSession())
			{
				var pressures = new List<float>();
				// The monitor reads 2 above each set pressure, so the last stored point holds the
				// reading 302 for set value 300 in Item2.
				var end = RunCalibration(session, "Bench ABP", CalType.ABPSys, set => (int)set + 2, pressures);

				Assert.Equal(new float[] { 40, 50, 80, 120, 160, 200, 240, 300 }, pressures);
				Assert.True(end.CalIsComplete);
				UnitSession.WaitFor(() => session.Unit.CalibrationData("Bench ABP") != null);
				Assert.Equal(302, (int)session.Unit.CalibrationData("Bench ABP")["calPts"].Last()["Item2"]);
				// IBP set values reach the unit as sbp in VitalsData, one message per point.
				Assert.Equal(new[] { 40, 50, 80 }, session.Unit.ReceivedOf("VitalsData").Take(3).Select(v => (int)v["sbp"]));
			}
		}

		[Fact]
		public void ReadingsAgainstTheCurveFailTheCalibration()
		{
			using (var session = new UnitSession())
			{
				var ratios = new List<float>();
				// SpO2 that rises with the ratio: the model refuses the second reading.
				var end = RunCalibration(session, "Bad SpO2", CalType.SpO2, ratio => 40 + (int)ratio / 10, ratios);

				Assert.Equal(new float[] { 100, 75 }, ratios);
				Assert.Equal(-2, end.CalSetValue);
				Assert.True(end.CalIsComplete);
				Assert.Contains("Positive or zero ratio difference", end.Msg);
				// A failed run sends nothing; the pause gives any CalData time to arrive before
				// checking that the unit stored none.
				System.Threading.Thread.Sleep(300);
				Assert.Null(session.Unit.CalibrationData("Bad SpO2"));

				// Readings that never reach the top of the range fail at the lowest ratio.
				ratios.Clear();
				// 96 - ratio/4 reads 71 at ratio 100, short of the top of the range, so the
				// controller keeps lowering the ratio until it fails at 5. The exception after 20
				// points ends the test instead of looping if no end came.
				end = RunCalibration(session, "Low SpO2", CalType.SpO2, ratio => ratios.Count < 20 ? 96 - (int)ratio / 4 : throw new Exception("no end"), ratios);
				Assert.Equal(5, ratios.Last());
				Assert.Equal(-2, end.CalSetValue);
				Assert.Contains("\"Low SpO2\" failed", end.Msg);
			}
		}
	}
}
