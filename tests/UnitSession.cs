using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VitalsBridge3.VitalsBridgeCommon;
using VitalsBridgeConnector;
using VitalsBridgeUnit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VitalsBridge.Tests
{
	/// <summary>
	/// A stand-in unit and the connector connected to it by IP, initialised as MainWindow.TryInitializeConnection does.
	/// </summary>
	public sealed class UnitSession : IDisposable
	{
		internal readonly UnitStandIn Unit = new UnitStandIn();
		internal readonly ConnectionController ConnCont = new ConnectionController();
		internal StatusEventArgs LastStatus;
		internal StatusController StatusCont;

		static UnitSession()
		{
			// MainWindow subscribes these for the life of the program; JSONProcessor raises them unchecked.
			JSONProcessor.ProcessDataFrom = JSONProcessor.JSONDataSource.Server;
			JSONProcessor.Instance.JSONMsgReceivedEvent += (s, json) => { };
			JSONProcessor.Instance.NetworkStatusDataEvent += (s, e) => { };
			JSONProcessor.Instance.ConfigDataEvent += (s, e) => { };
			JSONProcessor.Instance.TempProbeOffsetEvent += (s, e) => { };
		}

		/// <summary>
		/// With connect false, the unit is started but the caller connects and passes the result to
		/// Initialize.
		/// </summary>
		public UnitSession(bool connect = true)
		{
			// Subscribed before connecting, so the reply to the status request in Initialize is
			// caught.
			JSONProcessor.Instance.StatusEvent += HandleStatus;
			Unit.Start();
			if (connect)
				Initialize(ConnCont.ConnectManuallyToIP("127.0.0.1").Result);
		}

		internal CommController CommCont => ConnCont.CommCont;

		/// <summary>
		/// A connection result that is null or empty fails the test. Reading is started without
		/// awaiting. The time update must report success, and the status request is awaited before
		/// returning.
		/// </summary>
		internal void Initialize(string connected)
		{
			Assert.False(string.IsNullOrEmpty(connected));
			_ = CommCont.StartReadingAsync();
			StatusCont = new StatusController(CommCont);
			StatusCont.Start();
			Assert.True(CommCont.SendSystemTimeUpdate().Result);
			StatusCont.RequestStatus().Wait();
		}

		/// <summary>
		/// Each status report marks communication as received in the shared Settings and passes the
		/// unit's serial ID to the model configuration singleton.
		/// </summary>
		private void HandleStatus(object sender, StatusEventArgs e)
		{
			Settings.CommunicationFromVBRecieved = true;
			ModelConfigControllerClient.Instance.SetSerialID(e.Status.serialID);
			LastStatus = e;
		}

		/// <summary>
		/// Waits up to the timeout for the condition.
		/// </summary>
		internal static void WaitFor(Func<bool> condition, int timeoutMs = 5000)
		{
			// Checks every 20 ms and returns as soon as the condition holds. It fails with "timed
			// out waiting" once the timeout, 5 s by default, has passed.
			var watch = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out waiting");
				Thread.Sleep(20);
			}
		}

		public void Dispose()
		{
			// Unsubscribes first so no status report reaches a closed session; the null checks
			// cover a session whose connection was never made.
			JSONProcessor.Instance.StatusEvent -= HandleStatus;
			StatusCont?.Stop();
			ConnCont.StopSearchForVBs();
			CommCont?.StopReadingAsync();
			CommCont?.CloseConnection();
			Unit.Stop();
		}
	}
}
