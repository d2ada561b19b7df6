/*
 * Main WPF window that finds VitalsBridge units, connects to one chosen from a discovered list or
 * typed as an IP address, and then drives the status, manual vitals, saved states, calibration and
 * simulator controls shown in its tabs. The constructor builds the ConnectionController, hooks
 * events and disables the tab UIs. The Loaded handler starts the search and the label timer.
 * ConnectBtn_Click connects and then calls TryInitializeConnection, which subscribes to the JSON
 * events, starts reading and creates the StatusController and ManualVitalsController that the
 * child UIs use. Status and model-configuration events then update the battery, name, version and
 * enabled tabs. A disconnect or communication trouble stops the child controllers and restarts the
 * search, and Closing stops everything before the connection is closed.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using VitalsBridge3.VitalsBridgeCommon;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.Controls;
using System.Timers;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using NLog;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Created once in the constructor; it supplies the discovered unit list, the selected
        /// connection string and the CommCont used for all traffic after connecting.
        /// </summary>
        private readonly ConnectionController connCont;
        /// <summary>
        /// Replaced on each successful initialization; it is stopped before being replaced, on
        /// disconnect and on close.
        /// </summary>
        private StatusController statusCont;
        /// <summary>
        /// Stays null until the first initialization and is recreated on each one; tab switching
        /// starts or stops child controllers only while it is non-null.
        /// </summary>
        private ManualVitalsController vitalsCont;
        private JSONProcessor jSONProcessor;
        private ModelConfigControllerClient modelConfigCont;
        /// <summary>
        /// Set in MetroWindow_Loaded to the name plus client version; status and disconnect
        /// handlers build the window title from it.
        /// </summary>
        private string vbTitle;  // our window title
        /// <summary>
        /// Becomes true the first time TryInitializeConnection subscribes to the JSON processor
        /// events, so repeated connect attempts do not add the same handlers twice; Closing
        /// unsubscribes only when it is true.
        /// </summary>
        private bool jsonProcessorSetup = false;
        /// <summary>
        /// Set after the versions are logged in HandleStatusEvent and cleared on disconnect, so the
        /// versions are logged once per connection.
        /// </summary>
        private bool verLogged = false;
        /// <summary>
        /// Tab that was showing before the current selection change; it decides which controller to
        /// stop when a new tab is shown.
        /// </summary>
        private TabItem prevTabItem;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Display string of the connected unit. It stays empty until a connect succeeds, and
        /// HandleStatusEvent fills it from the status name and serial if it is still empty.
        /// </summary>
        private string vbConnStr = string.Empty;
        /// <summary>
        /// Keeps the critical-battery dialog from reopening on every status; it is cleared when the
        /// unit is plugged in or the battery is no longer critical.
        /// </summary>
        private bool criticalBattMsgShown = false;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so its handler has to
        /// marshal label changes onto the dispatcher.
        /// </summary>
        private Timer searchTimer;  
        /// <summary>
        /// Copied from the model configuration's UpdatedPwrBatt flag; when false, a plugged-in unit
        /// shows "Charging" without a percentage.
        /// </summary>
        private bool CanShowBattPercWhenCharging = false;

        public MainWindow()
        {
            logger.Info("------- Starting VitalsBridge Connector ---------");

            logger.Info("Starting JSON Processor.");
            // The JSON processor is a shared singleton and is fetched before InitializeComponent,
            // so it already exists when the XAML controls are created.
            jSONProcessor = JSONProcessor.Instance;

            // Creates the named XAML controls (calControlUI, manControlUI, VbConnectListBox and
            // the others), so every statement that uses them must come after this call.
            InitializeComponent();

            logger.Info("Creating Connection Controller.");
            connCont = new ConnectionController();

            logger.Info("Setting up Event Handlers.");
            connCont.DisconnectEvent += ConnCont_DisconnectEvent;
            // Binding the list box directly to the controller's collection shows units in the list
            // as the search adds them.
            VbConnectListBox.ItemsSource = connCont.VBConnList;

            // Initial setup to process data from VB          
            JSONProcessor.ProcessDataFrom = JSONProcessor.JSONDataSource.Server;

            // Setup the new calibration started event
            calControlUI.NewCalStartedEvent += HandleNewCalStartedEvent;

            // setup the new state saved events
            manControlUI.SavedStateEvent += HandleNewSavedStateEvent;            
            
            // Setup our event handler for when the configuration is sent to us from the client
            logger.Info("Creating Model Configuration Controller.");
            // The model configuration controller is also a singleton; its listener is started
            // later, in MetroWindow_Loaded.
            modelConfigCont = ModelConfigControllerClient.Instance;
            modelConfigCont.ModelConfigUpdatedEvent += HandleModelConfigEvent;

            // Register for when we have a new temperature probe offset
            jSONProcessor.TempProbeOffsetEvent += HandleTempProbeOffsetEvent;

            // Turn the UIs off until we know what state we are in
            calControlUI.IsEnabled = savedStatesUI.IsEnabled = simControlUI.IsEnabled = manControlUI.IsEnabled = false;        
            
            // The timer is created disabled and first enabled at the end of MetroWindow_Loaded;
            // with a 500 ms interval the search label is refreshed twice a second.
            searchTimer = new Timer();
            searchTimer.Interval = 500;
            searchTimer.Enabled = false;
            searchTimer.Elapsed += SearchTimer_Elapsed;
        }

        /// <summary>
        /// The width is fixed at 1090 and only the height follows the content; a later tab change
        /// switches to sizing both dimensions to the content.
        /// </summary>
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Width = 1090.0;
            SizeToContent = SizeToContent.Height;

            // The title keeps this base text plus a suffix: the unit name once status arrives, or
            // "DISCONNECTED" after a disconnect.
            vbTitle = "VitalsBridge Connector (v" + VitalsBridgeProperties.ClientVersionAsString + ")";
            logger.Info(vbTitle);
            Title = vbTitle;
            logger.Info("Starting Search for Advertising VBs");
            connCont.StartSearchForVBs();

            // The process name comes from the entry assembly's file name without its extension.
            // The count includes this process, so a result above one means another copy is
            // running, and the app exits with code 0 after the message box.
            string processName = System.IO.Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);

            if (System.Diagnostics.Process.GetProcessesByName(processName).Length > 1)
            {
                MessageBox.Show("The VitalsBridge Connector Application already appears to be running.  Please close the previously running application and restart this program.  If you cannot find the instance, consider restarting your computer.", "Instance Already Running");
                System.Environment.Exit(0);
            }

            // Now that everything is setup register for the received JSON messages
            jSONProcessor.JSONMsgReceivedEvent += HandleJSONMsgReceivedEvent;

            // The model configuration listener starts here; its ModelConfigUpdatedEvent later
            // enables the tabs that the constructor disabled.
            modelConfigCont.InitializeModelConfigListener();

            // The label timer starts last, after the search is already running.
            searchTimer.Enabled = true;
        }

        /// <summary>
        /// Teardown order: stop the status polling, send a disconnect message and stop reading,
        /// remove event handlers, stop searching and the timer, stop the child controllers, and
        /// close the connection last.
        /// </summary>
        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            logger.Info("Main Window Closing");

            if (statusCont != null)
            {
                statusCont.Stop();
            }

            if (connCont != null && connCont.CommCont != null)
            {
                logger.Info("Stopping Reading of Data from VitalsBridge");
                // The disconnect message goes out while the link is still open; the connection
                // itself is closed only at the end of this method.
                connCont.CommCont.SendDisconnectMessage();
                connCont.CommCont.StopReadingAsync();
            }

            logger.Info("Unsubscribing from JSON Processor events");            
            // unregister events
            if (jsonProcessorSetup && jSONProcessor != null)
            {
                
                jSONProcessor.StatusEvent -= HandleStatusEvent;
                jSONProcessor.SpO2LevelsEvent -= HandleSpO2LvlsEvent;
                jSONProcessor.NIBPDataEvent -= HandleNIBPDataEvent;
                jSONProcessor.LogListEvent -= HandleUpdatedLogListEvent;
                jSONProcessor.JSONMsgReceivedEvent -= HandleJSONMsgReceivedEvent;
                jSONProcessor.NetworkStatusDataEvent -= HandleNetworkStatusDataEvent;
                jSONProcessor.ConfigDataEvent -= HandleConfigDataEvent;
                jSONProcessor.TempProbeOffsetEvent -= HandleTempProbeOffsetEvent;                
            }

            logger.Info("Unsubscribing from Other events");
            if (modelConfigCont != null)
            {
                modelConfigCont.ModelConfigUpdatedEvent -= HandleModelConfigEvent;
            }
            calControlUI.NewCalStartedEvent -= HandleNewCalStartedEvent;
            manControlUI.SavedStateEvent -= HandleNewSavedStateEvent;

            logger.Info("Stopping any searching services for VitalsBridge Units");
            connCont.StopSearchForVBs();

            // The timer is stopped and disposed before the child controllers are stopped, so an
            // Elapsed event does not change the label during teardown.
            searchTimer.Stop();
            searchTimer.Dispose();

            // Stop any continuing events from happening.
            logger.Info("Stopping manual vitals controller");
            if (vitalsCont != null)
            {
                vitalsCont.Stop();
            }
            manControlUI.Stop();

            logger.Info("Stopping Calibration Controller");
            calControlUI.StopCalController();

            logger.Info("Stopping Simulation Controller");
            simControlUI.StopSimController(true);

            // Cleared after Stop so that no later handler uses this controller.
            vitalsCont = null;
       
            // Stop the communication session
            if (connCont != null && connCont.CommCont != null)
            {                              
                // The connection is closed only after every controller that might still send over
                // it has been stopped.
                connCont.CommCont.CloseConnection();
            }
        }

        /// <summary>
        /// Shows "Select" when at least one unit has been discovered and "Searching" otherwise; the
        /// null-conditional makes a null controller count as nothing found.
        /// </summary>
        private void SearchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Invoke blocks the timer thread until the UI thread has updated the label.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (connCont?.VBConnList.Count > 0)
                {
                    SelectLbl.Text = "Select a VitalsBridge:";
                }
                else
                {
                    SelectLbl.Text = "Searching for VitalsBridge Units...";
                }
            });
        }

        /// <summary>
        /// async void because it is an event handler; the saved state is added on the UI control
        /// and the handler awaits that work.
        /// </summary>
        private async void HandleNewSavedStateEvent(object sender, SavedStateAddEventArgs e)
        {
            await savedStatesUI.AddSavedState(e.SavedStateToAdd);
        }

        private void HandleNetworkStatusDataEvent(object sender, NetworkStatusData networkStatusData)
        {
            // Passes only the SSID, the other status text and the IP address to the calibration
            // UI.
            calControlUI.UpdateNetworkInfo(networkStatusData.ssid, networkStatusData.otherStatus, networkStatusData.ipAddress);
        }

        /// <summary>
        /// Returns false without changing the UI when there is no CommCont or it reports no
        /// connection. It returns true after all setup steps and the two initial requests succeed.
        /// If any step throws, it shows the connection controls again and returns false.
        /// </summary>
        private async Task<bool> TryInitializeConnection()
        {
            try
            {
                logger.Info("Initializing Connection");
                CommController commCont = connCont.CommCont;
                if (commCont == null)
                {
                    logger.Warn("Cannot initialize connection: commCont is null.");
                    return false;
                }

                if (!commCont.Connected)
                {
                    logger.Warn("Cannot initialize connection: commCont reports no connection.");
                    return false;
                }

                // The JSON subscriptions are added only on the first initialization; later
                // connects reuse them.
                if (!jsonProcessorSetup)
                {
                    // setup our event handlers for anyone interested in the formatted data from the JSON category
                    logger.Info("Subscribing to event handlers for the JSON Processor");
                    jSONProcessor.StatusEvent += HandleStatusEvent;
                    jSONProcessor.SpO2LevelsEvent += HandleSpO2LvlsEvent;
                    jSONProcessor.NIBPDataEvent += HandleNIBPDataEvent;
                    jSONProcessor.LogListEvent += HandleUpdatedLogListEvent;
                    jSONProcessor.NetworkStatusDataEvent += HandleNetworkStatusDataEvent;
                    jSONProcessor.ConfigDataEvent += HandleConfigDataEvent;

                    jsonProcessorSetup = true;
                }
                
                logger.Info("Starting to listen for messages from VitalsBridge");
                commCont.StartReadingAsync();

                logger.Info("Starting Status Controller");
                // A previous StatusController is stopped before a new one is created, so two
                // controllers never poll the same link.
                if (statusCont != null)
                {
                    statusCont.Stop();
                }
                statusCont = new StatusController(commCont);
                // Communication trouble reported by the status controller goes through the same
                // path as a disconnect.
                statusCont.CommunicationTroubles += Handle_Communication_Troubles;

                // The old vitals controller is stopped and dropped before the new one is created
                // below on the same CommCont.
                if (vitalsCont != null)
                {
                    vitalsCont.Stop();
                    vitalsCont = null;
                }
                // Starting status polling before the vitals controller lets the status responses
                // confirm the connection and turn the Connect button back on.
                statusCont.Start();

                // setup and start the people that are going to command the state of the VitalsBridge vitals
                logger.Info("Starting Vitals Controller");
                vitalsCont = new ManualVitalsController(commCont);
                vitalsCont.Start();

                // Disable until it is verified that we can connect, which will be verified in a few seconds 
                // when a new status is received. 
                ConnectBtn.IsEnabled = false;

                // Setup the saved state UI controller before the child UIs
                logger.Info("Starting Saved States Controller");
                savedStatesUI.StartSavedStatesController(vitalsCont, commCont);

                // Start a message packet stream between us and the VitalsBridge
                manControlUI.Start(commCont, vitalsCont);
                // The manual control UI starts in its hidden state because the connection tab is
                // the one showing.
                manControlUI.NotifyUIHidden();

                // For a manual IP, vbConnStr is not changed here; ConnectBtn_Click assigns the
                // connect result to it only after this method returns true.
                if (!ManualIPCB.IsChecked.Value)
                {
                    vbConnStr = connCont.SelectedConnection;
                }

                SelectLbl.Text = ConnTextBlock.Text = string.Format("Connected to {0}", vbConnStr);

                // Tells the model configuration controller that a unit is now connected.
                modelConfigCont.Connected();

                // Hide the connection controls once connected
                VbConnectListBox.Visibility = ConnectBtn.Visibility = ManualIPCB.Visibility = ManualIPLbl.Visibility = ManualIPText.Visibility = Visibility.Collapsed;

                // These awaits run after the UI is switched to the connected layout. If either
                // throws, the catch shows the connection controls again and returns false.
                await commCont.SendSystemTimeUpdate();
                await statusCont.RequestStatus();

                // Once both requests have completed, the text changes from "Connected to X" to
                // just X.
                ConnTextBlock.Text = vbConnStr;

                return true;
            }
            catch(Exception ex)
            {
                logger.Warn("Cannot initialize connection: {0}", ex.Message);
                // Restores the connect controls: the IP label and text box if manual IP is
                // checked, otherwise the discovered list.
                ConnectBtn.Visibility = ManualIPCB.Visibility = Visibility.Visible;
                if (ManualIPCB.IsChecked.Value)
                {
                    ManualIPLbl.Visibility = ManualIPText.Visibility = Visibility.Visible;
                }
                else
                {
                    VbConnectListBox.Visibility = Visibility.Visible;
                }
                return false;
            }
        }

        /// <summary>
        /// Stops the search timer, connects either to a typed IP or to the selected (or first)
        /// discovered unit, and runs TryInitializeConnection. A list connection gets one retry of
        /// Connect and initialization. Every path that does not end connected re-enables the
        /// button, sets the status text and restarts the timer.
        /// </summary>
        private async void ConnectBtn_Click(object sender, RoutedEventArgs e)
        {            
            try
            {
                string vbConnStrResult = string.Empty;
                // Searching stops for the whole connect attempt and restarts on every path that
                // does not connect.
                searchTimer.Stop();

                // With no discovered units and manual IP unchecked there is nothing to connect to,
                // so the timer restarts and nothing else changes. With manual IP checked the
                // attempt goes on.
                if (connCont.VBConnList.Count == 0)
                {
                    if (!ManualIPCB.IsChecked.Value)
                    {
                        searchTimer.Start();
                        return;
                    }
                }

                // Manual IP checked with an empty text box counts as not manual: the list path
                // below is used.
                if (ManualIPCB.IsChecked.Value && !string.IsNullOrEmpty(ManualIPText.Text))
                {
                    ConnTextBlock.Text = string.Format("Connecting to {0}", ManualIPText.Text);
                }
                else
                {
                    ConnTextBlock.Text = "Connecting...";
                }                
  
                // Disable the Connect button until we are disconnected -- sometimes we can get a lot of 
                // connectEvents that cause problems and we want to disable it for a few seconds if we are
                // successfully connected.
                ConnectBtn.IsEnabled = false;
                
                
                if (ManualIPCB.IsChecked.Value && !string.IsNullOrEmpty(ManualIPText.Text))
                {
                    // An empty result from ConnectManuallyToIP means the attempt failed; the
                    // method returns here, before the failure block below.
                    vbConnStrResult = await connCont.ConnectManuallyToIP(ManualIPText.Text);
                    ConnTextBlock.Text = string.Format("Connecting to {0}", ManualIPText.Text);
                    if (string.IsNullOrEmpty(vbConnStrResult))
                    {
                        ConnTextBlock.Text = string.Format("Cannot connect to {0}", ManualIPText.Text);
                        ConnectBtn.IsEnabled = true;
                        searchTimer.Start();

                        return;
                    }
                }
                else
                {
                    // Verify if there is no selected index for the list box then if there is at least one item
                    // use the first one (which for now is the first one found as it currently just starts advertising).
                    if (VbConnectListBox.SelectedIndex < 0 && connCont.VBConnList.Count > 0 && string.IsNullOrEmpty(connCont.SelectedConnection))
                    {
                        connCont.SelectVitalsBridge(connCont.VBConnList[0]);                    
                    }

                    // If no unit could be chosen, vbConnStrResult stays empty and the failure
                    // handling below runs.
                    if (connCont.VBConnList.Count > 0 && !string.IsNullOrEmpty(connCont.SelectedConnection))
                    {
                        ConnTextBlock.Text = "Connecting...";
                        logger.Info("Connecting to {0}", connCont.SelectedConnection);

                        // Attempt to connect to the selected device
                        vbConnStrResult = await connCont.Connect();
                    }
                }

                // A result counts as a connection only if it is non-empty and does not contain
                // "DISCONNECTED"; for example, an empty result or one with that word in it goes
                // straight to the failure branch.
                bool successfulConnection = false;

                // Say that we have sent an active connection due to the Connect Event
                if (!string.IsNullOrEmpty(vbConnStrResult) && !vbConnStrResult.Contains("DISCONNECTED"))
                {                      
                    successfulConnection = await TryInitializeConnection();
                    // Only list connections get a second Connect and initialization; a manual IP
                    // that fails initialization is reported as failed right away.
                    if (!successfulConnection)
                    {
                        if (!ManualIPCB.IsChecked.Value)
                        {
                            logger.Info("2nd Attempt Connecting to {0}", connCont.SelectedConnection);

                            // Attempt to connect to the selected device
                            vbConnStrResult = await connCont.Connect();
                            successfulConnection = await TryInitializeConnection();
                        }
                    }
                }
                else
                {
                    logger.Warn("Cannot continue to initialize connection to VitalsBridge, connection failed.");
                }

                if (!successfulConnection)
                {
                    // Clean everything back up because we sure are not in a good state and let the UI know.
                    logger.Warn("Attempt(s) to connect to {0} has failed, BLE failure count = {1}.", connCont.SelectedConnection, VitalsBridgeProperties.BLEConnectionFailureCount);

                    ConnectBtn.IsEnabled = true;
                    ConnTextBlock.Text = "Failed";

                    // The BLE failure count is kept in VitalsBridgeProperties; after more than two
                    // failures (three or more) a reset suggestion is shown and the count starts
                    // again at zero.
                    if(VitalsBridgeProperties.BLEConnectionFailureCount > 2)
                    {
                        MessageBox.Show("It appears there have been multiple failed attempts to connect to Bluetooth.  Consider exiting this program and resetting Bluetooth in Settings (toggle off, wait 1 second, toggle on) before trying to connect again.", "Bluetooth LE Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
                        VitalsBridgeProperties.BLEConnectionFailureCount = 0;
                    }

                    searchTimer.Start();

                    return;
                }
                else
                {
                    // Only now does vbConnStr take the connect result, after
                    // TryInitializeConnection has already set the status text.
                    vbConnStr = vbConnStrResult;
                }                
            }
            catch (Exception Ex)
            {
                // Any exception during the attempt is logged and shown with its stack trace, and
                // the UI is put back to the not-connected state.
                string message = string.Format("Cannot initialize communication with selected connection: {0}\n\n {1}", Ex.Message, Ex.StackTrace);
                logger.Error(message);
                MessageBox.Show(message, "Error", MessageBoxButton.OK);
                
                // Clean everything back up because we sure are not in a good state and let the UI know.
                ConnectBtn.IsEnabled = true;
                ConnTextBlock.Text = "Failed";
                searchTimer.Start();
                return;
            }
        }

        /// <summary>
        /// Communication trouble from the status controller is handled exactly like a disconnect
        /// from the connection controller.
        /// </summary>
        private void Handle_Communication_Troubles(object sender, EventArgs e)
        {
            ConnCont_DisconnectEvent(sender);
        }

        private void HandleUpdatedLogListEvent(object sender, LogListEventArgs e)
        {
            // Each server log entry is a pair of strings written to the local log on one line.
            foreach (Tuple<string, string> item in e.LogEntries.logList)
            {
                logger.Info("SERVER LOG ENTRY {0} {1}", item.Item1, item.Item2);
            }
        }

        /// <summary>
        /// This can be raised off the UI thread, so the manual control stop and all window changes
        /// go through Dispatcher.Invoke. The other controllers are stopped directly, status polling
        /// is stopped and the search restarts.
        /// </summary>
        private void ConnCont_DisconnectEvent(object sender)
        {            
            logger?.Info("ConnCont_DisconnectEvent");

            Application.Current.Dispatcher.Invoke(() =>
            {
                manControlUI.Stop();
            });

            calControlUI.StopCalController();
            simControlUI.StopSimController(true);
            savedStatesUI.StopSavedStatesController();

            Application.Current.Dispatcher.Invoke(() =>
            {
                Title = string.Format("{0}  DISCONNECTED", vbTitle);
                // The connection tab is selected, which triggers TabControl_SelectionChanged to
                // stop the tab controllers once more.
                SelectLbl.Text = "VitalsBridge is Disconnected.  Please Exit and restart program.";
                VBTabControl.SelectedItem = ConnectionTab;
                ConnectBtn.IsEnabled = true;  // Will let the next connection event enable the UI if there is a connection again.
            });

            if (statusCont != null)
            {
                statusCont.Stop();
            }

            // Unregister event handlers that are only needed while connected
            jSONProcessor.StatusEvent -= HandleStatusEvent;
            jSONProcessor.SpO2LevelsEvent -= HandleSpO2LvlsEvent;

            connCont.StartSearchForVBs();

            // Cleared so that the next connection logs its versions again.
            verLogged = false;
        }

        /// <summary>
        /// Runs when the client sends a model configuration. It enables the manual vitals,
        /// calibration and simulator tabs and their UIs, which the constructor disabled.
        /// </summary>
        private void HandleModelConfigEvent(object sender, ModelConfigEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Do things that the configuration will let us do
                CanShowBattPercWhenCharging = e.Config.UpdatedPwrBatt;

                manControlUI.IsEnabled = simControlUI.IsEnabled = calControlUI.IsEnabled = true;
                ManVitalsTab.IsEnabled = CalibrationTab.IsEnabled = SimulatorTab.IsEnabled = true;

                // The saved states tab reads SavedStatesEnabled from
                // VitalsBridgeProperties.ModelConfig rather than from the event arguments.
                savedStatesUI.IsEnabled = SavedStatesTab.IsEnabled = VitalsBridgeProperties.ModelConfig.SavedStatesEnabled;

                logger.Info(string.Format("SavedStates UI Enabled {0}", savedStatesUI.IsEnabled));
            });
        }

        /// <summary>
        /// Marks that the unit has communicated, then on the UI thread updates the battery display,
        /// connection text, serial number, firmware versions and title from each status.
        /// </summary>
        private void HandleStatusEvent(object sender, StatusEventArgs e)
        {
            Settings.CommunicationFromVBRecieved = true;
            Application.Current.Dispatcher.Invoke(() => 
            {
                logger.Info("Status Event received. (MainWindow)");
                // When plugged in, the text is black and shows the charge percentage only if the
                // configuration allows it, and the NIBP controls get the fixed 800 counts as if
                // the battery were full.
                if (e.Status.pluggedIn)
                {
                    PowerTextBlock.Foreground = new SolidColorBrush(Colors.Black);
                    if (CanShowBattPercWhenCharging)
                    {
                        PowerTextBlock.Text = string.Format("Charging {0}%", BatteryLevelsModel.GetBatteryPerc(e.Status.battLvlCnts));
                    }
                    else
                    {
                        PowerTextBlock.Text = "Charging";
                    }                    
                    criticalBattMsgShown = false;

                    int MAX_BATTERY_COUNTS = 800; // Worst case approximation between gen1 and gen2 models
                    manControlUI.NIBP_BatteryUIInteraction(MAX_BATTERY_COUNTS);
                    simControlUI.NIBP_BatteryUIInteraction(MAX_BATTERY_COUNTS);
                }
                else
                {
                    // A negative battery count clears the power text and skips the NIBP battery
                    // update. Otherwise critical is tested before low, so a count that is both
                    // shows red, and the critical dialog opens only once until the state changes.
                    if (e.Status.battLvlCnts >= 0)
                    {
                        if (BatteryLevelsModel.CriticalBattery(e.Status.battLvlCnts))
                        {
                            if (!criticalBattMsgShown)
                            {
                                // The MahApps dialog is started without awaiting it, so status
                                // handling goes on while the dialog is showing.
                                _ = this.ShowMessageAsync("Battery Critically Low", "Please plug in your VitalsBridge immediately.");
                                criticalBattMsgShown = true;
                            }
                            PowerTextBlock.Foreground = new SolidColorBrush(Colors.Red);
                        }
                        else if (BatteryLevelsModel.LowBattery(e.Status.battLvlCnts))
                        {
                            PowerTextBlock.Foreground = new SolidColorBrush(Colors.Orange);
                            criticalBattMsgShown = false;
                        }
                        else
                        {
                            PowerTextBlock.Foreground = new SolidColorBrush(Colors.Black);
                            criticalBattMsgShown = false;
                        }

                        manControlUI.NIBP_BatteryUIInteraction(e.Status.battLvlCnts);
                        simControlUI.NIBP_BatteryUIInteraction(e.Status.battLvlCnts);

                        PowerTextBlock.Text = string.Format("{0}%", BatteryLevelsModel.GetBatteryPerc(e.Status.battLvlCnts));
                    }
                    else
                    {
                        PowerTextBlock.Text = string.Empty;
                    }
                }

                // For a manual IP connection the string is still empty at the first status, so it
                // becomes "name (serial)", taken from the status.
                if (string.IsNullOrEmpty(vbConnStr))
                {
                    string temp = string.Format("{0} ({1})", e.Status.name, e.Status.serialID);
                    ConnTextBlock.Text = vbConnStr = temp;
                }
              
                // Update the ModelConfigController so it can update with our serial number if our serial number
                // differs from which the model configuration was received from the client.
                modelConfigCont.SetSerialID(e.Status.serialID);

                calControlUI.NameLbl.Text = e.Status.name;

                // Runs only when the reported version differs from the stored firmware version. A
                // combined string such as "X_Y" with exactly two parts sets FirmwareVer to X and
                // IoTVer to Y, and a string without an underscore becomes FirmwareVer as a whole.
                if (VitalsBridgeProperties.FirmwareVer != e.Status.version)
                {
                    string combinedVer = e.Status.version;
                    if (combinedVer.Contains("_"))
                    {                   
                        string[] splitCombinedVersion = combinedVer.Split('_');
                        if (splitCombinedVersion.Length == 2)
                        {
                            VitalsBridgeProperties.FirmwareVer = splitCombinedVersion[0];
                            VitalsBridgeProperties.IoTVer = splitCombinedVersion[1];
                        }                        
                    }
                    else
                    {
                        VitalsBridgeProperties.FirmwareVer = combinedVer;
                    }

                    // Only log when a new connection is made so we don't crowd the ELOG and since the 
                    // calibration opening will also call status it flood the message queue and hide what
                    // we want to see in the logs, just log once per connection.
                    calControlUI.UpdateVerInfo();

                    if (verLogged == false)
                    {
                        logger.Info("VitalsBridge firmware version: {0}", VitalsBridgeProperties.FirmwareVer);
                        logger.Info("VitalsBridge IoT version: {0}", VitalsBridgeProperties.IoTVer);
                        logger.Info("VitalsBridge is Override Capable: {0}", VitalsBridgeProperties.OverrideCapable);                    
                        verLogged = true;
                    }  
                }

                // The title is rebuilt from the base title on every status, so it replaces any
                // earlier "DISCONNECTED" suffix.
                Title = string.Format("{0}  {1}", vbTitle, e.Status.name);
            });            
        }

        private void HandleSpO2LvlsEvent(object sender, SpO2LvlsEventArgs e)
        {
            // Passes the red and IR levels, their gains and the mock flag to the manual control
            // UI.
            manControlUI.UpdateRedAndIRLvlsLbl(e.Lvls.red, e.Lvls.ir, e.Lvls.rGain, e.Lvls.irGain, e.Lvls.mock);
        }

        private void HandleNIBPDataEvent(object sender, NIBPDataEventArgs e)
        {
            // Do nothing for now.  Future this just proves we are doing calibration or
            // we could display any diagnostic messages.
        }

        /// <summary>
        /// Subscribed in the constructor, so probe offsets reach the calibration UI even before a
        /// connection is set up here.
        /// </summary>
        private void HandleTempProbeOffsetEvent(object sender, TempProbeOffsetEventArgs e)
        {
            // Update our controls with the new data
            calControlUI.SetTempProbeOffset(e.TemperatureOffset.offset);
        }

        /// <summary>
        /// Subscribed in Loaded and removed on close; the empty body means raw JSON messages are
        /// ignored in this window.
        /// </summary>
        private void HandleJSONMsgReceivedEvent(object sender, string JSON)
        {
        }

        /// <summary>
        /// Stops the controller of the tab that was showing and starts the one for the newly shown
        /// tab, but only when that tab is enabled and both the CommCont and the vitals controller
        /// exist; otherwise the manual, simulator and calibration controllers are all stopped.
        /// </summary>
        private async void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so list boxes and other selectors inside the
            // tabs also raise it here; only events from the TabControl itself are handled.
            if (e.Source is TabControl)
            {
                TabItem currTabItem = (TabItem)((TabControl)sender).SelectedItem;

                // On the first tab change there is no previous tab, so the current one is used and
                // none of the "previous tab" branches apply.
                if (prevTabItem == null) {
                    prevTabItem = currTabItem;
                }

                logger.Info(currTabItem.Name + " selected");

                // If the tab is disabled then wait.  It should return to the tab
                // currently selected so that null is not returned causing the
                // whole app to crash.

                if (currTabItem.IsEnabled && connCont.CommCont != null && vitalsCont != null)
                {
                    if (currTabItem.Name.Equals("ManVitalsTab"))
                    {
                        if (prevTabItem.Name.Equals("SimulatorTab"))
                        {
                            simControlUI.StopSimController(false);
                        }
                        else if (prevTabItem.Name.Equals("CalibrationTab"))
                        {
                            // Leaving calibration refreshes the selected vitals before the
                            // calibration controller is stopped.
                            manControlUI.RefreshSelectVitals();
                            calControlUI.StopCalController();
                        }

                        await savedStatesUI.CancelTransition();

                        // Give a half second for the tasks to cancel---there were issue of an old vitals being set of 0, 120, 120, 30
                        await Task.Delay(500);

                        manControlUI.RefreshVitalsUI();
                        manControlUI.StartImgCaptureController();
                    }
                    else if (currTabItem.Name.Equals("SavedStatesTab"))
                    {
                        if (prevTabItem.Name.Equals("SimulatorTab"))
                        {
                            simControlUI.StopSimController(false);
                        }
                        else if (prevTabItem.Name.Equals("ManVitalsTab"))
                        {
                            manControlUI.NotifyUIHidden();
                        }
                        else if (prevTabItem.Name.Equals("CalibrationTab"))
                        {
                            calControlUI.StopCalController();
                        }
                        savedStatesUI.ResetUI();
                    }
                    else if (currTabItem.Name.Equals("CalibrationTab"))
                    {
                        if (prevTabItem.Name.Equals("SimulatorTab"))
                        {
                            simControlUI.StopSimController(false);
                        }
                        else if (prevTabItem.Name.Equals("ManVitalsTab"))
                        {
                            manControlUI.NotifyUIHidden();
                        }
                        // Calibration starts with the live CommCont and the connection type from
                        // the connection controller.
                        calControlUI.StartCalController(connCont.CommCont, connCont.ConnType);
                        await savedStatesUI.CancelTransition();
                    }
                    else if (currTabItem.Name.Equals("SimulatorTab"))
                    {
                        if (prevTabItem.Name.Equals("ManVitalsTab"))
                        {
                            manControlUI.NotifyUIHidden();
                        }
                        else if (prevTabItem.Name.Equals("CalibrationTab"))
                        {
                            calControlUI.StopCalController();
                        }
                        await savedStatesUI.CancelTransition();
                        // The simulator starts only after any saved-state transition has been
                        // cancelled.
                        await simControlUI.StartSimController(connCont.CommCont, vitalsCont, connCont.ConnType);
                    }
                    else if (currTabItem.Name.Equals("ConnectionTab"))
                    {
                        if (prevTabItem.Name.Equals("ManVitalsTab"))
                        {
                            manControlUI.NotifyUIHidden();
                        }
                        else if (prevTabItem.Name.Equals("CalibrationTab"))
                        {
                            calControlUI.StopCalController();
                        }
                        // The simulator is stopped when returning to the connection tab, whichever
                        // tab was showing before.
                        simControlUI.StopSimController(false);
                        await savedStatesUI.CancelTransition();
                    }
                }
                else
                {
                    manControlUI.NotifyUIHidden();
                    manControlUI.Stop();

                    simControlUI.StopSimController(false);
                    calControlUI.StopCalController();
                }
                
                // Updated in both branches, so the next change compares against the tab that is
                // showing now.
                prevTabItem = currTabItem;
                // From here on the window sizes both width and height to the shown tab, unlike the
                // fixed width set in Loaded.
                SizeToContent = SizeToContent.WidthAndHeight;
            }
        }

        private void VbConnectListBox_Select(object sender, SelectionChangedEventArgs e)
        {
            // A cleared or blank selection (for example, a null SelectedItem) leaves the current
            // choice unchanged.
            if (string.IsNullOrWhiteSpace((string)VbConnectListBox.SelectedItem))
            {
                return;
            }

            connCont.SelectVitalsBridge((string)VbConnectListBox.SelectedItem);
        }

        private void HandleNewCalStartedEvent(object sender)
        {
        }

        private void HandleConfigDataEvent(object sender, ConfigDataEventArgs e)
        {
            // Do things here to handle the new config if required.  For now just say it came back and we did it.
            // There is not likely to to be a UI change required.
            logger.Info("Config Data received");
        }

        /// <summary>
        /// Switches between the typed-IP inputs and the discovered list; checking the box fills the
        /// text with the last IP address a unit was connected on.
        /// </summary>
        private void ManualIPCB_Click(object sender, RoutedEventArgs e)
        {
            if(ManualIPCB.IsChecked.Value)
            {
                ManualIPLbl.Visibility = ManualIPText.Visibility = Visibility.Visible;
                VbConnectListBox.Visibility = Visibility.Collapsed;

                ManualIPText.Text = VitalsBridgeProperties.LastConnectedVitalsBridgeIPAddr;
            }
            else
            {
                ManualIPLbl.Visibility = ManualIPText.Visibility = Visibility.Collapsed;
                VbConnectListBox.Visibility = Visibility.Visible;
            }
        }

    }
}
