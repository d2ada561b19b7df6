using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using LordaLor;
using System.Net;
using System.Windows;
using NLog;


namespace VitalsBridgeConnector
{
    /// <summary>
    /// Discovers simulators by polling, keeps a display list of "Name (ip)" entries, and connects
    /// to a stored, selected or first-listed simulator.
    /// </summary>
    public class ZalrevelSimConnectionController
    {
        #region Member Variables

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public delegate void ZalrevelSimDisconnectEventHandler(object sender);

        #endregion Member Variables

        #region Events

        public event ZalrevelSimDisconnectEventHandler ZalrevelSimDisconnectEvent;

        #endregion Events

        #region Properties

        private Timer timer;
        private IManikin zalrevelSimInterface = null;

        public string SelectedSimulator { get; private set; } = String.Empty;

        #endregion Properties

        #region Constructor/Destructor

        public ZalrevelSimConnectionController(IManikin zalrevelSimInterface)
        {
            this.zalrevelSimInterface = zalrevelSimInterface;      
            // Rebuilds the discovery list every 3 s while a search runs.
            timer = new Timer 
            { 
                Interval = 3000 // milliseconds
            };
            timer.Elapsed += TimerElapsed;

            ZalrevelSimConnList = new System.Collections.ObjectModel.ObservableCollection<string>();
        }

        ~ZalrevelSimConnectionController()
        {
            if (timer != null)
            {
                timer.Elapsed -= TimerElapsed;
                timer.Stop();
                timer.Dispose();
            }
            if (zalrevelSimInterface != null && zalrevelSimInterface.IsConnected)
            {
                this.zalrevelSimInterface.StopDiscovery();
                this.zalrevelSimInterface.Disconnect();
            }
        }

        #endregion Constructor/Destructor

        #region Public Methods

        void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Timer ticks arrive on a pool thread. The list is bound to the UI, so it is updated
            // only on the dispatcher thread.
            Application.Current.Dispatcher.Invoke(new Action(delegate     // it'll be on UI thread of the app
            {
                try
                {
                    IEnumerable<ManikinInfo> list = this.zalrevelSimInterface.GetDiscoveryList();
                    List<string> updatedList = new List<string>();
                    foreach (ManikinInfo mi in list)
                    {
                        // it's possible to get advertisements from Zalrevel Device with no IP addresses (blank).
                        // Check for that here, only add Zalrevel Devices with IP addresses to the list
                        if (mi.AddressList.Count() > 0)
                        {
                            var address = mi.AddressList.First();
                            // Only the first address is used. GetIPAddrFromZalrevelServerString
                            // later reads this format back.
                            var tmp = mi.ComputerName + " (" + address.Item1.ToString() + ")";
                            updatedList.Add(tmp);

                            if (!ZalrevelSimConnList.Contains(tmp))
                            {
                                ZalrevelSimConnectionController.logger.Info("Adding Zalrevel simulator to list: " + tmp);
                                ZalrevelSimConnList.Add(tmp);
                            }
                        }
                    }

                    // Now determine if the timed discovery crossed the discovery list to the (possibly) added
                    // simulators. Compare streamlined lists. If the simulator was not rediscovered, it's no
                    // longer alive so remove it. This advertising messaging is implemented on the Zalrevel sims.
                    List<string> removal = new List<string>();
                    // Removals are collected first, because removing from the collection while
                    // enumerating it would throw.
                    foreach (var tmp in this.ZalrevelSimConnList)
                    {
                        if (!updatedList.Contains(tmp))
                        {
                            removal.Add(tmp);
                        }
                    }
                    foreach (var removeStr in removal)
                    {
                        ZalrevelSimConnectionController.logger.Info("Removing Zalrevel simulator from list (no longer responding): " + removeStr);
                        ZalrevelSimConnList.Remove(removeStr);
                    }
                }
                catch (Exception ex)
                {
                    ZalrevelSimConnectionController.logger.Warn("Cannot create list of available simulators: {0}",
                                            ex.Message);
                }
            }));
        }

