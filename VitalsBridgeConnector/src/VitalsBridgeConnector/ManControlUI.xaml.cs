/*
 * Lets an operator set simulated vital signs by hand and forwards each edit to a
 * ManualVitalsController. The constructor groups named controls into per-channel arrays and
 * subscribes to the shared model-config client, whose updates show or collapse those groups. Start
 * stores the controller, seeds the ECG combo boxes and copies the controller's current state into
 * the controls through RefreshVitalsUI; value and click handlers then push edits back. Checkboxes
 * map to override or zeroing states, AllCB sets them all at once, and the save button packs the
 * state into a SavedState raised through SavedStateEvent, with a timer clearing the status label.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using VitalsBridge3.VitalsBridgeCommon;
using CO2ShapeTypeFromUI = VitalsBridge3.VitalsBridgeCommon.CO2ShapeType;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Interaction logic for ManControlUI.xaml
    /// </summary>
    public partial class ManControlUI : UserControl
    {
        /// <summary>
        /// Class-wide NLog logger, used for the start failure and for ECG override changes.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Controller that receives every edit; null until Start is given one, and most handlers
        /// test it before sending anything.
        /// </summary>
        private ManualVitalsController vbCont;

        /// <summary>
        /// Groups of controls shown or collapsed together by configUI, one array per vital-sign
        /// channel plus the saved-state controls; filled in the constructor once the XAML controls
        /// exist.
        /// </summary>
        readonly UIElement[] spO2UI, ecgUI, co2UI, BPUI, AbpUI, PapUI, PCWPUI, CvpUI, IcpUI, FmUI, t1UI, t2UI, saveUI;

        private const double DEFAULT_ROOM_TEMP = 20.0;
        /// <summary>
        /// Ten-second timer (interval in milliseconds) that clears SavedStateLbl after a save;
        /// SaveTheStateBtn_Click enables it and HandleLblTimer disables it again, so it fires once
        /// per save.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer(10000);
        /// <summary>
        /// Set by a successful Start and cleared by Stop; gates the ECG rhythm button and tells
        /// Stop whether the extra-systole selection handler was attached.
        /// </summary>
        private bool started = false;
        internal delegate void NewSavedStateEventHandler(object sender, SavedStateAddEventArgs e);
        /// <summary>
        /// Raised by SaveTheStateBtn_Click with the assembled SavedState; it is invoked without a
        /// null check, so a subscriber must be attached before the save button is used.
        /// </summary>
        internal event NewSavedStateEventHandler SavedStateEvent;
        /// <summary>
        /// Shared model-config singleton whose update event decides which channel groups are
        /// visible.
        /// </summary>
        private ModelConfigControllerClient modelCfgCont;

        /// <summary>
        /// InitializeComponent has to run first because the arrays below hold the named controls it
        /// creates; before that call those fields are null.
        /// </summary>
        public ManControlUI()
        {
            this.InitializeComponent();
           
            spO2UI = new UIElement[] { SpO2Lbl, SpO2RandIRLbl, SpO2ValUpDown, SpO2ProbeOffCB };
            ecgUI = new UIElement[] { ExtraSysFreqLbl, ExtraSysLbl, ECGRhythmCB, ECGLbl,
                    ExtraSystoleCB, ExtraSystoleSlider, DefibBtn, SelectECGBtn, CurrECGLbl, CurrECGDescLbl, ComprCB };
            co2UI = new UIElement[] { CO2Lbl, CO2ShapeCB, CO2ShapeLbl , CO2ValUpDown, CO2_CB, CO2ShapeLbl, CO2ShapeCB};
            AbpUI = new UIElement[] { ZeroBPCB };
            BPUI = new UIElement[] { SysBPLbl, SysBPValUpDown, DiaBPLbl, DiaBPValUpDown, NIBP_CB};
            PapUI = new UIElement[] { SysPAPLbl, SysPAPValUpDown, DiaPAPLbl, DiaPAPValUpDown, ZeroPAPCB, Pcwp_CB};
            PCWPUI = new UIElement[] { PCWPLbl, PcwpValUpDown };
            CvpUI = new UIElement[] { CVPValUpDown, CVPLbl, ZeroCVPCB };
            IcpUI = new UIElement[] { ICPLbl, ICPValUpDown, ICPWaveTypeLbl, ICPWaveTypeCB, ZeroICPCB };
            t1UI = new UIElement[] { T1ValUpDown, T1Lbl };
            t2UI = new UIElement[] { T2ValUpDown, T2Lbl, RoomTempCB};
            FmUI = new UIElement[] { FHRDecelLbl, FHRDecelCB, FHRLbl, FHRValUpDown, TocoContBetLbl, TocoBetValUpDown, TocoContrDurLbl, TocoDurValUpDown, TocoHtLbl, TocoHtValUpDown, FMLine };

            saveUI = new UIElement[] { saveTheStateBtn, SavedStateLbl, SavedStateText };

            modelCfgCont = ModelConfigControllerClient.Instance;
            // Subscribing in the constructor means a config update that arrives before Start still
            // reconfigures visibility.
            modelCfgCont.ModelConfigUpdatedEvent += HandleModelConfigEvent;
            timer.Elapsed += HandleLblTimer;
            // The label timer stays off until a state is saved.
            timer.Enabled = false;
        }

        /// <summary>
        /// Finalizer that detaches HandleModelConfigEvent from the singleton's update event.
        /// </summary>
        ~ManControlUI()
        {
            if (this.modelCfgCont != null)
            {
                this.modelCfgCont.ModelConfigUpdatedEvent -= HandleModelConfigEvent; //Unsubscribe
            }
        }

        /// <summary>
        /// Connects the control to its controller and fills the UI from the controller's current
        /// state. vbCont is stored before the null check, so with a null commCont and a non-null
        /// controller, handlers that test only vbCont still forward edits even though started stays
        /// false and an error is logged.
        /// </summary>
        internal void Start(CommController commCont, ManualVitalsController vitalsCont)
        {
            this.vbCont = vitalsCont;
            if (commCont != null && vbCont != null)
            {
                // Defaults are applied only when nothing is selected, so a later Start keeps an
                // earlier choice.
                if (this.ECGRhythmCB.SelectedIndex < 0)
                {
                    this.ECGRhythmCB.SelectedIndex = ECGRhythmViewList.DefaultRhythmIndex;
                }

                if (this.ExtraSystoleCB.SelectedIndex < 0)
                {
                    this.ExtraSystoleCB.SelectedIndex = ExtraSystoleViewList.DefaultESIndex;
                }

                // Attached after the defaults are set, so seeding the selection above does not run
                // this handler; Stop detaches it.
                this.ExtraSystoleCB.SelectionChanged += ExtraSystoleCB_SelectionChanged;

                RefreshVitalsUI();
                this.started = true;
            }
            else
            {
                logger.Error("Cannot Start Manual Control of Vital Signs, one or more dependent objects were null.");
            }
        }

        /// <summary>
        /// Collapsed removes elements from layout entirely, unlike the Hidden state some click
        /// handlers use, which keeps their space.
        /// </summary>
        private void configUI(UIElement[] ui, bool show)
        {
            foreach (UIElement element in ui)
            {
                if (show)
                {
                    element.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    element.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Detaches the extra-systole handler only when Start succeeded, since that is the only
        /// path that attached it; vbCont is kept.
        /// </summary>
        public void Stop()
        {
            if (started)
            {
                this.ExtraSystoleCB.SelectionChanged -= ExtraSystoleCB_SelectionChanged;
            }

            this.started = false;
        }

        /// <summary>
        /// Applies a model configuration to the channel groups. The work is marshalled to the UI
        /// thread with Dispatcher.Invoke because the event may arrive on another thread; a null
        /// Config leaves the UI untouched.
        /// </summary>
        private void HandleModelConfigEvent(object sender, ModelConfigEventArgs e)
        {
            if (e.Config != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    configUI(FmUI, e.Config.IsFM);
                    configUI(saveUI, e.Config.SavedStatesEnabled);
                    configUI(spO2UI, e.Config.SpO2);
                    // The NIBP group is shown or collapsed only when the model has BP at all;
                    // otherwise it keeps its current visibility.
                    if (e.Config.HasBP)
                    {
                        configUI(BPUI, e.Config.NIBP);
                    }                    
                    configUI(ecgUI, e.Config.ECG);                    
                    configUI(co2UI, e.Config.CO2);
                    configUI(AbpUI, e.Config.ABP);
                    configUI(CvpUI, e.Config.CVP);
                    configUI(PapUI, e.Config.PAP);
                    // The wedge-pressure group always starts collapsed; only Pcwp_CB_Click brings
                    // it up in place of the PAP group.
                    configUI(PCWPUI, false);
                    configUI(IcpUI, e.Config.ICP);
                    configUI(t1UI, e.Config.T1);

                    // With no T1 channel the second temperature is the only one and gets the plain
                    // label; the label is not changed back when T1 is present.
                    if (!e.Config.T1)
                    {
                        this.T2Lbl.Text = "Temp.";
                    }
                    
                    configUI(t2UI, e.Config.T2);

                    // Firmware versions starting with "3." get no wedge-pressure checkbox or defib
                    // button, overriding the visibility set above.
                    if (VitalsBridgeProperties.FirmwareVer.StartsWith("3."))
                    {
                        this.Pcwp_CB.Visibility = this.DefibBtn.Visibility = Visibility.Collapsed;
                    }
                });
            }
        }

        /// <summary>
        /// Parses tBox as an unsigned integer, adds offset and clamps to [minVal, maxVal],
        /// rewriting the box when the clamped number differs from its text. Convert.ToUInt32 throws
        /// on text that is not a non-negative integer. Example: text "98", offset 5 and max 100
        /// give 103, clamped to 100, and the box then reads "100".
        /// </summary>
        private int TextToIntVital(System.Windows.Controls.TextBox tBox, int minVal, int maxVal, int offset)
        {
            int currVal = (int)System.Convert.ToUInt32(tBox.Text) + offset; // convert to integer and add offset value
            if (currVal < minVal)
            {
                currVal = minVal;
            }
            if (currVal > maxVal)
            {
                currVal = maxVal;
            }

            // update UI TextBox if no match
            if (!tBox.Text.Equals(currVal.ToString()))
            {
                tBox.Text = currVal.ToString();
            }

            return currVal;
        }

        /// <summary>
        /// Double counterpart of TextToIntVital: parse with the current culture, add offset, clamp.
        /// The match test uses the default ToString but the rewrite uses one decimal, so text
        /// "37.50" becomes "37.5" and a clamp to 42 shows "42.0".
        /// </summary>
        private double TextToDoubleVital(System.Windows.Controls.TextBox tBox, double minVal, double maxVal, double offset)
        {
            double currVal = System.Convert.ToDouble(tBox.Text) + offset; // convert to double and add offset value
            if (currVal < minVal)
            {
                currVal = minVal;
            }
            if (currVal > maxVal)
            {
                currVal = maxVal;
            }

            // update UI TextBox if no match
            if (!tBox.Text.Equals(currVal.ToString()))
            {
                tBox.Text = String.Format("{0:0.0}", currVal);
            }

            return currVal;
        }


        /// <summary>
        /// The box is checked when the first channel's override is Off or the second one is Off.
        /// The Ignore default means a single-channel call looks only at over1.
        /// </summary>
        private void UpdateCheckboxWithOverride(CheckBox cb, VitalsOverrideType over1, VitalsOverrideType over2 = VitalsOverrideType.Ignore)
        {
            cb.IsChecked = ((VitalsOverrideType.Off == over1)||(VitalsOverrideType.Off == over2));            
        }

        /// <summary>
        /// Checked only while the channel is zeroing; any other state clears the box.
        /// </summary>
        private void UpdateCheckboxWithZero(CheckBox cb, IBPZeroStateType zero)
        {
            cb.IsChecked = zero == IBPZeroStateType.Zeroing;
        }

        internal void NotifyUIHidden()
        {
            
        }

        /// <summary>
        /// Copies the controller's current vitals, overrides, ECG, CO2 and fetal data into the
        /// controls, synchronously on the UI thread. Each section runs only when the global
        /// VitalsBridgeProperties.ModelConfig has that channel. Negative ECG, fetal and CO2-shape
        /// values count as unset and leave their controls as they are.
        /// </summary>
        internal void RefreshVitalsUI()
        {
            if (vbCont != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    VitalsData newState = vbCont.CurrVitals;
                    VitalsOverride overrides = vbCont.CurrOverrides;

                    HRValUpDown.Value = newState.hr;
                    SpO2ValUpDown.Value = newState.spO2;
                    UpdateCheckboxWithOverride(SpO2ProbeOffCB, overrides.spo2Override);

                    if (VitalsBridgeProperties.ModelConfig.NIBP)
                    {
                        // Goes through SetBP, so a diastolic at or above systolic is corrected on
                        // screen and the corrected pair is also sent back to the controller.
                        SetBP(newState.sbp, newState.dbp, CmdType.SysNIBP);
                        UpdateCheckboxWithOverride(NIBP_CB, overrides.nibpOverride);
                    }
                    if (VitalsBridgeProperties.ModelConfig.HasRR)
                    {
                        RRValUpDown.Value = newState.rr;
                    }
                    if (VitalsBridgeProperties.ModelConfig.ECG)
                    {
                        UpdateCheckboxWithOverride(ECG_CB, overrides.ecgOverride);

                        // ECGRhythmCB is matched by SelectedValue, the enum value itself, while
                        // the label shows the enum name.
                        if (vbCont.CurrECG.ecgAutoRhythm >= 0)
                        {
                            ECGRhythmCB.SelectedValue = vbCont.CurrECG.ecgAutoRhythm;
                            CurrECGLbl.Text = vbCont.CurrECG.ecgAutoRhythm.ToString();
                        }
                        if ((vbCont.CurrECG.extraSystoleFreq >= 0))
                        {
                            ExtraSystoleSlider.Value = vbCont.CurrECG.extraSystoleFreq;
                        }
                        if ((vbCont.CurrECG.extraSystoleType >= 0))
                        {
                            ExtraSystoleCB.SelectedValue = vbCont.CurrECG.extraSystoleType;
                        }
                    }
                    if (VitalsBridgeProperties.ModelConfig.HasTemperature)
                    {
                        // One checkbox covers both temperature channels; it is checked if either
                        // is overridden Off.
                        UpdateCheckboxWithOverride(RoomTempCB, overrides.temp1Override, overrides.temp2Override);
                    }
                    if (VitalsBridgeProperties.ModelConfig.ABP)
                    {
                        UpdateCheckboxWithZero(ZeroBPCB, overrides.abpZeroState);
                    }
                    if (VitalsBridgeProperties.ModelConfig.PAP)
                    {
                        SetBP(newState.sPAP, newState.dPAP, CmdType.SysPAP);
                        UpdateCheckboxWithZero(ZeroPAPCB, overrides.papZeroState);
                    }
                    if (VitalsBridgeProperties.ModelConfig.CVP)
                    {
                        CVPValUpDown.Value = newState.CVP;
                        UpdateCheckboxWithZero(ZeroCVPCB, overrides.cvpZeroState);
                    }
                    if (VitalsBridgeProperties.ModelConfig.ICP)
                    {
                        ICPValUpDown.Value = newState.AUXP;
                        UpdateCheckboxWithZero(ZeroICPCB, overrides.icpZeroState);
                    }
                    if (VitalsBridgeProperties.ModelConfig.CO2)
                    {
                        CO2ShapeTypeFromUI uiShape = vbCont.CurrCO2Shape;
                        // Only shapes from 0 up to SevereObstruction are applied, and the enum
                        // value is used directly as the combo index, so the combo's item order
                        // must follow the enum.
                        if (uiShape >= 0 && uiShape <= CO2ShapeTypeFromUI.SevereObstruction)
                        {
                            CO2ShapeCB.SelectedIndex = (int)uiShape;
                        }
                        CO2ValUpDown.Value = newState.etCO2;
                        UpdateCheckboxWithOverride(CO2_CB, overrides.co2Override);
                    }
                    if (VitalsBridgeProperties.ModelConfig.IsFM)
                    {
                        Toco toco = vbCont.CurrToco;
                        Fhr fhr = vbCont.CurrFhr;

                        TocoHtValUpDown.Value = toco.AutoMaxHt;
                        TocoDurValUpDown.Value = toco.AutoContrDur;
                        TocoBetValUpDown.Value = toco.AutoBetDur;

                        if (fhr.fhrVar >= 0)
                        {
                            // fhrVar is likewise used directly as the list index.
                            FHRDecelCB.SelectedIndex = (int)fhr.fhrVar;
                        }
                        FHRValUpDown.Value = fhr.fhrAuto;
                    }


                });
            }
        }

        /// <summary>
        /// Re-sends a subset of the controller's own current values back to it: CO2, SpO2, both
        /// temperatures, auto FHR and the two toco durations, but not the toco height. It has no
        /// null check, so vbCont must already be set.
        /// </summary>
        internal void RefreshSelectVitals()
        {
            vbCont.EndTidalCO2(vbCont.CurrVitals.etCO2);
            vbCont.Spo2(vbCont.CurrVitals.spO2);
            vbCont.Temperature(vbCont.CurrVitals.t1, CmdType.T1);
            vbCont.Temperature(vbCont.CurrVitals.t2, CmdType.T2);
            vbCont.SetFhrAuto(vbCont.CurrFhr.fhrAuto);
            vbCont.SetTocoBetweenContractionDurSecs(vbCont.CurrToco.AutoBetDur);
            vbCont.SetTocoContractionDurSecs(vbCont.CurrToco.AutoContrDur);
        }

        

        /// <summary>
        /// Applies the selected rhythm and then the current heart rate, only after a successful
        /// Start. Ignore is not sent but is still written to the label. DefibBtn_Click also calls
        /// this with null arguments.
        /// </summary>
        private void SelectECGBtn_Click(object sender, RoutedEventArgs e)
        {
            if (started)
            {
                ECGAutoRhythmType autoRhythm = (ECGAutoRhythmType)this.ECGRhythmCB.SelectedValue;
                if ((vbCont != null)&& autoRhythm!=ECGAutoRhythmType.Ignore)
                {
                    vbCont.ECGRhythm(autoRhythm);
                    vbCont.HeartRate(System.Convert.ToInt32(HRValUpDown.Value));
                }
                CurrECGLbl.Text = autoRhythm.ToString();                
            }

        }

        /// <summary>
        /// Sends type and slider frequency together, so a change to either control resends both;
        /// Ignore sends nothing. The cast truncates the slider, so 2.9 is sent as 2.
        /// </summary>
        private void UpdateExtraSystole()
        {
            ECGExtraSystoleType autoES = (ECGExtraSystoleType)this.ExtraSystoleCB.SelectedValue;
            if (vbCont != null && autoES!=ECGExtraSystoleType.Ignore)
            {
                vbCont.ECGExtraSystole(autoES, (int)this.ExtraSystoleSlider.Value);
            }
        }
        
        /// <summary>
        /// A checked box means ECG is overridden Off, and the rhythm, extra-systole, defib and
        /// select controls are Hidden with their space kept. Unchecking turns the override On,
        /// shows them again (firmware 3.x still drops defib) and clears AllCB. The override reaches
        /// the controller only when one is set.
        /// </summary>
        private void ECG_CB_Click(object sender, RoutedEventArgs e)
        {
            VitalsOverrideType newOverride;
            if (ECG_CB.IsChecked.Value)
            {
                this.ECGRhythmCB.Visibility = this.ExtraSystoleCB.Visibility
                    = this.ExtraSystoleSlider.Visibility = this.DefibBtn.Visibility 
                    = this.DEFIB_CB.Visibility = this.SelectECGBtn.Visibility
                    = System.Windows.Visibility.Hidden;

                newOverride = VitalsOverrideType.Off;
            }
            else
            {
                this.ECGRhythmCB.Visibility = this.ExtraSystoleCB.Visibility = this.ExtraSystoleSlider.Visibility
                    = this.DefibBtn.Visibility = this.DEFIB_CB.Visibility = this.SelectECGBtn.Visibility
                    = System.Windows.Visibility.Visible;
                if (VitalsBridgeProperties.FirmwareVer.StartsWith("3."))
                {
                    this.DefibBtn.Visibility = this.DEFIB_CB.Visibility = System.Windows.Visibility.Collapsed;
                }
                newOverride = VitalsOverrideType.On;
                AllCB.IsChecked = false;
            }

            if (this.vbCont != null)
            {
                this.vbCont.OverrideECGState(newOverride);
                logger.Info("Setting ECG Override State to {0}", newOverride.ToString());
            }
        }

        /// <summary>
        /// Runs the defibrillation, waits one second, then, if DEFIB_CB is checked, re-applies the
        /// selected rhythm through SelectECGBtn_Click, which does nothing before Start.
        /// </summary>
        private async void DefibBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.vbCont != null)
            {
                await this.vbCont.Defib();
                await System.Threading.Tasks.Task.Delay(1000);
                if (DEFIB_CB.IsChecked.Value)
                {
                    SelectECGBtn_Click(this, null);
                }
            }
        }

        private void ExtraSystoleCB_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateExtraSystole();
        }

        private void ExtraSystoleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateExtraSystole();
        }

        /// <summary>
        /// Value is a nullable double, so Convert.ToInt32 takes the object overload: null becomes 0
        /// and halves round to even, so 72.5 sends 72 and 73.5 sends 74. The other numeric handlers
        /// that use Convert convert the same way.
        /// </summary>
        private void HRValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.HeartRate(System.Convert.ToInt32(HRValUpDown.Value));
            }
        }

        private void SpO2ValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.Spo2(System.Convert.ToInt32(SpO2ValUpDown.Value));
            }
        }

        /// <summary>
        /// Both blood-pressure handlers read both boxes and go through SetBP, which may lower the
        /// diastolic; the command type only chooses NIBP versus PAP there.
        /// </summary>
        private void SysBPValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                SetBP(System.Convert.ToInt32(SysBPValUpDown.Value), System.Convert.ToInt32(DiaBPValUpDown.Value), CmdType.SysNIBP);                
            }
        }

        private void DiaBPValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                SetBP(System.Convert.ToInt32(SysBPValUpDown.Value), System.Convert.ToInt32(DiaBPValUpDown.Value), CmdType.DiaNIBP);
            }
        }

        private void SysPAPValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                SetBP(System.Convert.ToInt32(SysPAPValUpDown.Value), System.Convert.ToInt32(DiaPAPValUpDown.Value), CmdType.SysPAP);
            }
        }

        private void DiaPAPValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                SetBP(System.Convert.ToInt32(SysPAPValUpDown.Value), System.Convert.ToInt32(DiaPAPValUpDown.Value), CmdType.DiaPAP);
            }
        }

        private void CVPValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.CentralVP(System.Convert.ToInt32(CVPValUpDown.Value));
            }
        }
        
        private void ICPValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.IntracranialP(System.Convert.ToInt32(ICPValUpDown.Value));
            }
        }

        private void CO2ValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.EndTidalCO2(System.Convert.ToInt32(CO2ValUpDown.Value));
            }
        }

        private void RRValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.RespRate(System.Convert.ToInt32(RRValUpDown.Value));
            }
        }

        /// <summary>
        /// Greys out the wedge-pressure controls and the defib button; unlike configUI this leaves
        /// them visible.
        /// </summary>
        internal void DisableUIElementsForLegacyVB()
        {            
            this.PcwpValUpDown.IsEnabled = this.PCWPLbl.IsEnabled = this.Pcwp_CB.IsEnabled = this.DefibBtn.IsEnabled = false;
        }
        
        /// <summary>
        /// Sends the checkbox state as the zero request; unchecking also clears AllCB. The PAP, ICP
        /// and CVP zero handlers below follow the same pattern.
        /// </summary>
        private void ZeroBPCB_Click(object sender, RoutedEventArgs e)
        {            
            if(vbCont != null)
            {
                vbCont.ZeroABP(ZeroBPCB.IsChecked.Value);
            }
            if (ZeroBPCB.IsChecked.Value == false)
            {
                AllCB.IsChecked = false;
            }
        }

        private void ZeroPAPCB_Click(object sender, RoutedEventArgs e)
        {
            if (vbCont != null)
            {
                vbCont.ZeroPAP(ZeroPAPCB.IsChecked.Value);
            }
            if (ZeroPAPCB.IsChecked.Value == false)
            {
                AllCB.IsChecked = false;
            }
        }

        private void ZeroICPCB_Click(object sender, RoutedEventArgs e)
        {
            if (vbCont != null)
            {
                vbCont.ZeroICP(ZeroICPCB.IsChecked.Value);
            }
            if (ZeroICPCB.IsChecked.Value == false)
            {
                AllCB.IsChecked = false;
            }
        }

        private void ZeroCVPCB_Click(object sender, RoutedEventArgs e)
        {
            if (vbCont != null)
            {
                vbCont.ZeroCVP(ZeroCVPCB.IsChecked.Value);
            }
            if (ZeroCVPCB.IsChecked.Value == false)
            {
                AllCB.IsChecked = false;
            }
        }

        private void TocoBetValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.SetTocoBetweenContractionDurSecs(System.Convert.ToInt32(TocoBetValUpDown.Value));
            }
        }

        private void TocoDurValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.SetTocoContractionDurSecs(System.Convert.ToInt32(TocoDurValUpDown.Value));
            }
        }

        private void TocoHtValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.SetTocoMaxHt(System.Convert.ToInt32(TocoHtValUpDown.Value));
            }
        }

        private void FHRValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.SetFhrAuto(System.Convert.ToInt32(FHRValUpDown.Value));
            }
        }

        /// <summary>
        /// A cleared box (null Value) sends nothing.
        /// </summary>
        private void T1ValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                if (T1ValUpDown.Value != null)
                {
                    vbCont.Temperature((double)T1ValUpDown.Value, CmdType.T1);
                }
            }
        }

        private void T2ValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                if (T2ValUpDown.Value != null)
                {
                    vbCont.Temperature((double)T2ValUpDown.Value, CmdType.T2);
                }
            }
        }

        /// <summary>
        /// Corrects and applies a systolic/diastolic pair. When the diastolic is not below the
        /// systolic it becomes systolic minus 2, floored at 0: 120/130 becomes 120/118 and 1/5
        /// becomes 1/0. The pair is written back to the NIBP or PAP boxes and then sent. vbCont
        /// must be set.
        /// </summary>
        private void SetBP(int sys, int dia, CmdType bpType)
        {
            if (dia >= sys)
            {
                dia = sys - 2;
                if (dia < 0)
                {
                    dia = 0;
                }
            }
                       
            if ((bpType.Equals(CmdType.SysNIBP)) || (bpType.Equals(CmdType.DiaNIBP)))
            {
                this.SysBPValUpDown.Value = sys;
                this.DiaBPValUpDown.Value = dia;                
            }
            else if ((bpType.Equals(CmdType.SysPAP)) || (bpType.Equals(CmdType.DiaPAP)))
            {
                this.SysPAPValUpDown.Value = sys;
                this.DiaPAPValUpDown.Value = dia;
            }

            if ((bpType.Equals(CmdType.SysNIBP)) || (bpType.Equals(CmdType.DiaNIBP)))
            {
                // Integer mean of one third of the pulse pressure above diastolic: 120/80 gives 80
                // + 40 / 3 = 80 + 13 = 93.
                int mean = dia + (sys - dia) / 3;
                vbCont.SysBP(sys);
                vbCont.DiaBP(dia);
                vbCont.MeanBP(mean);
            }
            else if ((bpType.Equals(CmdType.SysPAP)) || (bpType.Equals(CmdType.DiaPAP)))
            {
                vbCont.SysPAP(sys);
                vbCont.DiaPAP(dia);
            }            
        }

        /// <summary>
        /// On low battery, forces the NIBP override Off by checking and disabling NIBP_CB. When the
        /// battery recovers it undoes only that forced state (checked and disabled), so a box the
        /// user checked while it was enabled stays as it is.
        /// </summary>
        internal void NIBP_BatteryUIInteraction(int batteryCounts)
        {
            if (VitalsBridgeProperties.ModelConfig.NIBP)
            {
                bool isLowBat = BatteryLevelsModel.LowBattery(batteryCounts);

                if(isLowBat)
                {
                    if (!NIBP_CB.IsChecked.Value)
                    {
                        this.NIBP_CB.IsChecked = true;
                        this.NIBP_CB.IsEnabled = false;
                        SetNIBPOverride();
                    }
                }
                else
                {
                    if (NIBP_CB.IsChecked.Value && !NIBP_CB.IsEnabled)
                    {
                        this.NIBP_CB.IsChecked = false;
                        this.NIBP_CB.IsEnabled = true;
                        SetNIBPOverride();
                    }
                }
            }
        }

        /// <summary>
        /// Ignored while the box is disabled by low battery.
        /// </summary>
        private void NIBP_CB_Click(object sender, RoutedEventArgs e)
        {
            if (VitalsBridgeProperties.ModelConfig.NIBP && NIBP_CB.IsEnabled)
            {
                SetNIBPOverride();

                if (NIBP_CB.IsChecked.Value == false)
                {
                    AllCB.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Checked means NIBP override Off. Unchecking turns it On and re-sends blood pressure and
        /// heart rate by calling their handlers with null arguments.
        /// </summary>
        private void SetNIBPOverride()
        {
            if (VitalsBridgeProperties.ModelConfig.NIBP && vbCont != null)
            {
                if (this.NIBP_CB.IsChecked.Value)
                {
                    this.vbCont.NIBPOverride(VitalsOverrideType.Off);                    
                }
                else
                {
                    this.vbCont.NIBPOverride(VitalsOverrideType.On);
                    SysBPValUpDown_Changed(this, null);
                    HRValUpDown_Changed(this, null);
                }
            }
        }

        /// <summary>
        /// Checking switches each configured temperature channel to room temperature: its value box
        /// is Hidden and its override set Off. Unchecking shows the boxes, sets the overrides On,
        /// re-sends their values through the value handlers and clears AllCB.
        /// </summary>
        private void RoomTempBPCB_Click(object sender, RoutedEventArgs e)
        {
            if (VitalsBridgeProperties.ModelConfig.HasTemperature && vbCont != null)
            {
                if (RoomTempCB.IsChecked.Value)
                {
                    if (VitalsBridgeProperties.ModelConfig.T1)
                    {
                        T1ValUpDown.Visibility = Visibility.Hidden;
                        vbCont.TemperatureOverride(VitalsOverrideType.Off, CmdType.T1);
                    }
                    if (VitalsBridgeProperties.ModelConfig.T2)
                    {
                        T2ValUpDown.Visibility = Visibility.Hidden;
                        vbCont.TemperatureOverride(VitalsOverrideType.Off, CmdType.T2);
                    }
                }
                else
                {
                    if (VitalsBridgeProperties.ModelConfig.T1)
                    {
                        T1ValUpDown.Visibility = Visibility.Visible;
                        vbCont.TemperatureOverride(VitalsOverrideType.On, CmdType.T1);
                        T1ValUpDown_Changed(this, null);
                    }
                    if (VitalsBridgeProperties.ModelConfig.T2)
                    {
                        T2ValUpDown.Visibility = Visibility.Visible;
                        vbCont.TemperatureOverride(VitalsOverrideType.On, CmdType.T2);
                        T2ValUpDown_Changed(this, null);
                    }

                    AllCB.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// The selected index is cast straight to the CO2 shape enum; any exception here is
        /// discarded without logging.
        /// </summary>
        private void CO2ShapeCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (VitalsBridgeProperties.ModelConfig.CO2 && vbCont != null && CO2ShapeCB.SelectedIndex >= 0)
                {
                    vbCont.UpdateCO2Shape((CO2ShapeType)CO2ShapeCB.SelectedIndex);
                }
            }
            catch { }
        }

        private void ZeroBPCB_Checked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Only shows or hides the compression-rate controls; nothing is sent to the controller
        /// here.
        /// </summary>
        private void ComprCB_Click(object sender, RoutedEventArgs e)
        {
            if(ComprCB.IsChecked.Value)
            { 
                ComprLbl.Visibility = ComprValUpDown.Visibility = Visibility.Visible;
            }
            else
            {
                ComprLbl.Visibility = ComprValUpDown.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Sends only when the model has ECG and compressions are supported. The cast truncates, so
        /// 30.9 sends 30; a null value makes the cast throw, and the exception is discarded.
        /// </summary>
        private void ComprRate_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            try
            {
                if (VitalsBridgeProperties.ModelConfig.ECG && VitalsBridgeProperties.ECGCompressionsCapable && vbCont != null)
                {                  
                    vbCont.SetECGCompressions((int)ComprValUpDown.Value);
                }
            }
            catch { }
        }

        

        /// <summary>
        /// Gated on ModelConfig.Fhr rather than IsFM, which governs the fetal group's visibility;
        /// the index is sent as it is.
        /// </summary>
        private void FHRDecelCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (VitalsBridgeProperties.ModelConfig.Fhr && vbCont != null && FHRDecelCB.SelectedIndex >= 0)
                {
                    vbCont.UpdateFHRDecel(FHRDecelCB.SelectedIndex);
                }
            }
            catch { }
        }

        /// <summary>
        /// Checked means probe off: the value box is Hidden and the override set Off. Unchecking
        /// sends None, not On, matching the None state SaveTheStateBtn_Click records for this box.
        /// </summary>
        private void SpO2ProbeCB_Click(object sender, RoutedEventArgs e)
        {
            if (SpO2ProbeOffCB.IsChecked.Value)
            {
                SpO2ValUpDown.Visibility = Visibility.Hidden;
                if (vbCont != null)
                {
                    vbCont.OverrideSpO2ProbeState(VitalsOverrideType.Off);
                }
            }
            else
            {
                AllCB.IsChecked = false;
                SpO2ValUpDown.Visibility = Visibility.Visible;
                if (vbCont != null)
                {
                    vbCont.OverrideSpO2ProbeState(VitalsOverrideType.None);
                }
            }
        }

        /// <summary>
        /// The selected index is used directly as the ICP wave-type value.
        /// </summary>
        private void ICPWaveTypeCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (vbCont != null)
            {
                vbCont.IntracranialPWaveType((ICPWaveType)ICPWaveTypeCB.SelectedIndex);
            }
        }

        /// <summary>
        /// Checking swaps the PAP group for the wedge-pressure group. An active PAP zeroing is
        /// first cancelled through its own handler, and Pcwp_CB is shown again because it belongs
        /// to PapUI and was just collapsed. The override is turned On and the current wedge value
        /// sent, truncated by the int cast. Unchecking swaps the groups back and turns the override
        /// Off.
        /// </summary>
        private void Pcwp_CB_Click(object sender, RoutedEventArgs e)
        {
            if (Pcwp_CB.IsChecked.Value)
            {
                if (ZeroPAPCB.IsChecked.Value)
                {
                    this.ZeroPAPCB.IsChecked = false;
                    this.ZeroPAPCB_Click(this, null);
                }
                configUI(PCWPUI, true);
                configUI(PapUI, false);
                this.Pcwp_CB.Visibility = System.Windows.Visibility.Visible;
                if (vbCont != null)
                {
                    vbCont.SetPCWPOverride(VitalsOverrideType.On);
                    vbCont.PulmCapWP((int)PcwpValUpDown.Value);
                }
            }
            else
            {
                configUI(PCWPUI, false);
                configUI(PapUI, true);

                if (vbCont != null)
                {
                    vbCont.SetPCWPOverride(VitalsOverrideType.Off);
                }
            }
        }

        private void PcwpValUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.PulmCapWP((int)PcwpValUpDown.Value);
            }
        }

        /// <summary>
        /// Checked maps to Off; unchecked maps to On, or to None when UseNoneState is set.
        /// </summary>
        private VitalsOverrideType GetOverridTypeForCheckBox(CheckBox cb, bool UseNoneState = false)
        {
            if (cb.IsChecked.Value)
            {
                return VitalsOverrideType.Off;
            }
            else if(UseNoneState)
            {
                return VitalsOverrideType.None;
            }

            return VitalsOverrideType.On;
        }

        /// <summary>
        /// Checked maps to Zeroing, anything else to NotZeroing.
        /// </summary>
        private IBPZeroStateType GetZeroStateTypeForCheckBox(CheckBox cb)
        {
            if (cb.IsChecked.Value)
            {
                return IBPZeroStateType.Zeroing;
            }
            
            return IBPZeroStateType.NotZeroing;            
        }

        /// <summary>
        /// Records the current state under the name typed in SavedStateText. Override and zero
        /// states come from the checkboxes, not from the controller's CurrOverrides, while vitals,
        /// ECG, fetal, toco and CO2 shape come from the controller. Nothing happens unless saved
        /// states are enabled, a name is given and a controller is set.
        /// </summary>
        private void SaveTheStateBtn_Click(object sender, RoutedEventArgs e)
        {
            if (VitalsBridgeProperties.ModelConfig.SavedStatesEnabled)
            {
                if (!String.IsNullOrEmpty(SavedStateText.Text) && vbCont != null)
                {
                    VitalsOverride vOverride = new VitalsOverride();
                    vOverride.ecgOverride = GetOverridTypeForCheckBox(ECG_CB);
                    vOverride.pcwpOverride = GetOverridTypeForCheckBox(Pcwp_CB);
                    vOverride.spo2Override = GetOverridTypeForCheckBox(SpO2ProbeOffCB, true);                    
                    // Both temperature overrides share the single room-temperature checkbox.
                    vOverride.temp1Override = vOverride.temp2Override = GetOverridTypeForCheckBox(RoomTempCB);
                    vOverride.nibpOverride = GetOverridTypeForCheckBox(NIBP_CB);
                    vOverride.co2Override = GetOverridTypeForCheckBox(CO2_CB);
                    vOverride.abpZeroState = GetZeroStateTypeForCheckBox(ZeroBPCB);
                    vOverride.papZeroState = GetZeroStateTypeForCheckBox(ZeroPAPCB);
                    vOverride.cvpZeroState = GetZeroStateTypeForCheckBox(ZeroCVPCB);
                    vOverride.icpZeroState = GetZeroStateTypeForCheckBox(ZeroICPCB);

                    SavedState state = new SavedState
                    {
                        capno = new Capnograph
                        {
                            co2Shape = vbCont.CurrCO2Shape
                        },
                        ecg = vbCont.CurrECG,
                        vitalsData = vbCont.CurrVitals,
                        vitalsOverride = vOverride,
                        fhr = vbCont.CurrFhr,
                        toco = vbCont.CurrToco,
                        name = SavedStateText.Text
                    };

                    SavedStateLbl.Text = String.Format("Storing {0} to Saved States.", SavedStateText.Text);

                    // The status text stays for one timer interval; HandleLblTimer then clears it.
                    timer.Enabled = true; // enable timer to reset label after X seconds

                    // The name box is emptied before the event is raised, so the next save needs a
                    // new name.
                    SavedStateText.Text = String.Empty;
                    SavedStateEvent(this, new SavedStateAddEventArgs(state));
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread, so the label is cleared through the dispatcher; disabling the
        /// timer afterwards makes it fire once per save.
        /// </summary>
        private void HandleLblTimer(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SavedStateLbl.Text = String.Empty;
            });

            timer.Enabled = false;
        }

        /// <summary>
        /// Builds the SpO2 diagnostic label; a negative red, infrared or mock value shows "???",
        /// and gains are shown as given. Example: red 512, infrared -1, gains 3 and 4, mock 0 give
        /// "R:IR 512:???   G 3,4   M 0". It sets the label directly, so callers must be on the UI
        /// thread.
        /// </summary>
        internal void UpdateRedAndIRLvlsLbl(int red, int infrared, int rGain, int irGain, int mock)
        {
            string RedStr = "???";
            string IrStr = "???";
            string MockStr = "???";
            if (mock >= 0)
            {
                
                MockStr = mock.ToString();
            }
            if (red>=0)
            {
                RedStr = red.ToString();
            }

            if (infrared>=0)
            {
                IrStr = infrared.ToString();
            }

            string dispVal = String.Format("R:IR {0}:{1}   G {2},{3}   M {4}", RedStr, IrStr, rGain, irGain, MockStr);
            this.SpO2RandIRLbl.Text = dispVal;
        }

        /// <summary>
        /// Checked means CO2 override Off with the value box Hidden; unchecking turns it On, shows
        /// the box and clears AllCB. Nothing happens unless the model has CO2.
        /// </summary>
        private void CO2_CB_Click(object sender, RoutedEventArgs e)
        {
            if (VitalsBridgeProperties.ModelConfig.CO2)
            {
                VitalsOverrideType newOverride;
                if (CO2_CB.IsChecked.Value)
                {
                    CO2ValUpDown.Visibility = Visibility.Hidden;
                    newOverride = VitalsOverrideType.Off;
                }
                else
                {
                    CO2ValUpDown.Visibility = Visibility.Visible;
                    newOverride = VitalsOverrideType.On;
                    AllCB.IsChecked = false;
                }

                if (vbCont != null)
                {
                    vbCont.CO2Override(newOverride);
                }
            }
        }

        /// <summary>
        /// Checking forces each listed channel the model has to off or zeroing by checking its box
        /// and running the same handler a click would. Boxes already checked are skipped, except
        /// NIBP, which is re-sent whenever its box is enabled; a battery-disabled NIBP box is left
        /// alone. Wedge pressure is not included, and unchecking AllCB changes nothing else.
        /// </summary>
        private void AllCB_Click(object sender, RoutedEventArgs e)
        {
            if (AllCB.IsChecked.Value)
            {
                if (VitalsBridgeProperties.ModelConfig.SpO2)
                {
                    // The called handlers clear AllCB only on their unchecked branch, so AllCB
                    // stays checked through these calls.
                    if (this.SpO2ProbeOffCB.IsChecked.Value == false)
                    {
                        this.SpO2ProbeOffCB.IsChecked = true;
                        this.SpO2ProbeCB_Click(this, null);
                    }
                }
                
                if (VitalsBridgeProperties.ModelConfig.HasTemperature)
                {
                    if(RoomTempCB.IsChecked.Value==false)
                    {
                        RoomTempCB.IsChecked = true;
                        this.RoomTempBPCB_Click(this, null);
                    }
                }

                if (VitalsBridgeProperties.ModelConfig.NIBP && NIBP_CB.IsEnabled)
                {
                    NIBP_CB.IsChecked = true;
                    SetNIBPOverride();
                }

                if (VitalsBridgeProperties.ModelConfig.ECG && ECG_CB.IsChecked.Value==false)
                {
                    ECG_CB.IsChecked = true;
                    ECG_CB_Click(this, null);
                }

                if (VitalsBridgeProperties.ModelConfig.CO2  && CO2_CB.IsChecked.Value==false)
                {
                    CO2_CB.IsChecked = true;
                    CO2_CB_Click(this, null);
                }

                if (VitalsBridgeProperties.ModelConfig.ABP  && ZeroBPCB.IsChecked.Value==false)
                {
                    ZeroBPCB.IsChecked = true;
                    ZeroBPCB_Click(this, null);
                }

                if (VitalsBridgeProperties.ModelConfig.PAP  && ZeroPAPCB.IsChecked.Value==false)
                {
                    ZeroPAPCB.IsChecked = true;
                    ZeroPAPCB_Click(this, null);
                }

                if (VitalsBridgeProperties.ModelConfig.CVP  && ZeroCVPCB.IsChecked.Value==false)
                {
                    ZeroCVPCB.IsChecked = true;
                    ZeroCVPCB_Click(this, null);
                }

                if (VitalsBridgeProperties.ModelConfig.ICP  && ZeroICPCB.IsChecked.Value==false)
                {
                    ZeroICPCB.IsChecked = true;
                    ZeroICPCB_Click(this, null);
                }
            }
        }
    }

}
