/*
 * Checks that vital-sign numbers are read from a screen region showing a real window. A class
 * fixture, built once for all these tests, opens the window on an X display and starts the text
 * engine. Each capture test shows its text, then uses a fresh controller to register a region over
 * the window and collect the values raised for it. The parsing test calls the text rules directly,
 * and one test checks that saved regions reload through a new model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using VitalsBridge3.VitalsBridgeCommon;
using VitalsBridgeConnector;
using Xunit;

namespace VitalsBridge.Tests
{
	/// <summary>
	/// A virtual screen (Xvfb, started when no display is set, and left running for the X clients of this
	/// process) with a borderless window that shows text at a known place, as a patient monitor shows its
	/// numbers: green on black.
	/// </summary>
	public sealed class VirtualScreen : IDisposable
	{
		/// <summary>
		/// The window's place and size in screen pixels; Capture passes the same numbers as its
		/// region, so the region covers exactly the window.
		/// </summary>
		internal const int Left = 50, Top = 50, Width = 360, Height = 140;
		private Form form;
		private Label label;

		public VirtualScreen()
		{
			// Only when no display is set is an Xvfb server started on :97 and DISPLAY pointed at
			// it; the 1.5 s sleep gives the server time to accept clients before the form opens.
			if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
			{
				Process.Start(new ProcessStartInfo("Xvfb", ":97 -screen 0 800x600x24 -nolisten tcp") { UseShellExecute = false });
				Environment.SetEnvironmentVariable("DISPLAY", ":97");
				Thread.Sleep(1500);
			}
			// Set from the form's Shown event, so the constructor returns only once the window is
			// on screen.
			var shown = new ManualResetEventSlim();
			var ui = new Thread(() =>
			{
				label = new Label { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericSansSerif, 60, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Black, ForeColor = Color.LimeGreen };
				form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new Point(Left, Top), Size = new Size(Width, Height), TopMost = true };
				form.Controls.Add(label);
				form.Shown += (s, e) => shown.Set();
				Application.Run(form);
			});
			// Windows Forms needs an STA thread with its own message loop; Application.Run blocks
			// that thread until the form closes, and IsBackground stops it from holding the
			// process open.
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();
			// The fixture fails if the window has not been shown within 10 s.
			Assert.True(shown.Wait(10000));
			// Waited on here so that no capture test starts before the engine is ready.
			Images2TextUtils.StartTextEngine().Wait();
		}

		internal void Show(string text)
		{
			// Label changes must run on the thread that owns the form, so Invoke runs them there
			// and waits. Refresh repaints at once, and the half-second sleep leaves time for the
			// new pixels to reach the screen before a capture.
			form.Invoke(new Action(() => { label.Text = text; label.Refresh(); }));
			Thread.Sleep(500);
		}

		public void Dispose()
		{
			// Closing on the UI thread ends Application.Run and so that thread; the null check
			// skips a form that was never created.
			form?.Invoke(new Action(() => form.Close()));
		}
	}

	public class ScreenCaptureTests : IClassFixture<VirtualScreen>
	{
		private readonly VirtualScreen screen;

		public ScreenCaptureTests(VirtualScreen screen)
		{
			this.screen = screen;
		}

		/// <summary>
		/// Regions left by earlier tests are cleared before the value handler is attached. The list
		/// is returned as soon as the bounds are set, so the tests expect values to be raised
		/// within that call.
		/// </summary>
		private static List<VitalsValFromImageEventArgs> Capture(VitalsImageCaptureType type)
		{
			var values = new List<VitalsValFromImageEventArgs>();
			var capture = new ImageCaptureConfigController();
			capture.ResetVitalsImageEvent += (s, t) => { };
			capture.ClearAll();
			capture.VitalsValueFromImageEvent += (s, e) => values.Add(e);
			// Arguments run top, left, height, width: here 50, 50, 140, 360.
			capture.SetCaptureImageBounds(type, VirtualScreen.Top, VirtualScreen.Left, VirtualScreen.Height, VirtualScreen.Width);
			return values;
		}

		[Fact]
		public void HeartRateIsReadFromItsRegion()
		{
			screen.Show("72");
			var values = Capture(VitalsImageCaptureType.HR);
			Assert.Equal(72, Assert.Single(values).Value);
			Assert.Equal(VitalsImageCaptureType.HR, values[0].VitalsType);
		}

		[Fact]
		public void BloodPressureRegionGivesBothValues()
		{
			screen.Show("120/80");
			// One event carries both numbers of a pressure: 120 in Value and 80 in Value2.
			var value = Assert.Single(Capture(VitalsImageCaptureType.ABP));
			Assert.Equal(120, value.Value);
			Assert.Equal(80, value.Value2);
		}

		[Fact]
		public void RegionWithoutDigitsGivesNoValue()
		{
			screen.Show("---");
			// Text with no digits raises no event at all, not a zero value.
			Assert.Empty(Capture(VitalsImageCaptureType.SPO2));
		}

		[Fact]
		public void SavedRegionsReloadWithTheirVitals()
		{
			screen.Show("88");
			var capture = new ImageCaptureConfigController();
			capture.ResetVitalsImageEvent += (s, t) => { };
			capture.ClearAll();
			capture.SetCaptureImageBounds(VitalsImageCaptureType.SPO2, VirtualScreen.Top, VirtualScreen.Left, VirtualScreen.Height, VirtualScreen.Width);
			capture.SetCaptureImageBounds(VitalsImageCaptureType.RR, 0, 0, 20, 40);

			// A new model, built without the controller, reads back what was set: SpO2 and RR with
			// their types, RR with its width of 40, and nothing for HR.
			var reloaded = new ImageCaptureConfigModel();
			Assert.Equal(VitalsImageCaptureType.SPO2, reloaded.GetImageCaptureData(VitalsImageCaptureType.SPO2).VitalsType);
			Assert.Equal(VitalsImageCaptureType.RR, reloaded.GetImageCaptureData(VitalsImageCaptureType.RR).VitalsType);
			Assert.Equal(40, reloaded.GetImageCaptureData(VitalsImageCaptureType.RR).Width);
			Assert.Null(reloaded.GetImageCaptureData(VitalsImageCaptureType.HR));
			// Clears the saved regions so they do not reach later tests.
			capture.ClearAll();
		}

		[Fact]
		public void OcrTextParsingRules()
		{
			// One value: noise is dropped and 'l' is read as 1.
			Assert.True(Images2TextUtils.TryGetOneValue("HR l10 bpm", out var hr));
			Assert.Equal(110, hr);
			Assert.False(Images2TextUtils.TryGetOneValue("- -", out _));
			// Temperature keeps its decimal point.
			Assert.True(Images2TextUtils.TryGetOneValue("37.2°C", out var t));
			Assert.Equal(37.2, t);
			// ... whatever the machine's locale: in German '.' groups thousands.
			var culture = Thread.CurrentThread.CurrentCulture;
			// The finally block restores the thread's culture even when an assertion fails, so
			// later tests keep the machine's locale.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				Assert.True(Images2TextUtils.TryGetOneValue("37.2°C", out t));
				Assert.Equal(37.2, t);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
			// Two values: a slash read as a digit is cut at the fourth character; a leading 1 read from a
			// bracket is dropped.
			Assert.True(Images2TextUtils.TryGetTwoValues("130125", out var sys, out var dia));
			// With "130125", "130" is kept, the fourth character "1" is cut, and "25" is left as
			// the second value.
			Assert.Equal(new[] { 130.0, 25.0 }, new[] { sys, dia });
			Assert.True(Images2TextUtils.TryGetTwoValues("1120/80", out sys, out dia));
			Assert.Equal(new[] { 120.0, 80.0 }, new[] { sys, dia });
			// "80/300" is rejected even though both parts are numbers.
			Assert.False(Images2TextUtils.TryGetTwoValues("80/300", out _, out _));
		}
	}
}