        public void StartSearchForZalrevelManikins()
        {
            try
            {
                // This guard stops a repeated call from clearing the list and restarting
                // discovery.
                if (!timer.Enabled)
                {
                    ZalrevelSimConnectionController.logger.Info("Starting search for Zalrevel simulators.");
                    Application.Current.Dispatcher.Invoke(new Action(delegate     // it'll be on UI thread of the app
                    {
                        ZalrevelSimConnList.Clear();  // only used in the UI, restart with a clean list each time
                    }));

                    // Any earlier selection is dropped, so a new search needs a new selection or
                    // falls back to the first listed simulator.
                    SelectedSimulator = string.Empty;
                    zalrevelSimInterface.StartDiscovery();
                    timer.Start();
                }
            }
            catch (Exception e)
            {
                ZalrevelSimConnectionController.logger.Warn("Cannot start discovering Zalrevel simulators: {0}",
                                    e.Message);
            }
        }

        public void StopSearchForZalrevelManikins()
        {
            try
            {
                if (timer.Enabled)
                {
                    ZalrevelSimConnectionController.logger.Info("Stopping search for Zalrevel simulators.");

                    // switch off discovery and timer
                    if (zalrevelSimInterface != null)
                    {
                        zalrevelSimInterface.StopDiscovery();
                    }
                    timer.Stop();
                    Application.Current.Dispatcher.Invoke(new Action(delegate     // it'll be on UI thread of the app
                    {
                        ZalrevelSimConnList.Clear();  // only used in the UI, restart with a clean list each time
                    }));
                }
                else
                {
                    ZalrevelSimConnectionController.logger.Info("Search for Zalrevel simulators already stopped.");
                }
            }
            catch (Exception e)
            {
                ZalrevelSimConnectionController.logger.Warn("Exception in StopSearchForZalrevelManikins(): {0}",
                                    e.Message);
            }
        }

        /// <summary>
        /// Connect to the last successfully connected Zalrevel Stimulator, otherwise
        /// connect to the top one in the zalrevelSimInterface.GetDiscoveryList list
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            bool connectToZalrevelSimSucceeded;
            string zalrevelSimIPAddr;

