namespace VitalsBridgeConnector
{
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using VitalsBridge3.VitalsBridgeCommon;

    /// <summary>
    /// Interaction logic for SavedStatesUI.xaml
    /// </summary>
    public partial class SavedStatesUI : UserControl
    {
        /// <summary>
        /// Logger instance
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds reference to controls that get enables or 
        /// disabled during SpO2 Override.
        /// </summary>
        private readonly UIElement[] spO2UI;

        /// <summary>
        /// Holds reference to controls that get enables or 
        /// disabled during ECG Override.
        /// </summary>
        private readonly UIElement[] ecgUI;

        /// <summary>
        /// Holds reference to controls that get enables or 
        /// disabled during CO2 Override.
        /// </summary>
        private readonly UIElement[] co2UI;

        /// <summary>
        /// Holds reference to controls that get enables or 
        /// disabled during ABP Zero.
        /// </summary>
        private readonly UIElement[] bpUI;

        /// <summary>
        /// Holds reference to controls that get enables or 
        /// disabled during PAP Zero.
        /// </summary>
        private readonly UIElement[] papUI;

        /// <summary>
        /// Holds reference to controls that get enables or 
        /// disabled during CVP Zero.
        /// </summary>
        private readonly UIElement[] cvpUI;

        /// <summary>
        /// Holds reference to controls that get enables or 
        /// disabled during ICP Zero.
        /// </summary>
        private readonly UIElement[] icpUI;

        /// <summary>
        /// Holds reference to controls that get enables or 
        /// disabled during FM Override.
        /// </summary>
        private readonly UIElement[] FmUI;

        /// <summary>
        /// Holds reference to T1 Temp controls that can be enabled or 
        /// disabled in current model.
        /// </summary>
        private readonly UIElement[] t1UI;

        /// <summary>
        /// Holds reference to T2 Temp controls that can be enabled or 
        /// disabled in current model.
        /// </summary>
        private readonly UIElement[] t2UI;

        /// <summary>
        /// Holds reference to Saved States List box elements.
        /// </summary>
        private readonly UIElement[] savedStatesListUI;

        /// <summary>
        /// Holds reference for UP and DOWN arrow buttons
        /// </summary>
        private readonly UIElement[] savedStatesMoveUI;

        /// <summary>
        /// Placeholder entry shown while the saved states list is being updated.
        /// </summary>
        private const string UPDATING_LIST_STR = "Updating list...";

        /// <summary>
        /// Holds reference to the saved states controller instance.
        /// </summary>
        private SavedStatesController savedStatesCont;

        /// <summary>
        /// Holds reference to the vital controller instance
        /// to get vital signs.
        /// </summary>
        private ManualVitalsController vbCont;

        /// <summary>
        /// Holds reference to the model configuration controller instance.
        /// </summary>
        private ModelConfigControllerClient modelCfgCont;

        /// <summary>
        /// Holds the list of saved state names.
        /// </summary>
        private readonly ObservableCollection<string> savedStatesList = 
            new ObservableCollection<string>();

        /// <summary>
        /// Constructor for the user control.
        /// Loads controls and subscribes to model
        /// configuration updates.
        /// </summary>
        public SavedStatesUI()
        {
            // The constructor fills the element groups right after InitializeComponent, because
            // the named controls are null before it runs. The groups are used later to show or
            // hide whole rows at once.
            this.InitializeComponent();
            // The list box shows this collection directly. Every Clear, Add and Move on it updates
            // the visible list with no further refresh call.
            this.SavedStateListBox.ItemsSource = this.savedStatesList;
            this.spO2UI = new UIElement[] { this.spO2Lbl, this.spO2StatusLbl, this.spO2ValLbl };
            this.ecgUI = new UIElement[] { this.ecgStatusLbl, this.ecgRhythmLbl, this.ecgLbl };
            this.co2UI = new UIElement[] { this.etCO2Lbl, this.etCO2ValLbl, this.co2StatusLbl };
            this.bpUI = new UIElement[] { this.bpLbl, this.bpValLbl };
            this.papUI = new UIElement[] { this.papLbl, this.papStatusLbl, this.papValLbl, this.pcwpLbl, this.pcwpStatusLbl, this.pcwpValLbl };
            this.cvpUI = new UIElement[] { this.cvpLbl, this.cvpStatusLbl, this.cvpValLbl };
            this.icpUI = new UIElement[] { this.icpLbl, this.icpStatusLbl, this.icpValLbl };
            this.t1UI = new UIElement[] { this.temp1Lbl, this.temp1StatusLbl, this.temp1ValLbl };
            this.t2UI = new UIElement[] { this.temp2Lbl, this.temp2StatusLbl, this.temp2ValLbl };
            this.FmUI = new UIElement[] { this.tocoLbl, this.tocoValLbl, this.fhrLbl, this.fhrValLbl };
            this.savedStatesListUI = new UIElement[]
             { this.SavedStateListBox, 
                this.selectListBoxLbl, 
                this.selectBtn, 
                this.removeBtn, 
                this.cancelBtn,
                this.transLbl,
                this.transSecsText
             };
            this.savedStatesMoveUI = new UIElement[]
             { this.moveUpBtn,
               this.moveDownBtn
             };
            this.modelCfgCont = ModelConfigControllerClient.Instance;
            // The panel subscribes to the shared model configuration instance, so rows for
            // unsupported parameters are collapsed each time a configuration arrives.
            this.modelCfgCont.ModelConfigUpdatedEvent += this.HandleModelConfigEvent;
        }

