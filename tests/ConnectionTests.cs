/*
 * Checks how the connector finds, connects to, talks to and leaves a simulated unit. Discovery and
 * manual IP connection go through the connection controller, and the status reply fills
 * VitalsBridgeProperties. Further tests cover the framing JSONProcessor expects on incoming bytes,
 * and the trouble and disconnect events that follow when the unit stops answering. Most tests open
 * a connected UnitSession; the discovery and manual-IP tests open it unconnected and connect
 * themselves.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using VitalsBridge3.VitalsBridgeCommon;
using VitalsBridgeConnector;
using Xunit;

namespace VitalsBridge.Tests
{
	public class ConnectionTests
	{
		[Fact]
		public void DiscoveredUnitIsSelectedAndConnected()
		{
			using (var session = new UnitSession(connect: false))
			{
				session.ConnCont.StartSearchForVBs();
				// Discovery can take a while, so the wait is 10 seconds; entries are display
				// strings that contain the unit name and its address.
				UnitSession.WaitFor(() => session.ConnCont.VBConnList.Any(t => t.Contains("Bench Unit")), 10000);
				var listed = session.ConnCont.VBConnList.First(t => t.Contains("Bench Unit"));
				Assert.Contains("127.0.0.1", listed);

				Assert.True(session.ConnCont.SelectVitalsBridge(listed));
				var connected = session.ConnCont.Connect().Result;
				// Connect returns the entry it connected to, and the platform then hands out the
				// session's CommController as the current one.
				Assert.Equal(listed, connected);
				Assert.Same(session.CommCont, VitalsBridgeAppCommon.Platform.GetCurrentCommController());
				session.Initialize(connected);

				UnitSession.WaitFor(() => session.Unit.ReceivedOf("StatusRequest").Count > 0);
				// Initializing sends exactly one DateTimeStamp, carrying the local date and time
				// as text, and status requests follow.
				Assert.Single(session.Unit.ReceivedOf("DateTimeStamp"));
				Assert.Equal(DateTime.Now.Date, DateTime.Parse((string)session.Unit.ReceivedOf("DateTimeStamp")[0]["DateTimeStr"]).Date);
			}
		}

		[Fact]
		public void StatusReplyGivesNameBatteryAndModel()
		{
			using (var session = new UnitSession())
			{
				UnitSession.WaitFor(() => session.LastStatus != null);
				Assert.Equal("Bench Unit", session.LastStatus.Status.name);
				// The battery level arrives as raw counts that GetBatteryPerc turns into a
				// percentage, 80 for the simulated unit.
				Assert.Equal(80, BatteryLevelsModel.GetBatteryPerc(session.LastStatus.Status.battLvlCnts));
				Assert.Equal("vb55-0001", VitalsBridgeProperties.SerialID);
				Assert.Equal(ModelConfiguration.VB4StandardConfigPlusICPMain().desc, VitalsBridgeProperties.ModelConfig.desc);
				// The first status request also asks for the network status.
				Assert.True((bool)session.Unit.ReceivedOf("StatusRequest")[0]["requestNetworkStatus"]);
			}
		}

		[Fact]
		public void ManualIPConnectsOnlyToAnsweringAddress()
		{
			using (var session = new UnitSession(connect: false))
			{
				// Empty text, text that is not an address and an address where nothing answers all
				// give an empty result and leave no CommController behind.
				Assert.Equal("", session.ConnCont.ConnectManuallyToIP("").Result);
				Assert.Equal("", session.ConnCont.ConnectManuallyToIP("not an address").Result);
				Assert.Equal("", session.ConnCont.ConnectManuallyToIP("127.0.0.2").Result);
				Assert.Null(session.CommCont);

				Assert.Equal("127.0.0.1", session.ConnCont.ConnectManuallyToIP("127.0.0.1").Result);
				Assert.True(session.CommCont.Connected);
				// A working manual connection is stored as the last connected address.
				Assert.Equal("127.0.0.1", VitalsBridgeProperties.LastConnectedVitalsBridgeIPAddr);
			}
		}

		[Fact]
		public void IncomingFramesAreJoinedAndCheckedForLength()
		{
			var statuses = 0;
			JSONProcessor.StatusEventHandler handler = (s, e) => statuses++;
			JSONProcessor.Instance.StatusEvent += handler;
			try
			{
				var json = "{\"MessageType\":\"StatusData\",\"Message\":{\"name\":\"Split\"}}";
				// A frame is STX, the JSON length as four zero-padded digits, the JSON and ETX.
				// This JSON is 55 characters, so the header reads 0055 and the frame is 61
				// characters long.
				var frame = (char)2 + json.Length.ToString("0000") + json + (char)3;
				// The first 20 characters hold STX, the length and 15 characters of JSON, which
				// the processor keeps until the rest arrives, raising no event.
				JSONProcessor.Instance.ProcessIncomingData(Encoding.ASCII.GetBytes(frame.Substring(0, 20)));
				Assert.Equal(0, statuses);
				JSONProcessor.Instance.ProcessIncomingData(Encoding.ASCII.GetBytes(frame.Substring(20)));
				Assert.Equal(1, statuses);

				// A header 5 larger than the JSON must be rejected with a Packet length exception
				// and no event.
				var wrong = (char)2 + (json.Length + 5).ToString("0000") + json + (char)3;
				var error = Assert.Throws<Exception>(() => JSONProcessor.Instance.ProcessIncomingData(wrong));
				Assert.Contains("Packet length", error.Message);
				Assert.Equal(1, statuses);
			}
			finally
			{
				JSONProcessor.Instance.StatusEvent -= handler;
			}
		}

		[Fact]
		public void SilentUnitRaisesTroublesAndDisconnects()
		{
			using (var session = new UnitSession())
			{
				var troubles = 0;
				var disconnects = 0;
				session.StatusCont.CommunicationTroubles += (s, e) => troubles++;
				session.ConnCont.DisconnectEvent += s => disconnects++;
				UnitSession.WaitFor(() => session.LastStatus != null);

				session.Unit.Silent = true;
				// Trouble is reported only after the unit has gone without answering for a time,
				// hence the 20-second wait, and a disconnect follows it.
				UnitSession.WaitFor(() => troubles > 0, 20000);
				UnitSession.WaitFor(() => disconnects > 0);
				Assert.False(session.CommCont.Connected);
			}
		}

		[Fact]
		public void ClosingSendsDisconnect()
		{
			using (var session = new UnitSession())
			{
				// Status polling is stopped before the disconnect is sent and reading stops after
				// it; the unit must then hold exactly one Disconnect with its flag set.
				session.StatusCont.Stop();
				session.CommCont.SendDisconnectMessage().Wait();
				session.CommCont.StopReadingAsync();
				UnitSession.WaitFor(() => session.Unit.ReceivedOf("Disconnect").Count == 1);
				Assert.True((bool)session.Unit.ReceivedOf("Disconnect")[0]["disconnect"]);
			}
		}
	}
}