            try
            {
                zalrevelSimIPAddr = string.Empty;
                connectToZalrevelSimSucceeded = false;

                // Attempt to reconnect to last connected stimulator
                string lastConnectedSimIPAddr = VitalsBridgeProperties.LastConnectedSimIPAddr;
                // Priority order: the stored last IP wins over the selection, and the selection
                // wins over the first listed simulator.
                if (lastConnectedSimIPAddr != string.Empty)
                {
                    ZalrevelSimConnectionController.logger.Info("Attempting to reconnect to Zalrevel simulator {0}", lastConnectedSimIPAddr);
                    zalrevelSimIPAddr = lastConnectedSimIPAddr;
                }
                else if (SelectedSimulator == string.Empty)
                {
                    // if nothing was found by ip address or by selection,
                    // take the first on the list if it's available,
                    // and treat that as the selected simulator
                    if ((this.ZalrevelSimConnList.Count == 0) && (zalrevelSimIPAddr == string.Empty))
                    {
                        ZalrevelSimConnectionController.logger.Warn("Cannot connect to Zalrevel Simulator, no simulators available.");
                    }
                    else
                    {
                        SelectedSimulator = this.ZalrevelSimConnList.First();
                    }
                }
            
                // This runs only when no stored IP was used. The IP is taken from the "Name (ip)"
                // text.
                if ((SelectedSimulator != string.Empty) && (zalrevelSimIPAddr == string.Empty))
                {
                    // if we still have a selected simulator and nobody has touched the
                    // IPAddress, treat it as valid and connect to the selected simulator
                    zalrevelSimIPAddr = SelectedSimulatorIPAddr;
                }

                if (zalrevelSimIPAddr != string.Empty)
                {
                    // Connect runs off the calling thread so the UI stays responsive while it
                    // blocks.
                    await Task.Run(() =>
                    {
                        connectToZalrevelSimSucceeded = zalrevelSimInterface.Connect(zalrevelSimIPAddr,
                                                        this.HandleLostConnectionToZalrevelSim);
                    });
                    if (connectToZalrevelSimSucceeded)
                    {
                        // Stores the IP so the next ConnectAsync reconnects to it before any
                        // selection.
                        VitalsBridgeProperties.LastConnectedSimIPAddr = zalrevelSimIPAddr;
                        ZalrevelSimConnectionController.logger.Info("Connected to Zalrevel Simulator {0}", SelectedSimulator);
                    }
                    else
                    {
                        ZalrevelSimConnectionController.logger.Warn("Cannot connect to Zalrevel Simulator {0}", SelectedSimulator);
                        // An address that no longer answers is forgotten, so the next connect goes
                        // to the selected or first listed simulator.
                        VitalsBridgeProperties.LastConnectedSimIPAddr = string.Empty;
                    }
                }
                else
                {
                    ZalrevelSimConnectionController.logger.Warn("Cannot connect to Zalrevel Simulator, unknown problem.");
                }

                return connectToZalrevelSimSucceeded;
            }
            catch (Exception e)
            {
                ZalrevelSimConnectionController.logger.Error("Cannot connect to Zalrevel Simulator {0}, {1}",
                    SelectedSimulator, e.Message);

                return false;
            }
        }

        internal static string GetIPAddrFromZalrevelServerString(string ServerString)
        {
            try
            {
                // extract the IP address from the displayed server string
                // for example:
                // Simulator Station (192.168.137.1) -- > 192.168.137.1
                return (ServerString
                    .Split(new char[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
                    .Last()
                    .Trim();
            }
            catch
            {
                throw;
            }
        }

        public void Disconnect()
        {
            ZalrevelSimConnectionController.logger.Info("ZalrevelSimController Disconnect()");
            // only send this one time
            StopSearchForZalrevelManikins();
            if (this.zalrevelSimInterface != null)
            {
                ZalrevelSimConnectionController.logger.Info("Attempting to disconnect from Zalrevel simulator {0}", SelectedSimulatorIPAddr);
                // Parameters are reset before the connection is dropped.
                this.zalrevelSimInterface.ResetParameters();
                this.zalrevelSimInterface.Disconnect();
            }
        }

        /// <summary>
        /// Basic connection lost message, typical behavior has the Vitals Bridge Connector
        /// requesting a reconnection. This triggers from a loss of simulator connection.
        /// </summary>
        /// <param name="obj">not currently used</param>
        private void HandleLostConnectionToZalrevelSim(bool obj)
        {
            // Only logs the loss. No reconnect is started here.
            if (!string.IsNullOrEmpty(SelectedSimulator))
            {
                ZalrevelSimConnectionController.logger.Warn("Lost connection to Zalrevel Simulator {0}", SelectedSimulator);
            }
            else
            {
                ZalrevelSimConnectionController.logger.Warn("Lost connection to Zalrevel Simulator");
            }
        }

        public bool SelectZalrevelSimulator(string simulatorToSelect)
        {
            // Only names currently in the discovered list can be selected.
            if (ZalrevelSimConnList.Contains(simulatorToSelect))
            {
                SelectedSimulator = simulatorToSelect;
                return true;
            }
            return false;
        }

        #endregion Public Methods

        #region Public Properties

        public bool PreviouslyConnected
        {
            get
            {
                // True once a connect has succeeded or a manual IP has been stored.
                return (!string.IsNullOrEmpty(VitalsBridgeProperties.LastConnectedSimIPAddr));
            }
        }

        public string SelectedSimulatorIPAddr
        {
            get
            {
                if (SelectedSimulator == string.Empty)
                {
                    return string.Empty;
                }

                return GetIPAddrFromZalrevelServerString(SelectedSimulator);
            }
        }

        // Observable collection on this one so it can drive the UI if necessary
        public ObservableCollection<string> ZalrevelSimConnList
        {
            get;
        }

        public string ManualIPAddress
        {
            set
            {
                // The pattern is unanchored, so both this match and IPAddress.TryParse must pass.
                // Text that matches but fails TryParse is dropped without a log entry.
                Regex regexValue = new Regex(@"(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})");
                if (regexValue.IsMatch(value))
                {
                    IPAddress tmpIP;
                    if(IPAddress.TryParse(value, out tmpIP))
                    {
                        // Stores the manual address as the last connected one, so ConnectAsync
                        // tries it first.
                        VitalsBridgeProperties.LastConnectedSimIPAddr = value;
                    } 
                }
                else
                {
                    logger.Info("Manual IP address {0} is not a valid address.", value);
                }
            }
        }

        #endregion Public Properties
    }
}