        /// <summary>
        /// Destructor to unsubscribe events.
        /// </summary>
        ~SavedStatesUI()
        {
            if (this.modelCfgCont != null)
            {
                this.modelCfgCont.ModelConfigUpdatedEvent -= this.HandleModelConfigEvent;
            }
        }

        /// <summary>
        /// Called to start the saved states controller and display
        /// the current vitals.
        /// </summary>
        /// <param name="vitalsController">The vitals controller reference.</param>
        /// <param name="commCont">The communication controller reference.</param>
        internal void StartSavedStatesController(ManualVitalsController vitalsController, CommController commCont)
        {
            // A second start replaces the earlier controller. Its handlers are detached before it
            // is disposed so it can no longer update this panel.
            if (this.savedStatesCont != null)
            {
                this.savedStatesCont.SavedStatesListUIUpdateEvent -= this.SavedStatesCont_SavedStatesUIUpdateEvent;
                this.savedStatesCont.SavedStateTransitionUIUpdateEvent -= this.SavedStatesCont_SavedStateTransitionUIUpdateEvent;
                this.savedStatesCont.Dispose();
                this.savedStatesCont = null;
            }

            this.savedStatesCont = new SavedStatesController(vitalsController, commCont);
            // The handlers are attached after Start, so list or transition events raised during
            // Start itself do not reach this panel.
            this.savedStatesCont.Start(false, false);
            this.savedStatesCont.SavedStatesListUIUpdateEvent += this.SavedStatesCont_SavedStatesUIUpdateEvent;
            this.savedStatesCont.SavedStateTransitionUIUpdateEvent += this.SavedStatesCont_SavedStateTransitionUIUpdateEvent;
            this.vbCont = vitalsController;
            // The preview first shows the live vitals, so the panel shows the current state until
            // a saved state is chosen.
            this.PopulateSavedStateUI(this.vbCont.CurrVitals);
            this.PopulateSavedStateUI(this.vbCont.CurrFhr);
            this.PopulateSavedStateUI(this.vbCont.CurrToco);
            // Only the CO2 shape is known for the live state, so a capnograph is built to carry
            // it.
            var c = new Capnograph
            {
                co2Shape = vitalsController.CurrCO2Shape
            };
            
            // The overrides are shown before the capnograph, so the shape name replaces an empty
            // CO2 status but not an override that turns CO2 off.
            this.PopulateSavedStateUI(this.vbCont.CurrOverrides);
            this.PopulateSavedStateUI(c);
            this.PopulateSavedStateUI(this.vbCont.CurrECG);
            // At start no saved state is selected, whatever the live vitals are.
            this.savedStateLbl.Text = "none";
        }

