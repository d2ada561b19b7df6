/*
 * Runs a WPF panel that calibrates the connected unit's vital-sign outputs (SpO2, CO2, Toco,
 * temperature) and sends settings such as unit name, Wi-Fi credentials, ECG scale, ECG force-off
 * type and temperature probe offset. StartCalController hooks the panel to the JSON processor and
 * model config singletons and builds a CalController over the given CommController;
 * StopCalController unhooks them, and most handlers rely on StartCalController having run because
 * they use commCont or calCont. A calibration run goes from the type radio buttons and list,
 * through a name entry that creates a NewCalController and a one-second countdown timer, to a
 * value entry for each point, and HandleNewCalEvent reacts to each point and to completion.
 * Processor events and timer ticks arrive off the UI thread, so their UI work is marshalled
 * through the dispatcher, while countdownSecs, calPtNum and newCalCont are shared between those
 * paths.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Timers;
using System.Threading.Tasks;
using NLog;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector {
    public partial class CalControlUI : UserControl {
        /// <summary>
        /// Upper bound on the unit name; NameUpdateBtn_Click cuts a filtered name to this length,
        /// so a 35-character name keeps its first 30 characters.
        /// </summary>
        private const int BLUETOOTH_CHARACTER_LIMIT = 30;
        /// <summary>
        /// Placeholder shown while a list request is pending; CalSelectButton_Click treats it as
        /// the first entry as the sign that no real list has arrived yet.
        /// </summary>
        private const string UPDATING_LIST_STR = "Updating list...";
        /// <summary>
        /// Created in StartCalController and set to null in StopCalController; the type handlers
        /// only request lists while it is set.
        /// </summary>
        private CalController calCont;
        /// <summary>
        /// Exists only during a calibration run: created when a name is submitted and cleared on
        /// cancel or on a type change, so handlers test it against null to tell whether a run is
        /// active.
        /// </summary>
        private NewCalController newCalCont;
        /// <summary>
        /// One-second countdown timer of the current run; its Elapsed events come on a pool thread,
        /// which is why CalTimerHandler posts its UI work to the dispatcher.
        /// </summary>
        private Timer calTimer;
        /// <summary>
        /// Created disabled at 500 ms; WifiCredUpdateUIVisibility switches it off whenever the
        /// Wi-Fi panel is hidden.
        /// </summary>
        private Timer ssidListTimer;
        private CommController commCont;
        private ObservableCollection<string> calList;
        private JSONProcessor jSONProcessor;
        private ModelConfigControllerClient modelCfgCont;
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Seconds left before value entry opens; decremented by CalTimerHandler on the timer
        /// thread and reset on the UI thread when a run or a new point starts. It starts at the
        /// SpO2 value because SpO2 is the default type.
        /// </summary>
        private int countdownSecs = CalController.GetCountdownSecs(CalType.SpO2);
        /// <summary>
        /// Display name of the selected type used in the value prompt; each radio handler sets it
        /// together with unitsStr.
        /// </summary>
        private string calStr = string.Empty; // default
        private string unitsStr = string.Empty;
        /// <summary>
        /// ssidStr and passStr cache the last non-empty parts so WifiLblTextStr can rebuild the
        /// whole label when only one part changes.
        /// </summary>
        private string ssidStr = string.Empty;
        private string passStr = string.Empty;
        /// <summary>
        /// Point index from the last NewCalEvent; -1 before any run and 0 when a run starts.
        /// CalTimerHandler uses 0 to raise the Toco reference prompt.
        /// </summary>
        private int calPtNum = -1;
        private string vbType = string.Empty;

        public CalControlUI() {
            InitializeComponent();
            // initialize the use of asystole preference
            this.ECGOffAltCB.IsChecked = Settings.UseAsystoleForECGOff;

            // The list box is bound to this collection, so clearing and adding entries updates it
            // directly; changes must be made on the UI thread.
            this.calList = new ObservableCollection<string>();
            this.CalListBox.ItemsSource = this.calList;
            this.WifiCountryCB.SelectedIndex = 0;
            this.ssidListTimer = new Timer(500) { Enabled = false };
            this.ssidListTimer.Elapsed += SsidListTimer_Elapsed;
        }

        private void SsidListTimer_Elapsed(object sender, ElapsedEventArgs e) {
        }

        internal delegate void NewCalStartedEventHandler(object sender);
        internal event NewCalStartedEventHandler NewCalStartedEvent;

        /// <summary>
        /// Hooks the data events and builds the CalController; pair it with StopCalController,
        /// since the singletons hold these handlers and keep invoking them until they are removed.
        /// </summary>
        internal void StartCalController(CommController commCont, ConnectionType connType) {
            // subscribe to event when cal list is updated
            jSONProcessor = JSONProcessor.Instance;
            jSONProcessor.CalListEvent += HandleCalListUpdate;
            jSONProcessor.SpO2LevelsEvent += HandleSpO2LevelsEvent;
            jSONProcessor.NIBPDataEvent += HandleNIBPDataEvent;
            modelCfgCont = ModelConfigControllerClient.Instance;
            modelCfgCont.ModelConfigUpdatedEvent += HandleModelConfigEvent;
                        
            this.commCont = commCont;
            // Created before the radio handlers are forced below, because they only request a list
            // when calCont is set.
            this.calCont = new CalController(this.commCont);
            // default is SpO2 and set the initial checkbox state
            if (this.SpO2RadioBtn.IsChecked.Value) {
                // force the event handler
                this.SpO2RadioBtn_Checked(this, null);
            } else if (this.CO2RadioBtn.IsChecked.Value) {
                // force the event handler
                this.CO2RadioBtn_Checked(this, null);
            } else if (!this.SpO2RadioBtn.IsChecked.Value && !this.CO2RadioBtn.IsChecked.Value) {
                // With no type checked, SpO2 is checked here instead of calling a handler
                // directly.
                this.SpO2RadioBtn.IsChecked = true;
            }
            // these changes to SSID and temperature are only applicable for BLE and serial/bluetooth connections
            this.UpdateWifiCheckbox.IsEnabled = connType.Equals(ConnectionType.BLE) || connType.Equals(ConnectionType.SerialOrBluetooth);

            // Hides every run and settings input and then shows the list controls for the checked
            // type.
            ResetUI();

            // handle new Model Config values
            HandleModelConfigEvent(this, new ModelConfigEventArgs(VitalsBridgeProperties.ModelConfig));
        }

        /// <summary>
        /// Can be called from any thread; the labels are written on the dispatcher.
        /// </summary>
        internal void UpdateVerInfo() {
            Application.Current.Dispatcher.Invoke(() => {
                this.FirmwareVerLbl.Text = VitalsBridgeProperties.FirmwareVer;
                this.IoTVerLbl.Text = VitalsBridgeProperties.IoTVer;
            });
        }

        /// <summary>
        /// The null checks let this run even if StartCalController never did; with calCont null,
        /// later type changes skip their list requests.
        /// </summary>
        public void StopCalController() {
            if (jSONProcessor != null) {
                jSONProcessor.CalListEvent -= HandleCalListUpdate;
                jSONProcessor.SpO2LevelsEvent -= HandleSpO2LevelsEvent;
                jSONProcessor.NIBPDataEvent -= HandleNIBPDataEvent;
            }
            if (modelCfgCont != null) {
                modelCfgCont.ModelConfigUpdatedEvent -= HandleModelConfigEvent;
            }
            calCont = null;
        }

        /// <summary>
        /// Replaces the list with the names the unit reported, then makes the list selection match
        /// the unit's selected calibration.
        /// </summary>
        private async void HandleCalListUpdate(object sender, CalListEventArgs e) {
            Application.Current.Dispatcher.Invoke(() => {
                this.calList.Clear();
                foreach (var cal in e.CalibList.calList) {
                    logger.Info("Found cal {0}", cal);
                    this.calList.Add(cal);
                }
            });
            // The list has to be filled on the dispatcher before an item is selected; the short
            // delay lets the ListBox take up the new items first, and the selection runs on the
            // dispatcher as well.
            await Task.Delay(40);
            Application.Current.Dispatcher.Invoke(() => {
                // select top item if not selected
                if (e.CalibList.selectedCal == string.Empty) {
                    // With no selection reported, the top entry is chosen and committed through
                    // CalSelectButton_Click, so a select request goes back to the unit.
                    CalListBox.SelectedIndex = 0;
                    // this should trigger the CalSelectButton_Click as if the selection was done manually by user
                    CalSelectButton_Click(this, null);
                } else if (e.CalibList.selectedCal != string.Empty && ((string)CalListBox.SelectedItem) != e.CalibList.selectedCal) {
                    // A reported selection that differs from the list is only mirrored in the UI;
                    // no request is sent.
                    this.CalListBox.SelectedItem = e.CalibList.selectedCal;
                    this.SelectedCalTextBlock.Text = e.CalibList.selectedCal;
                }
            });
        }

        /// <summary>
        /// Shows the offset with one decimal, so 1.26 appears as "1.3"; callable from any thread.
        /// </summary>
        internal void SetTempProbeOffset(double offset) {
            logger.Info("Temperature Probe Offset received:{0:0.0}", offset);
            Application.Current.Dispatcher.Invoke(() => {
                this.TOffsetTextBox.Text = string.Format("{0:0.0}", offset);
            });
        }

        /// <summary>
        /// Runs on the dispatcher so any thread may call it; the SSID always updates, the other
        /// parts only under the rules below.
        /// </summary>
        internal void UpdateNetworkInfo(string ssid, int num, string ip) {
            Application.Current.Dispatcher.Invoke(() => {
                this.SSIDLblText = ssid;
                // A count of zero or less keeps the previous password mask in the label.
                if (num > 0) {
                    this.PassLblNumChars = num;
                }
                // "a,b" puts "a" in IPLbl1 and "b" in IPLbl2; a string with two or more commas
                // splits into more than two parts and leaves both labels unchanged.
                if (ip.Contains(",")) {
                    var arr = ip.Split(',');
                    if (arr.Length == 2) {
                        this.IPLbl1.Text = arr[0];
                        this.IPLbl2.Text = arr[1];
                    }
                } else {
                    this.IPLbl1.Text = ip;
                    this.IPLbl2.Text = "";
                }
            });
        }

        /// <summary>
        /// The placeholder stays until HandleCalListUpdate fills the list.
        /// </summary>
        private void InitializeCalListBox() {
            this.calList.Clear();
            this.calList.Add(UPDATING_LIST_STR);
        }

        /// <summary>
        /// Checked in the order CO2, SpO2, Toco; when none of those is checked the result is Temp,
        /// whatever the Temp button shows.
        /// </summary>
        private CalType SelectedCalType {
            get {
                if (this.CO2RadioBtn.IsChecked.Value) {
                    return CalType.CO2;
                } else if (this.SpO2RadioBtn.IsChecked.Value) {
                    return CalType.SpO2;
                } else if (this.TocoRadioBtn.IsChecked.Value) {
                    return CalType.Toco;
                }
                return CalType.Temp;
            }
        }
        /// <summary>
        /// Returns the panel to its idle state: the please-wait label is Hidden and keeps its
        /// layout space while the name and value inputs collapse, and the name and Wi-Fi panels
        /// close with their checkboxes cleared.
        /// </summary>
        private void ResetUI() {
            this.CalPleaseWaitLbl.Visibility = Visibility.Hidden;
            this.CalLbl.Visibility = this.CalValTextBox.Visibility
                = this.CalValSubmitButton.Visibility = Visibility.Hidden;
            this.CalNameLbl.Visibility = this.CalNameTextBox.Visibility
                = this.CalNameSubmitButton.Visibility = this.CalUnitsLbl.Visibility = this.CalInfoLbl.Visibility = this.CalLbl.Visibility = Visibility.Collapsed;
            this.CalValTextBox.Text = string.Empty;
            this.WifiCredUpdateUIVisibility(false);
            this.NameUpdateUIVisibility(false);
            this.CalCancelButton.Visibility = Visibility.Collapsed;
            ShowCalUI();
        }
        /// <summary>
        /// Showing clears the text box; hiding also unchecks UpdateNameCheckbox so the checkbox and
        /// panel stay in step.
        /// </summary>
        private void NameUpdateUIVisibility(bool shouldBeShown) {
            Visibility visibility;
            if (shouldBeShown) {
                this.NameTextBox.Text = string.Empty;
                visibility = Visibility.Visible;
            } else {
                visibility = Visibility.Collapsed;
                this.UpdateNameCheckbox.IsChecked = false;
            }
            NameCancelBtn.Visibility = NameUpdateBtn.Visibility = NameTextBox.Visibility = visibility;
        }

        /// <summary>
        /// Showing clears both text boxes; hiding unchecks UpdateWifiCheckbox and stops
        /// ssidListTimer.
        /// </summary>
        private void WifiCredUpdateUIVisibility(bool shouldBeShown) {
            Visibility visibility;
            if (shouldBeShown) {
                this.PassTextBox.Text = this.SSIDTextBox.Text = string.Empty;
                visibility = Visibility.Visible;
            } else {
                visibility = Visibility.Collapsed;
                this.UpdateWifiCheckbox.IsChecked = false;
                ssidListTimer.Enabled = false;
            }
            SSIDTextBox.Visibility = SSIDLbl.Visibility = WifiCredUpdateBtn.Visibility = WifiCredCancelBtn.Visibility
                = WifiCountryCB.Visibility = AvailSSIDList.Visibility = PassLbl.Visibility = PassTextBox.Visibility = visibility;
        }

        /// <summary>
        /// Each type handler sets prompt text and units, unchecks the other three buttons, shows
        /// the placeholder, drops any run in progress through HideNewCalUI and then requests that
        /// type's list.
        /// </summary>
        private async void SpO2RadioBtn_Checked(object sender, RoutedEventArgs e) {
            this.calStr = "SpO2";
            this.unitsStr = "%";
            this.CO2RadioBtn.IsChecked = this.TempRadioBtn.IsChecked = this.TocoRadioBtn.IsChecked = false;
            this.InitializeCalListBox();
            this.HideNewCalUI();
            this.ShowCalUI();
            if (this.calCont != null) {
                await this.calCont.RequestCalList(CalType.SpO2);
            }
        }

        /// <summary>
        /// Same steps as SpO2RadioBtn_Checked, for CO2 in mmHg.
        /// </summary>
        private async void CO2RadioBtn_Checked(object sender, RoutedEventArgs e) {
            this.calStr = "CO2";
            this.unitsStr = "mmHg";
            this.SpO2RadioBtn.IsChecked = this.TempRadioBtn.IsChecked = this.TocoRadioBtn.IsChecked = false;
            this.InitializeCalListBox();
            this.HideNewCalUI();
            this.ShowCalUI();
            if (this.calCont != null) {
                await this.calCont.RequestCalList(CalType.CO2);
            }
        }

        /// <summary>
        /// Same steps as SpO2RadioBtn_Checked, for Toco in mmHg.
        /// </summary>
        private async void TocoRadioBtn_Checked(object sender, RoutedEventArgs e) {
            this.calStr = "Toco";
            this.unitsStr = "mmHg";
            this.SpO2RadioBtn.IsChecked = this.CO2RadioBtn.IsChecked = this.TempRadioBtn.IsChecked = false;
            this.InitializeCalListBox();
            this.HideNewCalUI();
            this.ShowCalUI();
            if (this.calCont != null) {
                await this.calCont.RequestCalList(CalType.Toco);
            }
        }

        /// <summary>
        /// Same steps as SpO2RadioBtn_Checked, for temperature in deg C; ShowCalUI then hides
        /// delete and new for this type.
        /// </summary>
        private async void TempRadioBtn_Checked(object sender, RoutedEventArgs e) {
            this.calStr = "Temperature";
            this.unitsStr = "deg C";
            this.SpO2RadioBtn.IsChecked = this.CO2RadioBtn.IsChecked = this.TocoRadioBtn.IsChecked = false;
            this.InitializeCalListBox();
            this.HideNewCalUI();
            this.ShowCalUI();
            if (this.calCont != null) {
                await this.calCont.RequestCalList(CalType.Temp);
            }
        }

        /// <summary>
        /// For temperature only selecting is offered; delete and new collapse. The selected-name
        /// label is read from calCont for the current type once it exists.
        /// </summary>
        private void ShowCalUI() {
            if (this.TempRadioBtn.IsChecked.Value) {
                this.CalListBox.Visibility = this.CalSelectButton.Visibility = Visibility.Visible;
                this.CalDelButton.Visibility = this.CalNewButton.Visibility = Visibility.Collapsed;
            } else {
                this.CalListBox.Visibility = this.CalDelButton.Visibility = this.CalNewButton.Visibility = this.CalSelectButton.Visibility = Visibility.Visible;
            }
            if (this.calCont != null) {
                this.SelectedCalTextBlock.Text = this.calCont.SelectedCal(this.SelectedCalType);
            }
        }

        /// <summary>
        /// Used when a new run starts, so the list cannot be changed while calibrating.
        /// </summary>
        private void HideCalUI() {
            this.CalListBox.Visibility = this.CalDelButton.Visibility
                = this.CalNewButton.Visibility = this.CalSelectButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Unhooking the old NewCalController and stopping its countdown stops stale calibration
        /// events from reaching this control after the type changes.
        /// </summary>
        private void HideNewCalUI() {
            if (this.calTimer != null) {
                this.calTimer.Stop();
                this.calTimer.Elapsed -= this.CalTimerHandler;
                this.calTimer.Dispose();
            }
            if (this.newCalCont != null) {
                this.newCalCont.NewCalEvent -= this.HandleNewCalEvent;
                this.newCalCont = null;
            }
            // Hidden rather than Collapsed keeps the space of these controls in the layout.
            this.CalPleaseWaitLbl.Visibility = this.CalLbl.Visibility = Visibility.Hidden;
            this.CalValTextBox.Visibility = Visibility.Hidden;
            CalValTextBox.Text = this.CalUnitsLbl.Text = string.Empty;
        }

        /// <summary>
        /// First step of a run: only the name entry shows, the value entry stays collapsed, and
        /// cancel appears.
        /// </summary>
        private void ShowNewCalUI() {
            ShowCalNameInputUI(true);
            ShowCalValInputUI(false);
            this.SelectedCalTextBlock.Text = "(calibrating...)";
            this.CalCancelButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Value entry opens only while a run exists; CalInfoLbl gets the set value with up to two
        /// decimals, so 97.5 shows "97.5" and 98 shows "98". The hide branch also collapses
        /// CalValTextBox2.
        /// </summary>
        private void ShowCalValInputUI(bool show) {
            if (show && this.newCalCont != null) {
                CalLbl.Visibility = CalValTextBox.Visibility = CalUnitsLbl.Visibility = CalValSubmitButton.Visibility = Visibility.Visible;
                this.CalLbl.Text = "Enter " + this.calStr + " value shown on Patient Monitor:";
                this.CalValTextBox.Text = string.Empty;
                this.CalUnitsLbl.Text = this.unitsStr;
                // CalInfoLbl's visibility is not set here; CalTimerHandler makes it visible for
                // every type except Temp.
                this.CalInfoLbl.Text = string.Format("{0:0.##}", this.newCalCont.SetCalVal);
            } else {
                CalLbl.Visibility = CalValTextBox.Visibility = CalValTextBox2.Visibility = CalUnitsLbl.Visibility
                    = CalInfoLbl.Visibility = CalValSubmitButton.Visibility = Visibility.Collapsed;
                this.CalInfoLbl.Text = "";
            }
        }

        /// <summary>
        /// Raised off the UI thread for each new set of SpO2 levels; the text is built on the
        /// dispatcher.
        /// </summary>
        private void HandleSpO2LevelsEvent(object sender, SpO2LvlsEventArgs e) {
            Application.Current.Dispatcher.Invoke(() => {
                // The readings are shown only while the info label is visible, that is during a
                // countdown or value input of a calibration run.
                if (CalInfoLbl.Visibility == Visibility.Visible && this.newCalCont != null) {
                    if (SelectedCalType == CalType.SpO2) {
                        // With set value 97, red 1200, ir 1500 and gains 3 and 4 the label reads
                        // "97  r:ir=1200:1500 3,4"; the gains also go to newCalCont.
                        this.CalInfoLbl.Text = string.Format("{0:0.##}  r:ir={1}:{2} {3},{4}",
                            this.newCalCont.SetCalVal, e.Lvls.red, e.Lvls.ir, e.Lvls.rGain, e.Lvls.irGain);
                        newCalCont?.SetSpO2Gain(e.Lvls.rGain, e.Lvls.irGain);
                    } else {
                        this.CalInfoLbl.Text = string.Format("{0:0.##}", this.newCalCont.SetCalVal);
                    }
                }
            });
        }

        /// <summary>
        /// Updates the cuff pressure on every event, whether or not a run is active.
        /// </summary>
        private void HandleNIBPDataEvent(object sender, NIBPDataEventArgs e) {
            Application.Current.Dispatcher.Invoke(() => {
                this.NIBPPressLbl.Text = e.NibpData.cuffPress.ToString();
            });
        }

        private void ShowCalNameInputUI(bool show) {
            if (show) {
                CalNameLbl.Visibility = CalNameTextBox.Visibility = CalNameSubmitButton.Visibility = Visibility.Visible;
            } else {
                CalNameLbl.Visibility = CalNameTextBox.Visibility = CalNameSubmitButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// No NewCalController exists yet; it is created only when a name is submitted in
        /// CalNameSubmitButton_Click.
        /// </summary>
        private void CalNewButton_Click(object sender, RoutedEventArgs e) {
            this.HideCalUI();
            this.ShowNewCalUI();
            this.NewCalStartedEvent.Invoke(this);
        }

        /// <summary>
        /// Only entries after the first can be removed: index 0 or no selection (-1) sends nothing,
        /// and the list is not refreshed here.
        /// </summary>
        private async void CalDelButton_Click(object sender, RoutedEventArgs e) {
            if (this.CalListBox.SelectedIndex > 0) {
                await this.calCont.RemoveCal(this.SelectedCalType, (string)this.CalListBox.SelectedItem);
            }
        }

        /// <summary>
        /// Runs each second on a pool thread; the decrement happens before the UI work is posted,
        /// so the label shows the count as it is when the posted work runs.
        /// </summary>
        private async void CalTimerHandler(object sender, ElapsedEventArgs e) {
            countdownSecs--;
            await this.Dispatcher.BeginInvoke(new Action(() => {
                if (this.SelectedCalType != CalType.Temp) {
                    this.CalInfoLbl.Visibility = Visibility.Visible;
                }
                CalPleaseWaitLbl.Text = string.Format("PLEASE WAIT... ({0} secs)", countdownSecs);
                // The Toco prompt appears only on point zero and only when the count is exactly
                // zero; it is modal, so the posted work waits until it is closed.
                if (this.SelectedCalType == CalType.Toco && this.calPtNum == 0 && countdownSecs == 0) {
                    MessageBox.Show("Please reset the Uterine Activity/Toco reference value on the patient monitor before proceeding.",
                        "Set Toco Reference", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Ticks keep counting below zero; the visibility test stops them from reopening
                // the value box, which would clear what the user is typing.
                if (countdownSecs <= 0 && this.CalValTextBox.Visibility != Visibility.Visible) {
                    CalPleaseWaitLbl.Visibility = CalSkipWaitBtn.Visibility = Visibility.Collapsed;
                    ShowCalValInputUI(true);
                }
            }));
        }

        private void CalSkipWaitBtn_Click(object sender, RoutedEventArgs e) {
            // Setting the count to one makes the next timer tick reach zero, as a full countdown
            // does, and open the value input.
            countdownSecs = 1;
        }

        /// <summary>
        /// Handles each NewCalController event in one of three cases: a timer left with no run,
        /// which only resets; a finished run, which saves and refreshes the list; or a point taken,
        /// which sends the point's outputs and restarts the countdown.
        /// </summary>
        private async void HandleNewCalEvent(object sender, NewCalEventArgs e) {
            bool resetUI = false;
            calPtNum = e.PtNum;
            if (this.newCalCont == null && this.calTimer != null) {
                // something has gone wrong, stop the timer, reset
                resetUI = true;
            }
            // determine when the cal process is finished
            else if (e.CalIsComplete && this.newCalCont != null) {
                resetUI = true;
                if (e.CalSetValue != -2) { // -2 = cal failure marker
                    // The new calibration's data goes out first; the list request below is sent
                    // whether the run succeeded or failed.
                    await this.commCont.SetupAndSendJSONMessage(this.newCalCont.NewCalData);
                    logger.Info("Selecting calibration Type {0}, cal name={1}", e.CalibType, this.newCalCont.NewCalData.calName);
                }
                // request cal list so that the new cal appears in the list and is selected.
                await this.commCont.SendCalListRequest(e.CalibType);
            } else {
                // The point's output values are sent twice in a row; Toco uses its own message
                // type.
                if (e.CalibType != CalType.Toco) {
                    await this.commCont.SetupAndSendJSONMessage(e.CalVitals);
                    await this.commCont.SetupAndSendJSONMessage(e.CalVitals);
                }
                else {
                    await this.commCont.SetupAndSendJSONMessage(e.CalToco);
                    await this.commCont.SetupAndSendJSONMessage(e.CalToco);
                }
                // not complete, not error, so prepare for next input cfal point
                this.countdownSecs = CalController.GetCountdownSecs(e.CalibType);
                // The countdown restarts for the next point and the value box closes;
                // CalTimerHandler reopens it once the count runs out.
                await this.Dispatcher.BeginInvoke(new Action(() => {
                    this.CalPleaseWaitLbl.Visibility = Visibility.Visible;
                    this.CalSkipWaitBtn.Visibility = Visibility.Visible;
                    CalPleaseWaitLbl.Text = "PLEASE WAIT... (" + this.countdownSecs.ToString() + " secs)";
                    this.ShowCalValInputUI(false);
                }));
            }
            // Reached on completion or in the stray-timer case; the timer is torn down before the
            // outputs are set to the fixed values below.
            if (resetUI) {
                this.calTimer.Stop();
                this.calTimer.Elapsed -= this.CalTimerHandler;
                this.calTimer.Dispose();
                if (e.CalibType !=  CalType.Toco) {
                    // For non-Toco types the event's vitals are sent again with SpO2 95, EtCO2 30
                    // and respiration rate 12.
                    var data = e.CalVitals;
                    data.spO2 = 95;
                    data.etCO2 = 30;
                    data.rr = 12;
                    await this.commCont.SetupAndSendJSONMessage(data);
                }
                else {
                    // For Toco the override value is cleared first, then the event's Toco data
                    // goes out with the fixed auto fields 75, 90 and 75, followed by an automatic
                    // fetal heart rate of 120.
                    var toco = new Toco { OverVal = 0 };
                    await this.commCont.SetupAndSendJSONMessage(toco);
                    toco = e.CalToco;
                    // statically resume the auto mode
                    toco.AutoBetDur = 75;
                    toco.AutoContrDur = 90;
                    toco.AutoMaxHt = 75;
                    await this.commCont.SetupAndSendJSONMessage(toco);
                    var fhr = new Fhr { fhrAuto = 120 }; 
                    await this.commCont.SetupAndSendJSONMessage(fhr);
                }
                await this.Dispatcher.BeginInvoke(new Action(() => {
                    // The result box appears only while a named run still exists; in the
                    // stray-timer case newCalCont is null and only ResetUI runs.
                    if (this.newCalCont != null && !String.IsNullOrEmpty(this.newCalCont.NewCalData.calName)) {
                        if (e.CalSetValue != -2) {  // -2 means cal failure
                            MessageBox.Show("Calibration " + this.newCalCont.NewCalData.calName + " details:\n " + e.Msg, "Calibration Complete", MessageBoxButton.OK);
                        } else {
                            MessageBox.Show("Unable to calibrate, please check monitoring equipment and try again (details below).\n " + e.Msg, "Calibration ERROR", MessageBoxButton.OK);
                        }
                    }
                    this.ResetUI();
                }));
            }
        }

        /// <summary>
        /// Commits the list choice through calCont and shows it as selected; any exception is
        /// logged as a warning and the label stays unchanged.
        /// </summary>
        private async void CalSelectButton_Click(object sender, RoutedEventArgs e) {
            try {
                if (this.calList.Count > 0 && !this.calList[0].Equals(UPDATING_LIST_STR)) {
                    var type = this.SelectedCalType;
                    var selItem = (string)this.CalListBox.SelectedItem;
                    // With nothing selected the first real entry is used.
                    if (selItem == null) selItem = this.calList[0];
                    logger.Info("CalSelectButton_Click {0} {1}", type.ToString(), selItem);
                    await this.calCont.SelectCal(type, selItem);
                    this.SelectedCalTextBlock.Text = selItem;
                }
            } catch (Exception ex) {
                CalControlUI.logger.Warn("CalSelectButton_Click: {0}", ex.Message);
            }
        }

        /// <summary>
        /// An empty argument keeps the cached part: after ssid "Lab" and then pass "****" the label
        /// reads "ssid: Lab  pass: ****". Runs on the dispatcher.
        /// </summary>
        private void WifiLblTextStr(string ssid, string pw) {
            Application.Current.Dispatcher.Invoke(() => {
                if (ssid != string.Empty) {
                    this.ssidStr = ssid;
                }
                if (pw != string.Empty) {
                    this.passStr = pw;
                }
                this.WifiLbl.Text = string.Format("ssid: {0}  pass: {1}", this.ssidStr, this.passStr);
            });
        }

        private string SSIDLblText { set => WifiLblTextStr(value, string.Empty); }
        /// <summary>
        /// The mask shows at most six asterisks, so 10 gives "******" and 3 gives "***"; the
        /// constructor argument only sets capacity, so the text starts empty.
        /// </summary>
        private int PassLblNumChars {
            set {
                var numAsts = (value > 6) ? 6 : value;
                var buf = new StringBuilder(value);
                for (int idx = 0; idx < numAsts; idx++) {
                    buf.Append('*');
                }
                WifiLblTextStr(string.Empty, buf.ToString());
            }
        }

        /// <summary>
        /// Shows or hides the name panel to match the checkbox state.
        /// </summary>
        private void UpdateNameCheckbox_Checked(object sender, RoutedEventArgs e) {
            NameUpdateUIVisibility(this.UpdateNameCheckbox.IsChecked.Value);
        }

        private void NameCancelBtn_Click(object sender, RoutedEventArgs e) {
            NameUpdateUIVisibility(false);
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_' only, so "Bed 4#A" becomes "Bed4A", then truncates
        /// and writes the result back to the box before sending it.
        /// </summary>
        private async void NameUpdateBtn_Click(object sender, RoutedEventArgs e) {
            try {
                var newname = this.NameTextBox.Text;
                // filter out characters
                var buf = new StringBuilder();
                foreach (char c in newname) {
                    if (char.IsLetterOrDigit(c) || c.Equals('-') || c.Equals('_')) {
                        buf.Append(c);
                    }
                }
                newname = buf.ToString();
                if (newname.Length > BLUETOOTH_CHARACTER_LIMIT) {
                    newname = newname.Substring(0, BLUETOOTH_CHARACTER_LIMIT);
                }
                this.NameTextBox.Text = newname;
                if (newname.Length > 0) {
                    VitalsBridgeName vbName = new VitalsBridgeName {
                        name = newname
                    };
                    await this.commCont.SetupAndSendJSONMessage(vbName);
                }
                // The label shows "(Updating...)" and the panel closes even when the filtered name
                // came out empty and nothing was sent.
                this.NameLbl.Text = "(Updating...)";
                this.NameUpdateUIVisibility(false);
            } catch (Exception ex) {
                CalControlUI.logger.Warn("NameUpdateBtn_Click: {0}", ex.Message);
                this.NameUpdateUIVisibility(false);
            }
        }

        private void UpdateWifiCheckbox_Checked(object sender, RoutedEventArgs e) {
            WifiCredUpdateUIVisibility(this.UpdateWifiCheckbox.IsChecked.Value);
        }

        private void WifiCredCancelBtn_Click(object sender, RoutedEventArgs e) {
            WifiCredUpdateUIVisibility(false);
        }

        /// <summary>
        /// An empty SSID sends nothing and leaves the panel open; an empty password is allowed. The
        /// log records the password length, not its text.
        /// </summary>
        private async void WifiCredUpdateBtn_Click(object sender, RoutedEventArgs e) {
            try {
                var passText = string.Empty;
                if (this.PassTextBox.Text.Length > 0) {
                    passText = this.PassTextBox.Text;
                }
                if (this.SSIDTextBox.Text.Length > 0) {
                    // The constructor selects the first country entry, so a code is present unless
                    // the combo box has no items.
                    var countryCode = (string)this.WifiCountryCB.SelectedValue;
                    await this.commCont.SetupAndSendJSONMessage(new WifiCredentials {
                        ssid = this.SSIDTextBox.Text, password = passText, country = countryCode
                    });
                    logger.Info("Sent request to change VitalsBridge Wifi to SSID = {0}, password length = {1}, country code = {2}",
                        this.SSIDTextBox.Text, passText.Length, countryCode);
                    this.WifiLbl.Text = "(Updating...)";
                    WifiCredUpdateUIVisibility(false);
                }
            } catch (Exception ex) {
                CalControlUI.logger.Warn("WifiCredUpdateBtn_Click: {0}", ex.Message);
                WifiCredUpdateUIVisibility(false);
            }
        }

        /// <summary>
        /// Shows only the type buttons the model supports and, for Is100orUnknown models, disables
        /// Wi-Fi updates; each update unchecks CO2 and Toco and checks SpO2.
        /// </summary>
        private void HandleModelConfigEvent(object sender, ModelConfigEventArgs e) {
            Application.Current.Dispatcher.Invoke(() => {
                this.CO2RadioBtn.Visibility = (e.Config.CO2) ? Visibility.Visible : Visibility.Collapsed;
                this.TempRadioBtn.Visibility = (e.Config.HasTemperature) ? Visibility.Visible : Visibility.Collapsed;
                this.TocoRadioBtn.Visibility = (e.Config.IsFM) ? Visibility.Visible : Visibility.Collapsed;
                if (e.Config.Is100orUnknown) {
                    this.WifiCredUpdateUIVisibility(false);
                    this.WifiLbl.Text = "Not Available";
                    this.UpdateWifiCheckbox.IsEnabled = false;
                }
                this.CO2RadioBtn.IsChecked = this.TocoRadioBtn.IsChecked = false;
                this.SpO2RadioBtn.IsChecked = true;
            });
        }

        /// <summary>
        /// Only whole numbers are accepted: "97.5" or empty text is ignored without a message, and
        /// nothing happens without an active run.
        /// </summary>
        private void CalValSubmitButton_Click(object sender, RoutedEventArgs e) {
            if (int.TryParse(this.CalValTextBox.Text, out int val)) {
                if (this.newCalCont != null) {
                    this.newCalCont.AddCalPoint(val);
                }
            }
        }

        /// <summary>
        /// Return in the value box does the same as the submit button.
        /// </summary>
        private void CalValTextBox_KeyUp(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return && int.TryParse(this.CalValTextBox.Text, out int val)) {
                if (this.newCalCont != null) {
                    this.newCalCont.AddCalPoint(val);
                }
            }
        }

        /// <summary>
        /// An empty name does nothing. Any earlier controller is unhooked before the new one
        /// replaces it, so only one run reports to HandleNewCalEvent.
        /// </summary>
        private async void CalNameSubmitButton_Click(object sender, RoutedEventArgs e) {
            string name = this.CalNameTextBox.Text;
            if (name.Length > 0) {
                // create new calibration controller
                if (this.newCalCont != null) {
                    this.newCalCont.NewCalEvent -= this.HandleNewCalEvent;
                }
                this.newCalCont = new NewCalController(name, this.SelectedCalType);
                this.newCalCont.NewCalEvent += this.HandleNewCalEvent;
                this.newCalCont.Start();
                // When SpO2 gains can be adjusted, a reset request goes out at the start of an
                // SpO2 run.
                if (VitalsBridgeProperties.SpO2GainsAreAdjustable && this.SelectedCalType == CalType.SpO2) {
                    // initial SpO2 gain
                    await commCont?.SetupAndSendJSONMessage(new ResetSpO2Request() { });
                    logger.Info("Sent request to reset SpO2");
                }
                // Point number and countdown are reset before the timer starts, so the first tick
                // counts down from this type's full value.
                this.calPtNum = 0;
                // setup countdown timer to retrieve sensor values
                this.countdownSecs = CalController.GetCountdownSecs(this.SelectedCalType);

                this.CalNameTextBox.Text = string.Empty;
                this.CalPleaseWaitLbl.Visibility = Visibility.Visible;
                this.CalPleaseWaitLbl.Text = string.Format("PLEASE WAIT... ({0} secs)", this.countdownSecs);
                // A new timer is made for each run; HideNewCalUI, cancel and completion stop and
                // dispose it.
                this.calTimer = new Timer(1000);
                this.calTimer.Elapsed += this.CalTimerHandler;
                this.calTimer.Start();
                ShowCalNameInputUI(false);
                ShowCalValInputUI(false);
            }
        }


        /// <summary>
        /// Tears down timer and controller as HideNewCalUI does, then resets the panel; nothing is
        /// sent to the unit.
        /// </summary>
        private void CalCancelButton_Click(object sender, RoutedEventArgs e) {
            if (calTimer != null) {
                this.calTimer.Stop();
                this.calTimer.Elapsed -= this.CalTimerHandler;
                this.calTimer.Dispose();
            }
            if (this.newCalCont != null) {
                this.newCalCont.NewCalEvent -= this.HandleNewCalEvent;
                this.newCalCont = null;
            }
            ResetUI();
        }

        /// <summary>
        /// One checkbox drives both the battery and JSON logging flags.
        /// </summary>
        private async void IoTLogCB_Click(object sender, RoutedEventArgs e) {
            LogIoT config = new LogIoT();
            config.batteryLogging = config.jsonLogging = this.IoTLogCB.IsChecked.Value;
            await this.commCont.SetupAndSendJSONMessage(config);
        }

        private async void ECGScaleButton_Click(object sender, RoutedEventArgs e) {
            // Only whole numbers are sent; any other text does nothing and logs nothing.
            if (int.TryParse(this.ECGSScaleTextBox.Text, out int val)) {
                await this.commCont.SetupAndSendJSONMessage(new ECGScaleOffset { scale = val });
            }
        }

        /// <summary>
        /// Accepts offsets strictly between -5.0 and 5.0: 4.9 is sent, 5.0 is only logged, and text
        /// that does not parse is logged too.
        /// </summary>
        private async void TempOffsetButton_Click(object sender, RoutedEventArgs e) {
            if (double.TryParse(this.TOffsetTextBox.Text, out double offset)) {
                // your sanity check/validation
                if (offset > -5.0 && offset < 5.0) {
                    TempProbeOffset offsetMsg = new TempProbeOffset {
                        offset = offset
                    };
                    await this.commCont.SetupAndSendJSONMessage(offsetMsg);
                }
                else {
                    logger.Warn("Temp probe offset value {0:0.0} out of range and not sent to VB.", offset);
                }
            }
            else {
                logger.Warn("Temp probe offset value " + this.TOffsetTextBox.Text + " invalid and not sent to VB.");
            }
        }

        /// <summary>
        /// Hidden keeps the space of the scale controls in the layout; CfgTempCB_Checked does the
        /// same for the offset controls.
        /// </summary>
        private void CfgECGScaleCheckbox_Checked(object sender, RoutedEventArgs e) {
            if (this.CfgECGScaleCB.IsChecked.Value) {
                this.ECGScaleButton.Visibility = ECGScaleLbl.Visibility = ECGSScaleTextBox.Visibility = Visibility.Visible;
            } else {
                this.ECGScaleButton.Visibility = ECGScaleLbl.Visibility = ECGSScaleTextBox.Visibility = Visibility.Hidden;
            }
        }

        private void CfgTempCB_Checked(object sender, RoutedEventArgs e) {
            if (this.CfgTempCB.IsChecked.Value) {
                this.TOffsetButton.Visibility = TOffsetLbl.Visibility = TOffsetTextBox.Visibility = Visibility.Visible;
            } else {
                this.TOffsetButton.Visibility = TOffsetLbl.Visibility = TOffsetTextBox.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// The setting is written only when it changes, but the force-off type is sent whenever a
        /// CommController exists; before StartCalController only the setting is updated.
        /// </summary>
        private async void ECGOffAltCB_Click(object sender, RoutedEventArgs e) {
            // update the setting if different
            if (Settings.UseAsystoleForECGOff != this.ECGOffAltCB.IsChecked.Value) {
                Settings.UseAsystoleForECGOff = this.ECGOffAltCB.IsChecked.Value;
            }
            // send new type to VB if necessary
            if (this.commCont != null) {
                ECGScaleOffset payload = new ECGScaleOffset();
                if (Settings.UseAsystoleForECGOff) {
                    payload.forceOffType = (int)ECGForceOffType.Asystole;
                } else {
                    payload.forceOffType = (int)ECGForceOffType.SourceOff;
                }
                logger.Info("Sending ECG force off type {0}", payload.forceOffType);
                await this.commCont.SetupAndSendJSONMessage(payload);
            }
        }
    }
}
