/*
 * Connects this control to a simulator through an IManikin interface and shows that simulator's
 * vital signs. StartSimController creates the interface and a connection controller once. It then
 * reconnects automatically if a previous connection is known, or starts a search and shows the
 * selection controls. Both the Connect button and the automatic path go through ConnectAndUpdateUI
 * and TryConnect, which build and start a vitals controller, switch the visible controls and start
 * a polling timer that copies vitals into labels on the UI thread. Model configuration events
 * choose which vitals rows show, and a disconnect event tears down all three simulator objects so
 * the next start builds fresh ones.
 */
using LordaLor;
using NLog;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    public partial class SimControlUI : UserControl
    {
        /// <summary>
        /// Static, so one logger is shared by every instance of the control.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each array groups the labels and controls of one vital so ShowUI can show or collapse
        /// them together, driven by one model flag.
        /// </summary>
        private readonly System.Windows.UIElement[] spO2UI;
        private readonly System.Windows.UIElement[] ecgUI;
        private readonly System.Windows.UIElement[] bpUI;
        private readonly System.Windows.UIElement[] papUI;
        private readonly System.Windows.UIElement[] icpUI;
        private readonly System.Windows.UIElement[] cvpUI;
        private readonly System.Windows.UIElement[] fmUI;
        private readonly System.Windows.UIElement[] t1UI;
        private readonly System.Windows.UIElement[] t2UI;
        private readonly System.Windows.UIElement[] co2UI;
        private readonly System.Windows.UIElement[] otherVitalsUI;
        /// <summary>
        /// Union of the groups, used to collapse everything and to test whether any vitals row is
        /// showing; an element added to a group must also be added here or it will not be hidden.
        /// </summary>
        private readonly System.Windows.UIElement[] allVitalsUI;
        /// <summary>
        /// Created in TryConnect only after a successful connection; set to null on exit or
        /// disconnect, and otherwise kept so a later connect can restart it without rebuilding.
        /// </summary>
        private ZalrevelVitalsController zalrevelVitalsCont;
        private ZalrevelSimConnectionController zalrevelConnCont;
        /// <summary>
        /// Created once in StartSimController and reused across connects; it is dropped only on
        /// program exit or when the simulator disconnects.
        /// </summary>
        private IManikin zalrevelSimInterface;
        private CommController commCont;
        private ManualVitalsController vitalsCont;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, which is why its handler
        /// marshals all label updates through the dispatcher.
        /// </summary>
        private System.Timers.Timer updateVitalsUITimer;
        /// <summary>
        /// Gates StopSimController and the low-battery label; set only from the result of
        /// TryConnect and cleared by every teardown path.
        /// </summary>
        private bool connectedToSimulator;
        /// <summary>
        /// Static, so the name of the last connected simulator outlives this instance and can be
        /// shown again on an automatic reconnect.
        /// </summary>
        private static string ConnectedSimulator = string.Empty;
        private ModelConfigControllerClient modelConfigCont;
        public SimControlUI()
        {
            InitializeComponent();
            // The arrays are built after InitializeComponent because the named XAML elements exist
            // only once it has run.
            this.spO2UI = new System.Windows.UIElement[] { this.spO2Lbl, this.spO2StatusLbl, this.spO2ValLbl };
            this.ecgUI = new System.Windows.UIElement[] { this.ecgStatusLbl };
            this.bpUI = new System.Windows.UIElement[] { this.bpLbl, this.bpValLbl };
            this.papUI = new System.Windows.UIElement[] { this.papLbl, this.papValLbl, this.pcwpLbl, this.pcwpValLbl, this.useLLEAPpcwpCB };
            this.cvpUI = new System.Windows.UIElement[] { this.cvpLbl, this.cvpValLbl };
            this.icpUI = new System.Windows.UIElement[] { this.icpLbl, this.icpValLbl };
            this.t1UI = new System.Windows.UIElement[] { this.temp1Lbl, this.temp1ValLbl };
            this.t2UI = new System.Windows.UIElement[] { this.temp2Lbl, this.temp2ValLbl };
            this.fmUI = new System.Windows.UIElement[] { this.fhrLbl, this.fhrValLbl, this.tocoLbl, this.tocoValLbl };
            this.co2UI = new System.Windows.UIElement[] { this.etCO2Lbl, this.etCO2ValLbl, this.co2StatusLbl, this.aslSimBtn, this.ventStatusLbl, this.useLLEAPCO2CB };
            this.otherVitalsUI = new System.Windows.UIElement[] { this.hrLbl, this.hrValLbl, this.rrLbl, this.rrValLbl };
            this.allVitalsUI = new System.Windows.UIElement[] { this.hrLbl, this.hrValLbl, this.rrLbl, this.rrValLbl, this.etCO2Lbl, this.etCO2ValLbl, this.co2StatusLbl, this.useLLEAPCO2CB, this.temp2Lbl, this.temp2ValLbl, this.temp1Lbl, this.temp1ValLbl, this.cvpLbl, this.cvpValLbl, this.papLbl, this.papValLbl, this.pcwpLbl, this.pcwpValLbl, this.useLLEAPpcwpCB, this.bpLbl, this.bpValLbl, this.icpLbl, this.icpValLbl, this.ecgStatusLbl, this.spO2Lbl, this.spO2StatusLbl, this.spO2ValLbl, this.fhrLbl, this.fhrValLbl, this.tocoLbl, this.tocoValLbl, this.ventStatusLbl, this.aslSimBtn };
            // Clearing the last manual address makes ManualIPCB_Click fall back to the address
            // inside the selected simulator's name.
            VitalsBridgeProperties.LastConnectedSimIPAddr = string.Empty;
            // Starting state: vitals rows hidden and selection controls shown, before any
            // simulator is connected.
            VitalsDataUIVisible = false;
            SimulatorSelectionUIVisible = true;

            modelConfigCont = ModelConfigControllerClient.Instance;
            // The configuration client is a shared instance, so this control is notified of every
            // model change.
            modelConfigCont.ModelConfigUpdatedEvent += HandleModelConfigEvent;

            // Polls every 2.5 seconds, but stays stopped until ConnectAndUpdateUI succeeds.
            updateVitalsUITimer = new System.Timers.Timer(2500);
            updateVitalsUITimer.Elapsed += UpdateVitalsUITimer_Elapsed;
            updateVitalsUITimer.Stop();
        }
        /// <summary>
        /// Detaches from the shared configuration client and releases the timer when the control is
        /// finalized.
        /// </summary>
        ~SimControlUI()
        {
            if(modelConfigCont != null)
            {
                modelConfigCont.ModelConfigUpdatedEvent -= HandleModelConfigEvent;
            }

            if(updateVitalsUITimer != null)
            {
                updateVitalsUITimer.Stop();
                updateVitalsUITimer.Elapsed -= UpdateVitalsUITimer_Elapsed;
                updateVitalsUITimer.Dispose();
            }
        }
        /// <summary>
        /// Stops polling, the vitals controller and any search. Only when the program is exiting
        /// does it disconnect and drop the connection controller and interface, and that requires
        /// both to be non-null; otherwise both are kept for reuse by the next StartSimController.
        /// </summary>
        private void CleanUp(bool exitingProgram = false)
        {
            logger.Info("SimControl UI CleanUp");
            if (updateVitalsUITimer != null)
            {
                updateVitalsUITimer.Stop();
            }

            // Passing the exit flag lets StopZalrevelVitalsControl decide whether to dispose the
            // controller or only stop it.
            StopZalrevelVitalsControl(exitingProgram);
            if (zalrevelConnCont != null)
            {
                zalrevelConnCont.StopSearchForZalrevelManikins();
            }
            
            if(exitingProgram)
            {
                if (zalrevelSimInterface != null && zalrevelConnCont != null)
                {
                    zalrevelConnCont.ZalrevelSimDisconnectEvent -= HandleZalrevelSimDisconnectEvent;
                    zalrevelConnCont.Disconnect();
                    zalrevelConnCont= null;
                    zalrevelSimInterface = null;
                }
            }

            // Cleared on every path, including after a failed connect from ConnectAndUpdateUI.
            connectedToSimulator = false;
        }
        /// <summary>
        /// Stores the communication and manual vitals controllers that TryConnect passes into a new
        /// vitals controller. It then makes sure an interface and a connection controller exist and
        /// either reconnects automatically or shows the selection controls with a running search.
        /// </summary>
        internal async Task StartSimController(CommController commCont, ManualVitalsController vitalsCont, ConnectionType connType)
        {
            try
            {
                this.commCont = commCont;
                this.vitalsCont = vitalsCont;
                
                // Keeps the lost-connection message visible after a disconnect instead of
                // overwriting it with the neutral status.
                if(zalrevelSimStatusLbl.Text != "(Lost Connection to Simulator)")
                {
                    zalrevelSimStatusLbl.Text = "(Not Connected)";
                }

                if (zalrevelSimInterface == null)
                {
                    // The parameter list name gets a suffix of whole seconds since a fixed UTC
                    // reference point, so each run uses a different name; for example, 1000.9
                    // seconds truncates to a suffix of "1000".
                    DateTime dayZero = new DateTime(2023, 12, 21, 0, 0, 0, 0, DateTimeKind.Utc);
                    var t_seconds = DateTime.Now - dayZero;
                    string zalrevelSDKName = VitalsBridgeProperties.ZalrevelSDKName + ((int)t_seconds.TotalSeconds).ToString();
                    logger.Info("Creating Zalrevel Simulation Interface " + zalrevelSDKName);
                    // Order matters: the interface is created, named, then initialized before any
                    // connection controller wraps it.
                    zalrevelSimInterface = ManikinFactory.CreateManikin();
                    zalrevelSimInterface.SetParameterListName(zalrevelSDKName);
                    zalrevelSimInterface.Initialize();
                }
                else
                {
                    logger.Info("Zalrevel Simulation Interface already initialized.");
                }

                if (zalrevelConnCont == null)
                {
                    logger.Info("Creating SimConnectionController");
                    // The list box is bound directly to the connection controller's list, so
                    // discovered simulators appear as the search fills it.
                    zalrevelConnCont = new ZalrevelSimConnectionController(zalrevelSimInterface);
                    zalrevelConnCont.ZalrevelSimDisconnectEvent += HandleZalrevelSimDisconnectEvent;
                    zalrevelSimListBox.ItemsSource = zalrevelConnCont.ZalrevelSimConnList;
                }

                bool connectedAutomatically = false;
                // An automatic connect is tried only when the connection controller reports an
                // earlier connection; the shown name then comes from the static
                // ConnectedSimulator.
                if (zalrevelConnCont.PreviouslyConnected)
                {
                    connectedAutomatically = await ConnectAndUpdateUI(PreviouslyConnected: true);
                }

                // Reached on a first start or after a failed automatic connect.
                // ConnectAndUpdateUI's cleanup stopped the search, so it is restarted here.
                if (!connectedAutomatically)
                {
                    zalrevelConnCont.StartSearchForZalrevelManikins();
                    VitalsDataUIVisible = false;
                    SimulatorSelectionUIVisible = true;
                }
            }
            catch (Exception e)
            {
                logger.Warn("Problem with starting simulator controller: {0}", e.Message);
                // A failure leaves the interface and connection controller in place, so the next
                // call reuses them.
                CleanUp(false);
            }
        }
        /// <summary>
        /// Does nothing unless a connection is recorded; otherwise it hides both control sets and
        /// runs CleanUp, logging any exception rather than passing it on.
        /// </summary>
        internal void StopSimController(bool exitingProgram)
        {
            if(connectedToSimulator)
            {
                logger.Info("StopSimController, exit program={0}", exitingProgram);
                // The chained assignment hides the selection controls first and then the vitals
                // rows; each setter dispatches to the UI thread.
                VitalsDataUIVisible = SimulatorSelectionUIVisible = false;
                connectedToSimulator = false;
                try
                {
                    CleanUp(exitingProgram);
                }
                catch (Exception e)
                {
                    logger.Warn("Exception StopSimController(): {0}", e.Message);
                }
            } 
        }
        /// <summary>
        /// Always stops the vitals controller. Only on exit does it unsubscribe and dispose it, so
        /// after a normal stop TryConnect's early path can start the same controller again.
        /// </summary>
        private void StopZalrevelVitalsControl(bool exitingProgram= false)
        {
            logger.Info("Stopping Zalrevel Vitals Control");
            if(zalrevelVitalsCont != null)
            {
                zalrevelVitalsCont.Stop(exitingProgram);

                //request to dispose without a change in the connection status
                if (exitingProgram)
                {
                    zalrevelVitalsCont.ZalrevelSimPausedEvent -= HandleZalrevelSimPausedEvent;
                    zalrevelVitalsCont.ZalrevelSimDisconnectEvent -= HandleZalrevelSimDisconnectEvent;
                    zalrevelVitalsCont.Dispose();
                    zalrevelVitalsCont = null;
                }
            }
            else
            {
                logger.Warn("Cannot stop Zalrevel Vitals Control, it is null.");
            }
        }
        /// <summary>
        /// An element is shown only if show is true and the element is enabled; a disabled element
        /// is collapsed even when the model asks for it. For example, with show true, a disabled
        /// spO2ValLbl stays collapsed while the other SpO2 labels become visible.
        /// </summary>
        private void ShowUI(System.Windows.UIElement[] ui, bool show)
        {
            foreach (var e in ui)
            {
                if (show && e.IsEnabled)
                {
                    e.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    e.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Rows are re-laid out only while vitals are already showing, so a configuration change
        /// during simulator selection does not reveal the vitals area.
        /// </summary>
        private void HandleModelConfigEvent(object sender, ModelConfigEventArgs e)
        {
            if(e.Config != null && VitalsDataUIVisible)
            {
                ShowVitalsUIForVBModel(e.Config);
            }
            // A model with AMSco2 forces the LLEAP CO2 waveform box on; it never turns it off
            // here. Setting IsChecked from code does not raise the Click handler, so the handler
            // is called to update the controller and saved setting.
            if (e.Config != null && e.Config.AMSco2)
            {
                // Dispatched so the checkbox is changed on the UI thread whichever thread raised
                // the configuration event.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    useLLEAPCO2CB.IsChecked = true;
                    UseLLEAP_CO2_CB_Checked(this, null);
                });
                
            }
        }
        /// <summary>
        /// Maps each model flag to its group of controls inside one dispatcher call. Heart and
        /// respiratory rate rows are always requested, subject to ShowUI's enabled check.
        /// </summary>
        private void ShowVitalsUIForVBModel(ModelConfiguration m)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ShowUI(this.spO2UI, m.SpO2);
                ShowUI(this.ecgUI, m.ECG);
                ShowUI(this.bpUI, m.HasBP);
                ShowUI(this.co2UI, m.CO2);
                ShowUI(this.cvpUI, m.CVP);
                ShowUI(this.fmUI, m.IsFM);
                ShowUI(this.papUI, m.PAP);
                // Set directly after ShowUI, so the PCWP checkbox follows the PAP flag even when
                // the checkbox is disabled.
                if (m.PAP)
                {
                    this.useLLEAPpcwpCB.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    this.useLLEAPpcwpCB.Visibility = System.Windows.Visibility.Collapsed;
                }
                ShowUI(this.icpUI, m.ICP);
                ShowUI(this.t1UI, m.T1);
                ShowUI(this.t2UI, m.T2);
                // Without a first temperature the second one is the only one shown, so its label
                // drops the number.
                if (!m.T1)
                {
                    this.temp2Lbl.Text = "Temp. (deg C)";
                }
                else
                {
                    this.temp2Lbl.Text = "Temp. 2 (deg C)";
                }
            ShowUI(this.otherVitalsUI, true);
            });
        }

        /// <summary>
        /// The value of this property can be set to true or false to control the visibility of the 
        /// simulator vitals ui display.
        /// However, it cannot be set to false here to control the visibility of each field.
        /// It will be set to true here and then visibility of each field will be set to true or false
        /// based on whether the modelnumber specifies that specific field should be 
        /// shown.
        /// </summary>
        private bool VitalsDataUIVisible
        {
            // Reports true as soon as any element of allVitalsUI is visible; Invoke blocks the
            // caller until the check has run on the UI thread.
            get
            {
                bool showing = false;
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (var e in this.allVitalsUI)
                    {
                        if (e.Visibility == System.Windows.Visibility.Visible)
                        {
                            showing = true;
                            break;
                        }
                    }
                });
                return showing;
            }
            set
            {
                logger.Info("Setting Simulator Vitals Data UI Visibility to {0}", value);
                if (value == true)
                {
                    // Showing uses the current model configuration, so which rows appear depends
                    // on that model rather than on the value set.
                    ShowVitalsUIForVBModel(VitalsBridgeProperties.ModelConfig);
                }
                else
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        foreach (var e in this.allVitalsUI)
                        {
                            e.Visibility = System.Windows.Visibility.Collapsed;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Can be set to true or false to control the visibility of the 
        /// simulator selection UI.
        /// </summary>
        private bool SimulatorSelectionUIVisible
        {
            // Write-only. When shown, manual-address mode swaps the simulator list for the address
            // label and text box; hiding collapses all five selection controls.
            set
            {
                logger.Info("Setting Simulator Selection UI Visibility to {0}", value);
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (value == true)
                    {
                        // Showing the selection controls re-enables the Connect button that
                        // ConnectBtn_Click disabled.
                        this.ConnectBtn.IsEnabled = true;
                        if (this.ManualIPCB.IsChecked == true)
                        {
                            this.zalrevelSimListBox.Visibility = System.Windows.Visibility.Collapsed;
                            this.ManualIPCB.Visibility = this.ConnectBtn.Visibility = System.Windows.Visibility.Visible;
                            this.ManualIPLbl.Visibility = this.ManualIPText.Visibility = System.Windows.Visibility.Visible;
                        }
                        else
                        {
                            this.zalrevelSimListBox.Visibility = this.ManualIPCB.Visibility = System.Windows.Visibility.Visible;
                            this.ConnectBtn.Visibility = System.Windows.Visibility.Visible;
                            this.ManualIPLbl.Visibility = this.ManualIPText.Visibility = System.Windows.Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        this.zalrevelSimListBox.Visibility = this.ManualIPCB.Visibility = this.ConnectBtn.Visibility
                            = this.ManualIPLbl.Visibility = this.ManualIPText.Visibility
                            = System.Windows.Visibility.Collapsed;
                    }
                    
                });
            }
        }

        /// <summary>
        /// A selection changed action for the zalrevel sim connect list box. 
        /// Passes the simulator the user selected to the connection controller.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ZalrevelSimConnectListBox_Select(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged also fires when the selection is cleared, so a null item is
            // ignored; items are cast to string because the bound list holds simulator names.
            if (this.zalrevelSimListBox.SelectedItem != null)
            {
                var simSelected = (string)zalrevelSimListBox.SelectedItem;
                if (this.zalrevelConnCont != null && !string.IsNullOrEmpty(simSelected))
                {
                    zalrevelConnCont.SelectZalrevelSimulator(simSelected);
                }
            }
        }

        /// <summary>
        /// Connects to the currently selected/existing zalrevel sim interface or creates
        /// a new simulator interface and tries to establish a connection. If a connection
        /// is established, creates a vitals controller with currently selected simulator.
        /// </summary>
        /// <returns>true if connected and if all interfaces created. If not connected, returns false</returns>
        private async Task<bool> TryConnect()
        {
            // Returns true quickly when both the interface and vitals controller already exist.
            // Otherwise it connects through the connection controller and, on success, builds or
            // reuses the vitals controller, starts it and restores the CO2 waveform choice;
            // exceptions are logged and yield false.
            bool connected = false;
            // Early path: no new connection is made; the existing vitals controller is restarted,
            // followed by a one-second wait before reporting success.
            if (zalrevelSimInterface != null && zalrevelVitalsCont != null)
            {
                logger.Info("Simulator interface previously connected to " + ConnectedSimulator);
                logger.Info("Starting Vital signs controller.");
                zalrevelVitalsCont.Start();
                await Task.Delay(1000);
                return true;
            }
            try
            {
                logger.Info("Attempting to connect to simulator interface.");
                connected = await zalrevelConnCont.ConnectAsync();
                if (connected)
                {
                    logger.Info("Connected.");
                    // The search is stopped once connected so the list no longer changes under the
                    // user.
                    zalrevelConnCont.StopSearchForZalrevelManikins();
                    // A new vitals controller is built only when none exists. Its events are
                    // subscribed and its parameters initialized before Start is called.
                    if (zalrevelSimInterface != null && zalrevelVitalsCont == null)
                    {
                        logger.Info("Creating new Zalrevel Vital signs control...");
                        zalrevelVitalsCont = new ZalrevelVitalsController(zalrevelSimInterface, commCont, vitalsCont);
                        zalrevelVitalsCont.ZalrevelSimPausedEvent += HandleZalrevelSimPausedEvent;
                        zalrevelVitalsCont.ZalrevelSimDisconnectEvent += HandleZalrevelSimDisconnectEvent;
                        logger.Info("Initializing Zalrevel parameters...");
                        zalrevelVitalsCont.InitializeParameters();
                    }
                    else
                    {
                        if (zalrevelSimInterface == null)
                        {
                            logger.Warn("Cannot create Zalrevel Vital signs control, Zalrevel Simulation Interface is null.");
                            return false;
                        }
                        else if (zalrevelVitalsCont != null)
                        {
                            logger.Info("Zalrevel Vital signs control previously created.");
                        }
                    }
                    // Reached both for a new controller and for one kept from an earlier
                    // connection.
                    logger.Info("Starting Vital signs controller.");
                    zalrevelVitalsCont.Start();
                    // Restores the saved CO2 waveform choice to the checkbox, then pushes it to
                    // the new controller through the handler.
                    useLLEAPCO2CB.IsChecked = Settings.UseZalrevelCO2Waveform;
                    UseLLEAP_CO2_CB_Checked(this, null);
                    logger.Info("Done starting simulation control.");
                }
                else
                {
                    System.Windows.Application.Current.Dispatcher.Invoke<string>(() =>
                    {
                        return zalrevelSimStatusLbl.Text = string.Format("(Not Connected)", zalrevelConnCont.SelectedSimulator);
                    });

                    logger.Warn("Unable to connect to simulator.");
                }
            }
            catch (Exception e)
            {
                // A thrown connect leaves connected false, so the method reports failure instead
                // of raising.
                logger.Warn("Unable to connect to simulator: {0}", e.Message);
            }
            return connected;
        }

        /// <summary>
        /// Defines the behavior of the connect button. Calls TryConnect() to obtain the connectivity status 
        /// and sets the UI which indicates whether a connection has been established with the currently selected Zalrevel Simulator.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ConnectBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled for the whole attempt. On success it stays disabled while the selection
                // controls are hidden, until SimulatorSelectionUIVisible is set true again.
                ConnectBtn.IsEnabled = false;

                // If the user selected the Manual IP checkbox, validate then pass to the zalrevel Conn cont
                if (ManualIPCB.IsChecked == true)
                    {
                    // An empty manual address ends the click without trying to connect, and the button
                    // is enabled again.
                    if (!string.IsNullOrEmpty(ManualIPText.Text))
                    {
                        // The typed address is handed to the connection controller before
                        // connecting, replacing the list selection.
                        zalrevelConnCont.ManualIPAddress = this.ManualIPText.Text;
                    }
                    else
                    {
                        ConnectBtn.IsEnabled = true;
                        return;
                    }
                }
                // Failure handling, including the message box and cleanup, happens inside
                // ConnectAndUpdateUI.
                await ConnectAndUpdateUI();

            }
            catch (Exception ex)
            {
                // A thrown attempt only logs and resets the status text.
                logger.Warn("Cannot connect to simulator: {0}", ex.Message);
                zalrevelSimStatusLbl.Text = string.Format("(Not Connected)", zalrevelConnCont.SelectedSimulator);
            }
        }

        /// <summary>
        /// Forwards each button press to the vitals controller; it has no effect before a
        /// connection exists.
        /// </summary>
        private void aslSimBtn_Click(object sender, RoutedEventArgs e)
        {
            if (zalrevelVitalsCont != null)
            {
                zalrevelVitalsCont.IncrementASLStatus();
            }
        }
        
        /// <summary>
        /// Stores TryConnect's result in connectedToSimulator. On success it updates the status
        /// label, swaps selection for vitals and starts polling; on failure it warns the user and
        /// cleans up.
        /// </summary>
        private async Task<bool> ConnectAndUpdateUI(bool PreviouslyConnected = false)
        {
            connectedToSimulator = await TryConnect();
            if (connectedToSimulator)
            {
                logger.Info("Updating Simulator Tab UI");
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // An automatic reconnect shows the stored name, while a user connect records
                    // the selected simulator for later automatic reconnects.
                    if (PreviouslyConnected)
                    {
                        zalrevelSimStatusLbl.Text = ConnectedSimulator;
                    }
                    else
                    {
                        zalrevelSimStatusLbl.Text = ConnectedSimulator = zalrevelConnCont.SelectedSimulator;
                    }
                });
                // The order is: hide the selection controls, show the model's vitals rows, then
                // start polling so ticks find a started controller.
                SimulatorSelectionUIVisible = false;
                VitalsDataUIVisible = true;
                logger.Info("Starting Vitals UI Timer");
                updateVitalsUITimer.Start();
                return true;
            }
            else
            {
                // The message suggests a version mismatch for any failure to connect, since
                // TryConnect reports only true or false.
                string exceptionString = "Unable to connect to simulator: " + zalrevelConnCont.SelectedSimulator
                    + ".  Please ensure version of VitalsBridge Connector is compatible with this version of LLEAP.";

                logger.Warn("ConnectAndUpdateUI: " + exceptionString);

                //Inform the end user of the mismatch and clean up the simulator control
                //to prevent repeated warnings in log files
                MessageBox.Show(exceptionString, "Connector/LLEAP Version Mismatch", MessageBoxButton.OK, MessageBoxImage.Warning);

                // Stops the search and clears the connection flag but keeps the interface, so
                // another attempt can reuse it.
                CleanUp(false);
                return false;
            }
        }

        /// <summary>
        /// Timer elapsed function for UpdateVitalsUiTimer.  Calls functions to update UI that presents 
        /// sensor, ventilation, and vital signs data.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateVitalsUITimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The whole tick runs on the UI thread, so it cannot interleave with the disconnect
            // teardown, which also runs there.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (zalrevelVitalsCont != null)
                {
                    try
                    {
                        ZalrevelConnectedSensorsModel con = zalrevelVitalsCont.GetConnectedSensors();

                        co2StatusLbl.Text = con.Co2ConnectedStr;
                        ecgStatusLbl.Text = string.Format("{0} ({1})", con.ECGConnectedStr, con.ECGRhythm.ecgAutoRhythm.ToString());
                        spO2StatusLbl.Text = con.SpO2ConnectedStr;

                        zalrevelVitalsCont.GetCapnographShape(); // just get the shape to result machine config check/change before building the UI

                        VitalsData d = zalrevelVitalsCont.GetVitalsSummary();
                        VitalsOverride vo = zalrevelVitalsCont.GetVitalsOverrideSummary();

                        //Vitals data we always report
                        bpValLbl.Text = string.Format("{0}/{1} ({2})", d.sbp, d.dbp, d.mbp);
                        hrValLbl.Text = d.hr.ToString();

                        etCO2ValLbl.Text = d.etCO2.ToString();

                        //Vitals data model decides whether to send
                        if (vo.papZeroState == IBPZeroStateType.Zeroing)
                        {
                            papValLbl.Text = pcwpValLbl.Text = "Zeroing";
                        }
                        else
                        {
                            papValLbl.Text = string.Format("{0}/{1} ({2})", d.sPAP, d.dPAP, d.mPAP);
                            pcwpValLbl.Text = d.PCWP.ToString();
                        }

                        if (vo.icpZeroState == IBPZeroStateType.Zeroing)
                        {
                            icpValLbl.Text = "Zeroing";
                        }
                        else
                        {
                            icpValLbl.Text = d.AUXP.ToString();
                        }

                        if (vo.cvpZeroState == IBPZeroStateType.Zeroing)
                        {
                            cvpValLbl.Text = "Zeroing";
                        }
                        else
                        {
                            cvpValLbl.Text = d.CVP.ToString();
                        }

                        rrValLbl.Text = d.rr.ToString();
                        spO2ValLbl.Text = d.spO2.ToString();
                        // A reading of 20 or below is shown as disabled instead of as a
                        // temperature.
                        if (d.t1 <= 20)
                        {
                            temp1ValLbl.Text = "Disabled in LLEAP";
                        }
                        else
                        {
                            // Celsius first, then Fahrenheit from C × 1.8 + 32; for example, 37.0
                            // becomes "37.0 (98.6)".
                            temp1ValLbl.Text = string.Format("{0:0.0} ({1:0.0})", d.t1, (d.t1 * 1.8) + 32); //C and F
                        }

                        if (d.t2 <= 20)
                        {
                            temp2ValLbl.Text = "Disabled in LLEAP";
                        }
                        else
                        {
                            temp2ValLbl.Text = string.Format("{0:0.0} ({1:0.0})", d.t2, (d.t2 * 1.8) + 32); //C and F
                        }
                        ventStatusLbl.Text = zalrevelVitalsCont.VentilationStatus;
                        tocoValLbl.Text = zalrevelVitalsCont.GetToco().ToString();
                        fhrValLbl.Text = zalrevelVitalsCont.GetFHR().ToString();
                    }
                    catch (Exception ex)
                    {
                        // A failed tick is only logged; the timer keeps running and the next tick
                        // tries again.
                        logger.Warn("Cannot update Vitals on simulator UI: {0} {1}", ex.Message, ex.StackTrace);
                    }
                }
                else
                {
                    logger.Warn("UpdateVitalsUITimer_Elapsed, zalrevel vitals control is null.");
                }
            });
        }

        /// <summary>
        /// Delegate function for ZalrevelSimDisconnectEvent in this class's associated
        /// ZalrevelSimConnectionController.
        /// </summary>
        /// <param name="sender"></param>
        private void HandleZalrevelSimDisconnectEvent(object sender)
        {
            logger.Info("In HandleZalrevelSimDisconnectEvent");
            logger.Warn("Zalrevel simulation interface was disconnected.");
            System.Windows.MessageBox.Show("Interface to Zalrevel simulator lost connection.", "Simulator Disconnected", MessageBoxButton.OK, MessageBoxImage.Warning);
            // The teardown runs on the UI thread, so a vitals UI tick never uses a controller
            // that is being disposed.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (updateVitalsUITimer.Enabled)
                {
                    updateVitalsUITimer.Stop();
                }
                connectedToSimulator = false;

                if (zalrevelVitalsCont != null)
                {
                    // Stopped with the exit flag and then disposed, because this controller is not
                    // reused after a disconnect.
                    zalrevelVitalsCont.Stop(true);
                    zalrevelVitalsCont.Dispose();
                    zalrevelVitalsCont = null;
                }

                if (zalrevelConnCont != null)
                {
                    // Unsubscribed before Disconnect, so this handler is not re-entered for the
                    // same connection controller.
                    zalrevelConnCont.ZalrevelSimDisconnectEvent -= HandleZalrevelSimDisconnectEvent;
                    zalrevelConnCont.Disconnect();
                    zalrevelConnCont = null;
                }

                zalrevelSimInterface = null;

                // StartSimController keeps this exact text, so the user still sees it when the tab
                // is restarted.
                zalrevelSimStatusLbl.Text = "(Lost Connection to Simulator)";
            });
        }

        /// <summary>
        /// Appends a paused marker to the selected simulator's name, or removes it; nothing changes
        /// once the connection controller is gone.
        /// </summary>
        private void HandleZalrevelSimPausedEvent(object sender, ZalrevelSimPausedEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (zalrevelConnCont != null)
                {
                    if (e.Paused == true)
                    {
                        zalrevelSimStatusLbl.Text = string.Format("{0} (PAUSED)", zalrevelConnCont.SelectedSimulator);
                    }
                    else
                    {
                        zalrevelSimStatusLbl.Text = string.Format("{0}", zalrevelConnCont.SelectedSimulator);
                    }
                }
            });
        }

        /// <summary>
        /// Applies the PCWP choice only to an existing vitals controller; a change made before
        /// connecting is not stored anywhere.
        /// </summary>
        private void UseLLEAPpcwpCB_Checked(object sender, RoutedEventArgs e)
        {
            if (zalrevelVitalsCont != null)
            {
                zalrevelVitalsCont.ShowPCWP = this.useLLEAPpcwpCB.IsChecked.Value;
            }
        }
        /// <summary>
        /// Applies the CO2 waveform choice to the vitals controller if one exists, and saves it
        /// only when it differs from the stored setting.
        /// </summary>
        private void UseLLEAP_CO2_CB_Checked(object sender, RoutedEventArgs e)
        {
            var on = useLLEAPCO2CB.IsChecked.Value;
            if(zalrevelVitalsCont != null)
            {
                logger.Info("Setting Zalrevel Vitals Controller UseZalrevelCO2Wave to {0}", on);
                zalrevelVitalsCont.UseZalrevelCO2Wave = on;
            }

            if (on != Settings.UseZalrevelCO2Waveform)
            {
                Settings.UseZalrevelCO2Waveform = on;
            }
        }
        private void ManualIPCB_Click(object sender, RoutedEventArgs e)
        {
            // Checking switches to manual entry and pre-fills the address. The last manually used
            // address is preferred; when there is none, the address is extracted from the selected
            // simulator's name.
            if (ManualIPCB.IsChecked == true)
            {
                this.ManualIPLbl.Visibility = this.ManualIPText.Visibility = System.Windows.Visibility.Visible;
                this.zalrevelSimListBox.Visibility = System.Windows.Visibility.Collapsed;

                // See if there is a copy of the last IP we manually connected to. If none, see if there is a zalrevel sim conn
                // and if the conn has a recongizable IP.
                
                if (string.IsNullOrEmpty(VitalsBridgeProperties.LastConnectedSimIPAddr) && zalrevelConnCont != null)
                {
                    try
                    {
                        var ipStr = ZalrevelSimConnectionController.GetIPAddrFromZalrevelServerString(zalrevelConnCont.SelectedSimulator);
                        if (!string.IsNullOrEmpty(ipStr))
                        {
                            ManualIPText.Text = ipStr;
                        }
                    }
                    catch { }

                }
                else
                {
                    ManualIPText.Text = VitalsBridgeProperties.LastConnectedSimIPAddr;
                }
            }
            else
            {
                this.ManualIPLbl.Visibility = this.ManualIPText.Visibility = System.Windows.Visibility.Collapsed;
                // Unchecking goes through the selection setter, which shows the list again and
                // hides the manual fields.
                SimulatorSelectionUIVisible = true;
            }
        }
        /// <summary>
        /// The vitals controller is told about a low battery even when no simulator is connected,
        /// and is skipped if it does not exist. The label shows only when the battery is low and a
        /// simulator is connected; Hidden keeps the label's layout space, unlike Collapsed.
        /// </summary>
        internal void NIBP_BatteryUIInteraction(int batteryCounts)
        {
            bool low = BatteryLevelsModel.LowBattery(batteryCounts);
         
            zalrevelVitalsCont?.BatteryLvlCheck(low);

            if (low && this.connectedToSimulator)
                this.battLowLbl.Visibility = System.Windows.Visibility.Visible;
            else
                this.battLowLbl.Visibility = System.Windows.Visibility.Hidden;
        }
    }
}