        /// <summary>
        /// Event handler for when a saved state is being transitioned
        /// and the UI is to be updated.
        /// </summary>
        /// <param name="sender">Object who initiated the event (savedStatesController).</param>
        /// <param name="e">Information about the current transition state.</param>
        private void SavedStatesCont_SavedStateTransitionUIUpdateEvent(
            object sender, 
            SavedStateTransitionArgs e)
        {
            // Null states are ignored, so the preview keeps its last values.
            var nextState = e.CurrentState;
            if (nextState != null)
            {
                // The controller may raise this event off the UI thread, so updates go through the
                // dispatcher. Invoke is synchronous and blocks the caller until the labels are
                // set.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.PopulateSavedStateUI(nextState.vitalsData);
                    // The overrides are shown before the capnograph here. The capnograph call
                    // reads the CO2 status text set here, so a shape is only shown when CO2 is not
                    // overridden OFF.
                    this.PopulateSavedStateUI(nextState.vitalsOverride);
                    this.PopulateSavedStateUI(nextState.capno);
                    this.PopulateSavedStateUI(nextState.ecg);
                    this.PopulateSavedStateUI(nextState.fhr);
                    this.PopulateSavedStateUI(nextState.toco);
                    // A negative percentage means no transition is running, so only the name is
                    // shown. With 40 the label reads "Name (40)% transitioned".
                    if (e.PercTransitioned >= 0)
                    {
                        this.savedStateLbl.Text = 
                            $"{nextState.name} ({e.PercTransitioned})% transitioned";
                    }
                    else
                    {
                        this.savedStateLbl.Text = nextState.name;
                    }
                });
            }
        }

        /// <summary>
        /// Stops the Saved States Controller.
        /// </summary>
        internal void StopSavedStatesController()
        {
            // Dispose can throw. The exception is logged and not rethrown, so shutdown continues.
            // If it throws, the field keeps the old controller.
            try
            {
                this.savedStatesCont?.Dispose();
                this.savedStatesCont = null;
            }
            catch (Exception ex)
            {
                logger.Warn("StopSavedStatesController() Exception {0}", ex.Message);
            }
        }

        /// <summary>
        /// Sets show or no to visibility for all passed in UI elements.
        /// </summary>
        /// <param name="ui">List of controls to show or not based upon enable flag. </param>
        /// <param name="show">Whether to show or not show UI controls.</param>
        private void ShowUI(UIElement[] ui, bool show)
        {
            // Hidden rows are collapsed, not made invisible, so the grid closes the gap they
            // leave.
            foreach (var i in ui)
            {
                if (show)
                {
                    i.Visibility = Visibility.Visible;
                }
                else
                {
                    i.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Handles event from the ModelConfiguration Controller.
        /// Show or not show UI controls based upon model features.
        /// </summary>
        /// <param name="sender">The model config controller that raised the event.</param>
        /// <param name="e">The information for the model configuration event.</param>
        private void HandleModelConfigEvent(object sender, ModelConfigEventArgs e)
        {
            // An event with no configuration leaves the current visibility unchanged.
            if (e.Config != null)
            {
                var m = e.Config;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.ShowUI(this.ecgUI, m.ECG);
                    this.ShowUI(this.spO2UI, m.SpO2);
                    this.ShowUI(this.t1UI, m.T1);
                    this.ShowUI(this.t2UI, m.T2);
                    // On a model with only a second temperature channel, that row is relabelled
                    // without the channel number.
                    if (!m.T1)
                    {
                        this.temp2Lbl.Text = "Temp. (deg C / deg F):";
                    }

                    this.ShowUI(this.co2UI, m.CO2);
                    this.ShowUI(this.bpUI, m.HasBP);
                    this.ShowUI(this.FmUI, m.IsFM);
                    this.ShowUI(this.cvpUI, m.CVP);
                    this.ShowUI(this.papUI, m.PAP);
                    this.ShowUI(this.icpUI, m.ICP);
                });
            }
        }

        /// <summary>
        /// Event handler for SavedStatesListUIUpdateEvent.
        /// Updates the SavedStateListBox with a new list of saved states.
        /// </summary>
        /// <param name="sender">Saved states controller.</param>
        /// <param name="e">Event arguments describing the add or remove saved state action.</param>
        private void SavedStatesCont_SavedStatesUIUpdateEvent(object sender, SavedStateListEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The list is rebuilt in full from the event, so its order always follows the
                // controller's order.
                this.savedStatesList.Clear();
                logger.Info("Updating Saved States UI List");
                foreach (var sss in e.SavedStates)
                {
                    this.savedStatesList.Add(sss.name);
                }

                // Opening the list is disabled while it is empty or when its first entry is the
                // placeholder text.
                this.savedStateSelectBtn.IsEnabled 
                    = this.savedStatesList.Count > 0 
                    && !this.savedStatesList[0].Equals(UPDATING_LIST_STR);
            });
        }

        /// <summary>
        /// Adds a saved state to the saved states controller.
        /// </summary>
        /// <param name="savedStateToAdd">
        /// The saved state to add.
        /// </param>
        internal async Task AddSavedState(SavedState savedStateToAdd)
        {
            if (savedStateToAdd != null)
            {
                if (await this.savedStatesCont.TryAdd(savedStateToAdd))
                {
                    logger.Info("Added saved state {0} to list", savedStateToAdd.index);
                }
                else
                {
                    logger.Warn("Unable to add saved state {0} to list", savedStateToAdd.index);
                }
            }
            else
            {
                logger.Warn("Unable to add saved state (null value encountered)");
            }
        }

        /// <summary>
        /// Hides the saved states list UI, shows the select button
        /// and re-populates the UI with the current state.
        /// </summary>
        internal void ResetUI()
        {
            // This can be called from any thread, so all the work goes through the dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                SetUIVisibility(this.savedStatesListUI, Visibility.Collapsed);
                SetUIVisibility(this.savedStatesMoveUI, Visibility.Collapsed);

                this.selectBtn.IsEnabled = false;
                this.savedStateSelectBtn.Visibility = Visibility.Visible;
                // Clearing the selection raises SelectionChanged with index -1. That handler
                // ignores it, so the preview is not redrawn with a saved state.
                if (this.SavedStateListBox.SelectedIndex >= 0)
                {
                    this.SavedStateListBox.SelectedIndex = -1;
                }

                this.selectBtn.IsEnabled = this.removeBtn.IsEnabled = this.moveDownBtn.IsEnabled = this.moveUpBtn.IsEnabled = false;

                // re-populate UI with current state
                this.PopulateSavedStateUI(this.vbCont.CurrVitals);
                this.PopulateSavedStateUI(this.vbCont.CurrFhr);
                this.PopulateSavedStateUI(this.vbCont.CurrToco);
                var capno = new Capnograph
                {
                    co2Shape = this.vbCont.CurrCO2Shape
                };
                this.PopulateSavedStateUI(this.vbCont.CurrOverrides);
                this.PopulateSavedStateUI(capno);
                this.PopulateSavedStateUI(this.vbCont.CurrECG);
                // The live state is wrapped in a SavedState so it can be compared with the
                // selected saved state.
                var curr_ss = new SavedState()
                {
                    name = "(none)",
                    capno = capno,
                    ecg = this.vbCont.CurrECG,
                    fhr = this.vbCont.CurrFhr,
                    toco = this.vbCont.CurrToco,
                    vitalsData = this.vbCont.CurrVitals,
                    vitalsOverride = this.vbCont.CurrOverrides
                };
                // PeekSavedState is only used to read the selected state here. The comparison
                // below decides whether the selection is kept.
                var selectedSavedState = this.savedStatesCont.PeekSavedState(this.savedStatesCont.SelectedSavedStateName);
                
                // we want a comparison between current vitals and
                // potential selected saved state vitals and overrides
                // EXCLUDING the name/description of those the saved state.

                if (selectedSavedState != null)
                {
                    // The name and description are copied over so that the comparison only checks
                    // vital values.
                    curr_ss.name = selectedSavedState.name;
                    curr_ss.description = selectedSavedState.description;
                }

                // name and description are now the same, so compare all values
                if (selectedSavedState != null && 
                    SavedState.DefaultComparer.Equals(
                        selectedSavedState, 
                        curr_ss))
                {
                    this.savedStateLbl.Text = this.savedStatesCont.SelectedSavedStateName;
                }
                else
                {
                    // When the live values no longer match the selected state, the controller's
                    // selection is replaced by the live state under the name "(none)".
                    curr_ss.name = "(none)";
                    curr_ss.description = string.Empty;
                    this.savedStateLbl.Text = curr_ss.name;
                    this.savedStatesCont.ResetSelection(curr_ss);
                }
            });
        }

        /// <summary>
        /// Sets UI element visibility. Used for easy reset of the user interface.
        /// </summary>
        /// <param name="uie">The UI element array.</param>
        /// <param name="vis">The visibility mode, hidden or visible.</param>
        private static void SetUIVisibility(UIElement[] uie, Visibility vis)
        {
            foreach (var u in uie)
            {
                u.Visibility = vis;
            }
        }

        /// <summary>
        /// Selects the indexed saved state and sets current vitals, waveform and overrides
        /// to the data contained within.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The information about the event.</param>
        private async void SelectBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // selecting state from one of the stored items in controller
                if (this.savedStatesList.Count > 0 
                    && !this.savedStatesList[0].Equals(UPDATING_LIST_STR) 
                    && this.SavedStateListBox.SelectedIndex >= 0 
                    && this.SavedStateListBox.SelectedIndex < this.savedStatesList.Count)
                {
                    var itemStr = (string)this.SavedStateListBox.SelectedItem;
                    // If no item is selected, the first entry is used for the label and log text
                    // only. The controller still receives SelectedIndex.
                    if (itemStr == null)
                    {
                        itemStr = this.savedStatesList[0];
                    }

                    logger.Info("SavedSatesUI SelectButton Click {0}", itemStr);
                    // apply transition speed
                    if (int.TryParse(this.transSecsText.Text, out int transValue)
                        && transValue > 0)
                    {
                        // The controller is given the list index, not the name. This depends on
                        // the list order matching the controller's order, which the full rebuild
                        // in the list update handler keeps.
                        if (await this.savedStatesCont.Select(this.SavedStateListBox.SelectedIndex, transValue))
                        {
                            this.savedStateLbl.Text = itemStr;
                            SetUIVisibility(this.savedStatesMoveUI, Visibility.Collapsed);
                            SetUIVisibility(this.savedStatesListUI, Visibility.Collapsed);
                            this.savedStateSelectBtn.Visibility = Visibility.Visible;
                            // After a successful select the transition box goes back to 0, so the
                            // next select does not reuse the old time.
                            this.transSecsText.Text = "0";
                        }
                        else
                        {
                            MessageBox.Show($"Cannot select {itemStr}, item not found in list.", "Warning");
                            // A failed select clears the selection so the button is not pressed
                            // again for the same entry.
                            this.SavedStateListBox.SelectedItem = null;
                        }
                    }
                    else
                    {
                        if (await this.savedStatesCont.Select(this.SavedStateListBox.SelectedIndex, 0))
                        {
                            this.savedStateLbl.Text = itemStr;
                            SetUIVisibility(this.savedStatesMoveUI, Visibility.Collapsed);
                            SetUIVisibility(this.savedStatesListUI, Visibility.Collapsed);
                            this.savedStateSelectBtn.Visibility = Visibility.Visible;
                            this.transSecsText.Text = "0";
                        }
                        else
                        {
                            MessageBox.Show($"Cannot select {itemStr}, item not found in list.", "Warning");
                            this.SavedStateListBox.SelectedItem = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("SelectBtn_Click: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Event handler for when the selection is changed. Displays the
        /// vitals of the selected state.
        /// </summary>
        /// <param name="sender">The control that referenced the event.</param>
        /// <param name="e">The event that triggered this callback.</param>
        private void SavedStateListBox_SelectionChanged(
            object sender, 
            SelectionChangedEventArgs e)
        {
            // Index -1 comes from programmatic clears, and in that case nothing is changed.
            if (this.SavedStateListBox.SelectedIndex >= 0)
            {
                SetUIVisibility(this.savedStatesMoveUI, Visibility.Visible);
                // Reordering needs at least two entries. The range checks in the move handlers
                // stop moves past either end.
                if (this.savedStatesList.Count > 1)
                {
                    this.moveUpBtn.IsEnabled = this.moveDownBtn.IsEnabled = true;
                }

                if (this.savedStatesList.Count > 0)
                {
                    this.selectBtn.IsEnabled = this.removeBtn.IsEnabled = true;
                }

                var itemStr = (string)this.SavedStateListBox.SelectedItem;
                // The preview looks the state up by name, so entries with the same name all
                // preview the first match.
                var selectedState = this.savedStatesCont.PeekSavedState(itemStr);
                if (selectedState != null)
                {
                    this.PopulateSavedStateUI(selectedState.vitalsData);
                    this.PopulateSavedStateUI(selectedState.vitalsOverride);
                    this.PopulateSavedStateUI(selectedState.capno);
                    this.PopulateSavedStateUI(selectedState.ecg);
                    this.PopulateSavedStateUI(selectedState.fhr);
                    this.PopulateSavedStateUI(selectedState.toco);
                    // "(pending)" marks a state that is only previewed and not yet sent.
                    this.savedStateLbl.Text = selectedState.name + " (pending)";
                }
            }
        }
        /// <summary>
        /// Event to cancel when associated button triggers callback.
        /// </summary>
        /// <param name="sender">The control that references the event.</param>
        /// <param name="e">The event that triggered this calback.</param>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.ResetUI();
        }

        /// <summary>
        /// Even handler for when the saved state select button is clicked.
        /// </summary>
        /// <param name="sender">The control that references the event.</param>
        /// <param name="e">The event that triggered this callback.</param>
        private void SavedStateSelectBtn_Click(object sender, RoutedEventArgs e)
        {
            // The Up and Down buttons are only shown when there is something to reorder.
            if (this.savedStatesList.Count > 1)
            {
                SetUIVisibility(this.savedStatesMoveUI, Visibility.Visible);
            }

            SetUIVisibility(this.savedStatesListUI, Visibility.Visible);
            this.savedStateSelectBtn.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Event handler to move the item up by one place.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MoveUpBtn_Click(object sender, RoutedEventArgs e)
        {
            // Index 0 cannot move up. The local list is moved only after the controller has moved
            // its entry, so both keep the same order.
            if (this.SavedStateListBox.SelectedIndex > 0 
                && this.SavedStateListBox.SelectedIndex < this.savedStatesList.Count
                && this.savedStatesCont != null 
                && this.savedStatesCont.TryMoveUpInList(this.SavedStateListBox.SelectedIndex))
            {
                this.savedStatesList.Move(this.SavedStateListBox.SelectedIndex, this.SavedStateListBox.SelectedIndex - 1);
            }
        }

        /// <summary>
        /// Event handler to move the item down by one place.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MoveDownBtn_Click(object sender, RoutedEventArgs e)
        {
            // The last index cannot move down, because the bound is Count - 1.
            if (this.SavedStateListBox.SelectedIndex >= 0 
                && this.SavedStateListBox.SelectedIndex < this.savedStatesList.Count -1
                && this.savedStatesCont != null
                && this.savedStatesCont.TryMoveDownInList(this.SavedStateListBox.SelectedIndex))
            {
                this.savedStatesList.Move(this.SavedStateListBox.SelectedIndex, this.SavedStateListBox.SelectedIndex + 1);
            }
        }

        /// <summary>
        /// Event to remove when associated button triggers callback.
        /// </summary>
        /// <param name="sender">The control that references the event.</param>
        /// <param name="e">The event that triggered this calback.</param>
        private async void RemoveBtn_Click(object sender, RoutedEventArgs e)
        {
            var index = this.SavedStateListBox.SelectedIndex;
            if (index >= 0 && index < this.savedStatesList.Count)
            {
                // The list box is not changed here. The entry disappears when the controller
                // raises its list update event.
                if (await this.savedStatesCont.TryRemove(index))
                {
                    logger.Info("Saved state at index {0} removed", index);
                }
                else
                {
                    logger.Warn("Unable to remove saved state at index {0}", index);
                }
            }

            // The selection is cleared even if the remove fails, so a stale index is not reused.
            this.SavedStateListBox.SelectedIndex = -1;
        }

        /// <summary>
        /// Gets the item override text.
        /// </summary>
        /// <param name="v">Override to get text for.</param>
        /// <returns>Value as a string.</returns>
        private string GetOverrideText(VitalsOverrideType v)
        {
            if (v.Equals(VitalsOverrideType.On))
            {
                return "(overridden on)";
            }

            if (v.Equals(VitalsOverrideType.Off))
            {
                return "(overridden OFF)";
            }

            // Any override value other than On or Off, such as no override, shows nothing.
            return string.Empty;
        }

        /// <summary>
        /// Returns the zeroed text.
        /// </summary>
        /// <param name="v">Value to get status text on.</param>
        /// <returns>Text string.</returns>
        private string GetZeroText(IBPZeroStateType v)
        {
            // Only the Zeroing state gives a marker. Every other zero state shows nothing.
            if (v.Equals(IBPZeroStateType.Zeroing))
            {
                return "(Zeroed)";
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts temperature from degC to degF
        /// </summary>
        /// <param name="degC">Temperature to convert.</param>
        /// <returns>Corresponding temperature in degF.</returns>
        private static double GetDegF(double degC)
        {
            // Example: 37.0 °C gives 37.0 * 9 / 5 + 32 = 98.6 °F.
            return (degC * 9.0 / 5.0) + 32;
        }

        /// <summary>
        /// Gets the label string for BP.
        /// </summary>
        /// <param name="sys">Systolic value.</param>
        /// <param name="dia">Diastolic value.</param>
        /// <param name="mean">Mean value.</param>
        /// <returns>String containing the label.</returns>
        private static string getBPLabel(int sys, int dia, int mean)
        {
            string meanStr = string.Empty;
            // A negative value means the parameter is absent. With mean -1 the mean part is left
            // out.
            if (mean >= 0)
            {
                meanStr = $"  ({mean})";
            }

            // Example: 120, 80, 93 gives "120/80  (93)". A negative systolic or diastolic value
            // gives an empty label, even when the mean is valid.
            if (sys >= 0 && dia >= 0)
            {
                return $"{sys}/{dia}{meanStr}";
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the label string for temperature.
        /// </summary>
        /// <param name="temp">Temp in degrees C.</param>
        /// <returns>String containing the label.</returns>
        private static string getTempLbl(double temp)
        {
            // A negative temperature counts as not set. Temperatures below 0 °C are therefore
            // shown as blank.
            if (temp >= 0)
            {
                // Example: 37 gives "37.0  (98.6)".
                return $"{temp:0.0}  ({GetDegF(temp):0.0})";
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the display string for a numnber.
        /// </summary>
        /// <param name="v">Value to set the label for.</param>
        /// <returns>String containing the value label.</returns>
        private static string getLbl(int v)
        {
            // Negative numbers are treated as not set and show as blank. Zero is shown.
            if (v >= 0)
            {
                return v.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Displays vitals on the saved state UI.
        /// </summary>
        /// <param name="v">Vitals to display.</param>
        private void PopulateSavedStateUI(VitalsData v)
        {
            this.hrValLbl.Text = getLbl(v.hr);
            this.rrValLbl.Text = getLbl(v.rr);
            this.spO2ValLbl.Text = getLbl(v.spO2);
            this.etCO2ValLbl.Text = getLbl(v.etCO2);
            this.temp1ValLbl.Text = getTempLbl(v.t1);
            this.temp2ValLbl.Text = getTempLbl(v.t2);
            this.bpValLbl.Text = getBPLabel(v.sbp, v.dbp, v.mbp);
            // CVP is a double and is rounded for display. Math.Round uses banker's rounding, so
            // 6.5 shows as 6 and 7.5 shows as 8.
            this.cvpValLbl.Text = getLbl((int)Math.Round(v.CVP, 0));
            this.papValLbl.Text = getBPLabel(v.sPAP, v.dPAP, v.mPAP);
            this.pcwpValLbl.Text = getLbl(v.PCWP);
            this.icpValLbl.Text = getLbl(v.AUXP);
        }

        /// <summary>
        /// Shows vital overrides.
        /// </summary>
        /// <param name="vo">Overrides to display.</param>
        private void PopulateSavedStateUI(VitalsOverride vo)
        {
            this.ecgStatusLbl.Text = this.GetOverrideText(vo.ecgOverride);
            this.co2StatusLbl.Text = this.GetOverrideText(vo.co2Override);
            this.spO2StatusLbl.Text = this.GetOverrideText(vo.spo2Override);
            // The battery-low label follows the NIBP override. Values other than On hide it but
            // keep its space, since it is Hidden and not Collapsed.
            if (vo.nibpOverride == VitalsOverrideType.On)
            {
                this.battLowLbl.Visibility = Visibility.Visible;
            }
            else
            {
                this.battLowLbl.Visibility = Visibility.Hidden;
            }

            this.temp1StatusLbl.Text = this.GetOverrideText(vo.temp1Override);
            this.temp2StatusLbl.Text = this.GetOverrideText(vo.temp2Override);
            this.abpStatusLbl.Text = this.GetZeroText(vo.abpZeroState);
            this.papStatusLbl.Text = this.GetZeroText(vo.papZeroState);
            this.pcwpStatusLbl.Text = this.GetOverrideText(vo.pcwpOverride);
            this.cvpStatusLbl.Text = this.GetZeroText(vo.cvpZeroState);
            this.icpStatusLbl.Text = this.GetZeroText(vo.icpZeroState);
        }

        /// <summary>
        /// Displays capnograph state.
        /// </summary>
        /// <param name="c">Capnograph state to display.</param>
        private void PopulateSavedStateUI(Capnograph c)
        {
            // A CO2 status that contains "OFF" is kept, so an override that turns CO2 off is not
            // hidden by a shape name. The result depends on the overrides being shown first.
            if (c.co2Shape != CO2ShapeType.Ignore &&
                c.co2Shape != CO2ShapeType.None &&
                !this.co2StatusLbl.Text.Contains("OFF"))
            {
                this.co2StatusLbl.Text = c.co2Shape.ToString();
            }
        }

        /// <summary>
        /// Displays ECG parameters.
        /// </summary>
        /// <param name="e">ECG parameters to display.</param>
        private void PopulateSavedStateUI(ECGAutoRhythm e)
        {
            var sb = new StringBuilder();
            // With the rhythm set to Ignore, the extra systole is not shown either.
            if (e.ecgAutoRhythm != ECGAutoRhythmType.Ignore)
            {
                sb.Append(e.ecgAutoRhythm.ToString());
                if (e.extraSystoleType != ECGExtraSystoleType.Ignore &&
                    e.extraSystoleType != ECGExtraSystoleType.None)
                {
                    sb.Append($" {e.extraSystoleType} {e.extraSystoleFreq}%");
                }
            }

            if (sb.Length > 0)
            {
                this.ecgRhythmLbl.Text = sb.ToString();
            }
            else
            {
                this.ecgRhythmLbl.Text = string.Empty;
            }
        }

        /// <summary>
        /// Displays data regarding Tocodynamometer settings.
        /// </summary>
        /// <param name="t">Toco properties to display.</param>
        private void PopulateSavedStateUI(Toco t)
        {
            // Automatic contractions are shown only when both override values are negative. If
            // that test fails and there is also no override value, the label keeps its earlier
            // text.
            if (t.OverVal < 0 &&
                t.OverMmhg < 0 &&
                t.AutoMaxHt >= 0 &&
                t.AutoContrDur >= 0 &&
                t.AutoBetDur >= 0)
            {
                this.tocoValLbl.Text = $"{t.AutoMinHt} to {t.AutoMaxHt} mmHg,  " +
                    $"contraction: {t.AutoContrDur} secs , between contraction: {t.AutoBetDur} secs";
            }
            else if (t.OverMmhg >= 0)
            {
                this.tocoValLbl.Text = $"{t.OverMmhg} mmHg  (override)";
            }
        }

        /// <summary>
        /// Displays FHR parameters.
        /// </summary>
        /// <param name="f">FHR parameters to display.</param>
        private void PopulateSavedStateUI(Fhr f)
        {
            // An automatic FHR above 0 takes precedence. Otherwise the override is shown, and a
            // negative override shows as blank.
            if (f.fhrAuto > 0)
            {
                if (f.fhrVar != AutoFHRVarType.Ignore)
                {
                    this.fhrValLbl.Text = $"{getLbl(f.fhrAuto)} {f.fhrVar}";
                }
                else
                {
                    this.fhrValLbl.Text = getLbl(f.fhrAuto);
                }
            }
            else
            {
                this.fhrValLbl.Text = getLbl(f.fhrOverride);
            }
        }

        /// <summary>
        /// Cancels the transition to the selected saved state.
        /// </summary>
        /// <returns>Awaitable task.</returns>
        internal async Task CancelTransition()
        {
            // With no controller running, this does nothing.
            if (this.savedStatesCont != null)
            {
                await this.savedStatesCont.CancelTransition();
            }
        }

        /// <summary>
        /// Update the UI for NIBP when battery level gets low.
        /// </summary>
        internal void NIBP_BatteryUIInteraction(int batteryCounts)
        {
            // This only turns the warning on. It is turned off again only when the overrides are
            // shown with NIBP not set to On.
            if (BatteryLevelsModel.LowBattery(batteryCounts))
            {
                this.battLowLbl.Visibility = Visibility.Visible;
            }

        }
    }
}
