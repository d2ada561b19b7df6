/*
 * Provides a WPF panel for manually driving simulated vital signs. Each control's change or click
 * handler forwards the new value or override state to a ManualVitalsController, and
 * RefreshVitalsUI copies that controller's current values back into the controls. Model
 * configuration events from the ModelConfigControllerClient singleton decide which groups of
 * controls are visible and whether screen image capture is offered. Values read from captured
 * images arrive as events and are written into the matching up-down controls. Most handlers do
 * nothing until Start has stored a controller, and Stop undoes Start's subscriptions. Work raised
 * on timer or event threads is marshalled to the UI thread through the application dispatcher.
 */
using MahApps.Metro.Controls;
using NLog;
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Interaction logic for GenericSimControlUI.xaml
    /// </summary>
    public partial class GenericSimControlUI : UserControl
    {
        /// <summary>
        /// Controller that receives every manual change; it is set by Start and checked for null by
        /// nearly every handler before use.
        /// </summary>
        private ManualVitalsController vbCont;
        /// <summary>
        /// Groups of controls per vital or feature, built once in the constructor so configUI can
        /// show or collapse a whole feature in one call when the model configuration changes.
        /// </summary>
        private readonly UIElement[] spO2UI, ecgUI, co2UI, BPUI, AbpUI, PapUI, PCWPUI, CvpUI, IcpUI, FmUI, t1UI, t2UI, saveUI;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        internal delegate void NewSavedStateEventHandler(object sender, SavedStateAddEventArgs e);
        /// <summary>
        /// Raised when the user stores a named saved state; the listener receives the assembled
        /// SavedState in the event args.
        /// </summary>
        internal event NewSavedStateEventHandler SavedStateEvent;

        /// <summary>
        /// Starts as the unknown model and is replaced by each non-null configuration event; its
        /// desc is what decides whether image capture may start.
        /// </summary>
        private ModelConfiguration modelConfig = ModelConfiguration.UnknownModel();

        private const double DEFAULT_ROOM_TEMP = 20; // in degrees C
        /// <summary>
        /// True only between a successful Start and the next Stop, so Stop knows whether the
        /// ExtraSystoleCB handler was added and SelectECGBtn_Click knows it may act.
        /// </summary>
        private bool started;

        private ModelConfigControllerClient modelCfgCont;

        /// <summary>
        /// One-shot use of a 10 second timer: SaveTheStateBtn_Click enables it and HandleLblTimer
        /// clears the saved-state label and disables it again.
        /// </summary>
        private Timer timer = new Timer(10000);
        private ImageCaptureConfigController imgCaptureCont;
        private ImageConfigUI imageConfigUI;
        /// <summary>
        /// Per blood-pressure type debounce timers, created lazily by SetSys; each waits for a
        /// diastolic entry before correcting an invalid pair.
        /// </summary>
        private readonly Dictionary<CmdType, Timer> keyboardInterval = new Dictionary<CmdType, Timer>();

        /// <summary>
        /// When true, T1 and T2 controls display Fahrenheit and their handlers convert back to
        /// Celsius before sending; the controller always receives Celsius.
        /// </summary>
        private bool useDegreesF;

        public GenericSimControlUI()
        {
            InitializeComponent();

            // Grouping the controls here lets HandleModelConfigEvent toggle whole features; a
            // control listed in more than one group follows whichever configUI call runs last.
            spO2UI = new UIElement[] { SpO2Lbl, SpO2RandIRLbl, SpO2ValUpDown, SpO2ProbeOffCB };
            ecgUI = new UIElement[] { ExtraSysFreqLbl, ExtraSysLbl, ECGRhythmCB, ECGLbl, ExtraSystoleCB, ExtraSystoleSlider, DefibBtn, SelectECGBtn, CurrECGLbl, CurrECGDescLbl, ComprCB };
            co2UI = new UIElement[] { CO2Lbl, CO2ShapeCB, CO2ShapeLbl, CO2ValUpDown, CO2_CB, CO2ShapeLbl, CO2ShapeCB };
            AbpUI = new UIElement[] { ZeroBPCB };
            BPUI = new UIElement[] { SysBPLbl, SysBPValUpDown, DiaBPLbl, DiaBPValUpDown, NIBP_CB };
            PapUI = new UIElement[] { SysPAPLbl, SysPAPValUpDown, DiaPAPLbl, DiaPAPValUpDown, ZeroPAPCB, Pcwp_CB };
            PCWPUI = new UIElement[] { PCWPLbl, PcwpValUpDown };
            CvpUI = new UIElement[] { CVPValUpDown, CVPLbl, ZeroCVPCB };
            IcpUI = new UIElement[] { ICPLbl, ICPValUpDown, ICPWaveTypeLbl, ICPWaveTypeCB, ZeroICPCB };
            t1UI = new UIElement[] { T1ValUpDown, T1Lbl };
            t2UI = new UIElement[] { T2ValUpDown, T2Lbl, RoomTempCB };
            FmUI = new UIElement[] { FHRDecelLbl, FHRDecelCB, FHRLbl, FHRValUpDown, TocoContBetLbl, TocoBetValUpDown, TocoContrDurLbl, TocoDurValUpDown, TocoHtLbl, TocoHtValUpDown, FMLine};
            saveUI = new UIElement[] { saveTheStateBtn, SavedStateLbl, SavedStateText };

            // set up for model config and listen for when the event comes from the client
            modelCfgCont = ModelConfigControllerClient.Instance;
            // The configuration may arrive later on another thread, so the handler marshals its UI
            // work through the dispatcher.
            modelCfgCont.ModelConfigUpdatedEvent += HandleModelConfigEvent;

            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
            // HandleLblTimer uses the dispatcher.
            timer.Elapsed += HandleLblTimer;
            timer.Enabled = false;
        }

        ~GenericSimControlUI()
        {
            // Detaches from the long-lived singleton so it no longer calls into this control.
            if (modelCfgCont != null)
            {
                modelCfgCont.ModelConfigUpdatedEvent -= HandleModelConfigEvent;
            }
        }

        /// <summary>
        /// Wires the panel to its controllers. A fresh image capture controller is created and
        /// subscribed on every call, even when the other dependencies are null. Only with both
        /// controllers present are the combo boxes defaulted, the UI filled from the controller,
        /// and started set.
        /// </summary>
        internal void Start(CommController commCont, ManualVitalsController vitalsCont)
        {
            imgCaptureCont = new ImageCaptureConfigController();
            imgCaptureCont.VitalsValueFromImageEvent += ImgCaptureCont_VitalsValueFromImageEvent;
            imgCaptureCont.ResetVitalsImageEvent += ImgCaptureCont_ResetVitalsImageEvent;
            vbCont = vitalsCont;

            if (commCont != null && vbCont != null)
            {
                // A negative index means nothing is selected yet, so a default is chosen; an
                // existing user choice survives a restart.
                if (ECGRhythmCB.SelectedIndex < 0)
                {
                    ECGRhythmCB.SelectedIndex = ECGRhythmViewList.DefaultRhythmIndex;
                }
                if (ExtraSystoleCB.SelectedIndex < 0)
                {
                    ExtraSystoleCB.SelectedIndex = ExtraSystoleViewList.DefaultESIndex;
                }
                // Subscribed only after the default selection is applied, so setting the default
                // does not send an extra systole command to the controller.
                ExtraSystoleCB.SelectionChanged += ExtraSystoleCB_SelectionChanged;

                // Runs before started is set to true, so SelectECGBtn_Click stays inert during
                // this first fill.
                RefreshVitalsUI();

                started = true;
            }
            else
            {
                logger.Error("Cannot Start Manual Control of Vital Signs, one or more dependent objects were null.");
            }
        }

        /// <summary>
        /// Starts screen image capture only when the current model description contains VB4 and
        /// Start has created the capture controller; for other models it silently does nothing, and
        /// it only logs when the controller is missing.
        /// </summary>
        internal void StartImgCaptureController()
        {
            // start image capture computerized vitals values feature if VB4
            if (modelConfig.desc.Contains("VB4") && imgCaptureCont != null)
            {
                imgCaptureCont.Start();
            }
            else
            {
                if(imgCaptureCont == null)
                {
                    logger.Warn("Cannot start image capture controller, it is null.");
                }
            }
        }

        internal void StopImgCaptureController()
        {
            if (imgCaptureCont != null)
            {
                imgCaptureCont.Stop();
            }
            else
            {
                logger.Warn("Cannot stop image capture controller, it is null.");
            }
        }

        /// <summary>
        /// Capture stops whenever the panel is hidden; HandleModelConfigEvent restarts it only
        /// while the panel is visible.
        /// </summary>
        internal void NotifyUIHidden()
        {
            StopImgCaptureController();
        }

        /// <summary>
        /// Collapsed, unlike Hidden, removes the controls from layout so the remaining rows close
        /// up.
        /// </summary>
        private void configUI(UIElement[] ui, bool show)
        {
            foreach (UIElement e in ui)
            {
                if (show) { e.Visibility = Visibility.Visible; }
                else { e.Visibility = Visibility.Collapsed; }
            }
        }

        /// <summary>
        /// Tears down what Start set up so that a later Start begins clean. It closes any open
        /// capture window, detaches from and drops the capture controller, and releases the OCR
        /// engine. The ExtraSystoleCB handler is removed only if Start added it, so repeated Start
        /// and Stop cycles never stack duplicate handlers.
        /// </summary>
        public void Stop()
        {
            if (imageConfigUI != null)
            {
                imageConfigUI.Close();
                imageConfigUI = null;
            }

            // cleanup, note if this is called from start
            // then both of these are null and we won't throw
            if (imgCaptureCont != null)
            {
                imgCaptureCont.VitalsValueFromImageEvent -= ImgCaptureCont_VitalsValueFromImageEvent;
                imgCaptureCont.ResetVitalsImageEvent -= ImgCaptureCont_ResetVitalsImageEvent;
                imgCaptureCont = null;

                // Release the OCR engine
                Images2TextUtils.StopTextEngine();
            }

            // setup for next time
            if (started)
            {
                ExtraSystoleCB.SelectionChanged -= ExtraSystoleCB_SelectionChanged;
            }
            started = false;
        }

        // BEGIN image capture related helpers

        private NumericUpDown GetNumericUpDownForVitalsType(VitalsImageCaptureType t)
        {
            // Maps a captured vital to the control that shows its first value; ABP is mapped to
            // the systolic blood-pressure control. Types not listed return null and callers then
            // skip them.
            switch (t)
            {
                case VitalsImageCaptureType.HR:
                    return HRValUpDown;
                case VitalsImageCaptureType.SPO2:
                    return SpO2ValUpDown;
                case VitalsImageCaptureType.RR:
                    return RRValUpDown;
                case VitalsImageCaptureType.ABP:
                    return SysBPValUpDown;
                case VitalsImageCaptureType.PAP:
                    return SysPAPValUpDown;
                case VitalsImageCaptureType.PCWP:
                    return PcwpValUpDown;
                case VitalsImageCaptureType.CVP:
                    return CVPValUpDown;
                case VitalsImageCaptureType.ICP:
                    return ICPValUpDown;
                case VitalsImageCaptureType.ETCO2:
                    return CO2ValUpDown;
                case VitalsImageCaptureType.T1:
                    return T1ValUpDown;
                case VitalsImageCaptureType.T2:
                    return T2ValUpDown;
            }
            return null;
        }

        private NumericUpDown Get2ndNumericUpDownForVitalsType(VitalsImageCaptureType t)
        {
            // Only the two pressure types carry a second, diastolic value; every other type
            // returns null so callers skip the second update.
            switch (t)
            {
                case VitalsImageCaptureType.ABP:
                    return DiaBPValUpDown;
                case VitalsImageCaptureType.PAP:
                    return DiaPAPValUpDown;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Handles a reset from image capture by returning the primary and, for ABP and PAP,
        /// diastolic controls to the normal grey border and re-enabling manual entry.
        /// </summary>
        private void SetValUpDownStateEnabled(VitalsImageCaptureType t)
        {
            // Capture events can arrive off the UI thread, and WPF controls may only be touched on
            // it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                NumericUpDown ctrTypeValUpDown = GetNumericUpDownForVitalsType(t);
                if (ctrTypeValUpDown != null)
                {
                    // If we want to highlight the border of the UpDown, this is how we do it!
                    ctrTypeValUpDown.BorderBrush = Brushes.LightGray;
                    ctrTypeValUpDown.IsEnabled = true;
                }

                NumericUpDown ctr2ndTypeValUpDown = Get2ndNumericUpDownForVitalsType(t);
                if (ctr2ndTypeValUpDown != null)
                {
                    // If we want to highlight the border of the UpDown, this is how we do it!
                    ctr2ndTypeValUpDown.BorderBrush = Brushes.LightGray;
                    ctr2ndTypeValUpDown.IsEnabled = true;
                }
            });
        }

        /// <summary>
        /// Writes values read from a screen image into the matching controls. Each change is first
        /// checked by ImageCaptureValueChangeLimits against the control's current value. An
        /// accepted value is stored and the control is disabled with a cyan border, marking it as
        /// driven by capture. A rejected value leaves the old value and an orange-red, enabled
        /// control so the user can enter it by hand.
        /// </summary>
        private void UpdateValueFromImageCapture(VitalsImageCaptureType t, double val, double val2)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                NumericUpDown ctrTypeValUpDown = GetNumericUpDownForVitalsType(t);
                if (ctrTypeValUpDown != null)
                {
                    // The cast assumes the control already holds a value; a null Value would throw
                    // here.
                    bool validValueChange = ImageCaptureValueChangeLimits.CheckIfChangeValid(t, (double)ctrTypeValUpDown.Value, val);
                    if (validValueChange)
                    {
                        ctrTypeValUpDown.Value = val;

                        // A control already disabled by an earlier accepted capture keeps its cyan
                        // state, so only the value is refreshed.
                        if (ctrTypeValUpDown.IsEnabled) // Note that we detect that the border highlight has already been set and not reset it
                        {
                            // If we want to highlight the border of the UpDown, this is how we do it!
                            ctrTypeValUpDown.BorderBrush = Brushes.Cyan;
                            ctrTypeValUpDown.IsEnabled = false;
                        }
                    }
                    else
                    {
                        // If we want to highlight the border of the UpDown, this is how we do it!
                        ctrTypeValUpDown.BorderBrush = Brushes.OrangeRed;
                        ctrTypeValUpDown.IsEnabled = true;
                    }
                }

                // The diastolic control is validated separately against val2, so systolic may be
                // accepted while diastolic is rejected.
                NumericUpDown ctr2ndTypeValUpDown = Get2ndNumericUpDownForVitalsType(t);
                if (ctr2ndTypeValUpDown != null)
                {
                    bool validValueChange = ImageCaptureValueChangeLimits.CheckIfChangeValid(t, (double)ctr2ndTypeValUpDown.Value, val2);
                    if (validValueChange)
                    {
                        ctr2ndTypeValUpDown.Value = val2;

                        if (ctr2ndTypeValUpDown.IsEnabled) // Note that we detect that the border highlight has already been set and not reset it
                        {
                            // If we want to highlight the border of the UpDown, this is how we do it!
                            ctr2ndTypeValUpDown.BorderBrush = Brushes.Cyan;
                            ctr2ndTypeValUpDown.IsEnabled = false;
                        }
                    }
                    else
                    {
                        // If we want to highlight the border of the UpDown, this is how we do it!
                        ctr2ndTypeValUpDown.BorderBrush = Brushes.OrangeRed;
                        ctr2ndTypeValUpDown.IsEnabled = true;
                    }
                }
            });
        }

        // END image capture related helpers

        private void ImgCaptureCont_ResetVitalsImageEvent(object sender, VitalsImageCaptureType t)
        {
            // Called for each reset notification to hand the control back to the user.
            SetValUpDownStateEnabled(t);
        }

        private void ImgCaptureCont_VitalsValueFromImageEvent(object sender, VitalsValFromImageEventArgs e)
        {
            // Value2 only matters for ABP and PAP, the types that have a second control.
            UpdateValueFromImageCapture(e.VitalsType, e.Value, e.Value2);
        }

        /// <summary>
        /// Applies a new model configuration to the panel. The configuration is stored first so
        /// that StartImgCaptureController sees it, then each feature group is shown or collapsed on
        /// the UI thread. A null configuration is ignored and the panel keeps its previous layout.
        /// </summary>
        private void HandleModelConfigEvent(object sender, ModelConfigEventArgs e)
        {
            if (e.Config != null)
            {
                modelConfig = e.Config;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    configUI(FmUI, e.Config.IsFM);
                    configUI(saveUI, e.Config.SavedStatesEnabled);

                    configUI(spO2UI, e.Config.SpO2);
                    // When the model has no blood pressure, the NIBP controls keep whatever
                    // visibility they already had.
                    if (e.Config.HasBP)
                    {
                        configUI(BPUI, e.Config.NIBP);
                    }
                    configUI(ecgUI, e.Config.ECG);
                    configUI(co2UI, e.Config.CO2);
                    configUI(AbpUI, e.Config.ABP);
                    configUI(CvpUI, e.Config.CVP);

                    // hide this out since the VB3 does not support this and another code change
                    // will break it out when we start to utilize PCWP again
                    configUI(PapUI, e.Config.PAP);
                    // PCWP controls start hidden; Pcwp_CB_Click shows them when the user switches
                    // to PCWP.
                    configUI(PCWPUI, false);

                    configUI(IcpUI, e.Config.ICP);

                    configUI(t1UI, e.Config.T1);
                    // if we don't have T1 (like in the case of VB3 currently in the same model config) change the label for T2
                    if (!e.Config.T1)
                    {
                        // The label is only changed here and never restored in this method;
                        // TempF_CB_Click later rewrites it with a unit.
                        T2Lbl.Text = "Temp.";
                    }
                    configUI(t2UI, e.Config.T2);

                    // Firmware versions beginning with 3. get no PCWP toggle or defibrillator
                    // button, even though their groups were just made visible.
                    if(VitalsBridgeProperties.FirmwareVer.StartsWith("3."))
                    {
                        Pcwp_CB.Visibility = DefibBtn.Visibility = Visibility.Collapsed;
                    }

                    // if we have ECG and we have the compression feature via the API, show the compression checkbox
                    if(e.Config.ECG && VitalsBridgeProperties.ECGCompressionsCapable)
                    {
                        // Shown here as an extra step because the compression checkbox is part of
                        // ecgUI and would otherwise depend only on the ECG flag.
                        ComprCB.Visibility = Visibility.Visible;
                    }

                    // if this is VB4 then enable the imgage captures controller window
                    if (e.Config.desc.Contains("VB4"))
                    {
                        CaptureFromScreenBtn.Visibility = Visibility.Visible;

                        // Capture is started only while the panel is on screen; otherwise
                        // NotifyUIHidden's stop stays in effect.
                        if (IsVisible)
                        {
                            StartImgCaptureController();
                        }
                    }
                    else
                    {
                        CaptureFromScreenBtn.Visibility = Visibility.Collapsed;
                    }
                });
            }
        }

        /// <summary>
        /// Parses a text box as a whole number, adds offset and clamps to minVal..maxVal, rewriting
        /// the text when clamping changed it. For example, text 98 with offset 5 and maxVal 100
        /// gives 100 and the box then shows 100. Text that is not a non-negative integer throws
        /// from Convert.ToUInt32.
        /// </summary>
        private int TextToIntVital(TextBox tBox, int minVal, int maxVal, int offset)
        {
            int ret = (int)Convert.ToUInt32(tBox.Text) + offset;
            if (ret < minVal) { ret = minVal; }
            if (ret > maxVal) { ret = maxVal; }
            if (!tBox.Text.Equals("" + ret))
            {
                tBox.Text = "" + ret;
            }
            return ret;
        }

        /// <summary>
        /// Double version of TextToIntVital; a rewritten value is formatted with one decimal, so 37
        /// plus 0.25 shows as 37.3 while 37.25 is returned.
        /// </summary>
        private double TextToDoubleVital(TextBox tBox, double minVal, double maxVal, double offset)
        {
            double ret = Convert.ToDouble(tBox.Text) + offset;
            if (ret < minVal) { ret = minVal; }
            if (ret > maxVal) { ret = maxVal; }
            if (!tBox.Text.Equals("" + ret))
            {
                tBox.Text = String.Format("{0:0.0}", ret);
            }
            return ret;
        }

        /// <summary>
        /// Checked means the vital is overridden off. With the default over2 of Ignore, only over1
        /// == Off checks the box. For temperatures, a T2 override of Off also checks it.
        /// </summary>
        private void UpdateCheckboxWithOverride(CheckBox cb, VitalsOverrideType over1, VitalsOverrideType over2 = VitalsOverrideType.Ignore)
        {
            if (over1 == VitalsOverrideType.Off || over2 == VitalsOverrideType.Off)
            {
                cb.IsChecked = true;
            }
            else
            {
                cb.IsChecked = false;
            }
        }

        /// <summary>
        /// Checked only while the pressure is zeroing; every other zero state unchecks the box.
        /// </summary>
        private void UpdateCheckboxWithZero(CheckBox cb, IBPZeroStateType zero)
        {
            if (zero == IBPZeroStateType.Zeroing)
            {
                cb.IsChecked = true;
            }
            else
            {
                cb.IsChecked = false;
            }
        }

        /// <summary>
        /// Copies the controller's current vitals, overrides and waveforms into the controls on the
        /// UI thread. Each section runs only when the model supports that vital. Nothing happens
        /// before Start has stored a controller.
        /// </summary>
        internal void RefreshVitalsUI()
        {
            if (vbCont != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    VitalsData v = vbCont.CurrVitals;
                    VitalsOverride vo = vbCont.CurrOverrides;
                    HRValUpDown.Value = v.hr;
                    SpO2ValUpDown.Value = v.spO2;

                    UpdateCheckboxWithOverride(SpO2ProbeOffCB, vo.spo2Override);
                    // Computed only for the log line, to record the override next to the checkbox
                    // state it produces.
                    bool probeOff = (vo.spo2Override == VitalsOverrideType.Off);
                    logger.Info("SpO2 override is {0}, checkbox should be {1}", vo.spo2Override, probeOff);
                    if (VitalsBridgeProperties.ModelConfig.NIBP)
                    {
                        // Goes through SetBP so an invalid stored pair is corrected before display
                        // and the corrected values, with a mean, are sent back to the controller.
                        SetBP(v.sbp, v.dbp, CmdType.SysNIBP);
                        UpdateCheckboxWithOverride(NIBP_CB, vo.nibpOverride);
                    }
                    if (VitalsBridgeProperties.ModelConfig.HasRR)
                    {
                        RRValUpDown.Value = v.rr;
                    }
                    if (VitalsBridgeProperties.ModelConfig.ECG)
                    {
                        UpdateCheckboxWithOverride(ECG_CB, vo.ecgOverride);

                        // A negative auto-rhythm means no known rhythm, so the combo and label are
                        // left unchanged.
                        if (vbCont.CurrECG.ecgAutoRhythm >= 0)
                        { ECGRhythmCB.SelectedValue = vbCont.CurrECG.ecgAutoRhythm; CurrECGLbl.Text = vbCont.CurrECG.ecgAutoRhythm.ToString(); }
                        // The extra-systole values below are read after this refresh of the
                        // controller's ECG data.
                        vbCont.RefreshECG();
                        if (vbCont.CurrECG.extraSystoleFreq >= 0) { ExtraSystoleSlider.Value = vbCont.CurrECG.extraSystoleFreq; }
                        if (vbCont.CurrECG.extraSystoleType >= 0) { ExtraSystoleCB.SelectedValue = vbCont.CurrECG.extraSystoleType; }
                        if (VitalsBridgeProperties.ECGCompressionsCapable)
                        {
                            // A rate above 10 counts as compressions in progress and turns the
                            // compression controls on; 10 or less is shown as off with a rate of
                            // 0.
                            if (vbCont.ECGCompressionRate > 10)
                            {
                                ComprCB.Visibility = Visibility.Visible;
                                ComprCB.IsChecked = true;
                                ComprValUpDown.Value = vbCont.ECGCompressionRate;
                            }
                            else
                            {
                                ComprCB.IsChecked = false;
                                ComprValUpDown.Value = 0;
                            }
                        }
                    }
                    if (VitalsBridgeProperties.ModelConfig.HasTemperature)
                    {
                        UpdateCheckboxWithOverride(RoomTempCB, vo.temp1Override, vo.temp2Override);
                    }
                    if (VitalsBridgeProperties.ModelConfig.ABP)
                    {
                        UpdateCheckboxWithZero(ZeroBPCB, vo.abpZeroState);
                    }
                    if (VitalsBridgeProperties.ModelConfig.PAP)
                    {
                        SetBP(v.sPAP, v.dPAP, CmdType.SysPAP);
                        UpdateCheckboxWithZero(ZeroPAPCB, vo.papZeroState);
                    }
                    if (VitalsBridgeProperties.ModelConfig.CVP)
                    {
                        CVPValUpDown.Value = v.CVP;
                        UpdateCheckboxWithZero(ZeroCVPCB, vo.cvpZeroState);
                    }
                    if (VitalsBridgeProperties.ModelConfig.ICP)
                    {
                        ICPValUpDown.Value = v.AUXP;
                        UpdateCheckboxWithZero(ZeroICPCB, vo.icpZeroState);
                    }
                    if (VitalsBridgeProperties.ModelConfig.CO2)
                    {
                        int i = (int)vbCont.CurrCO2Shape;
                        // Only shape indices 0 to 3 are selected; any other value leaves the combo
                        // as it was.
                        if (i >= 0 && i <= 3) { CO2ShapeCB.SelectedIndex = i; }
                        CO2ValUpDown.Value = v.etCO2;
                        UpdateCheckboxWithOverride(CO2_CB, vo.co2Override);
                    }
                    if (VitalsBridgeProperties.ModelConfig.IsFM)
                    {
                        Toco t = vbCont.CurrToco;
                        Fhr f = vbCont.CurrFhr;
                        // When a control already shows the wanted value, assigning it again would
                        // not change the control. The setter is then called directly so the
                        // controller still receives the value either way; the same pattern repeats
                        // for each toco and FHR value below.
                        if (TocoHtValUpDown.Value != t.AutoMaxHt)
                        {
                            TocoHtValUpDown.Value = t.AutoMaxHt;
                        }
                        else
                        {
                            vbCont.SetTocoMaxHt(t.AutoMaxHt);
                        }
                        if (TocoDurValUpDown.Value != t.AutoContrDur)
                        {
                            TocoDurValUpDown.Value = t.AutoContrDur;
                        }
                        else
                        {
                            vbCont.SetTocoContractionDurSecs(t.AutoContrDur);
                        }
                        if (TocoBetValUpDown.Value != t.AutoBetDur)
                        {
                            TocoBetValUpDown.Value = t.AutoBetDur;
                        }
                        else
                        {
                            vbCont.SetTocoBetweenContractionDurSecs(t.AutoBetDur);
                        }

                        // A negative variability value leaves the deceleration combo unchanged.
                        if (f.fhrVar >= 0) { FHRDecelCB.SelectedIndex = (int)f.fhrVar; }
                        if (FHRValUpDown.Value != f.fhrAuto)
                        {
                            FHRValUpDown.Value = f.fhrAuto;
                        }
                        else
                        {
                            vbCont.SetFhrAuto(f.fhrAuto);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Resends the stored CO2, SpO2, both temperatures, FHR and toco timings to the controller
        /// without touching the UI. There is no null check, so it may only be called after Start
        /// has stored a controller.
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
        /// Sends the selected rhythm and then the current heart rate; the Ignore entry sends
        /// nothing but still updates the label. The cast requires a selection, and nothing happens
        /// before Start completes.
        /// </summary>
        private void SelectECGBtn_Click(object sender, RoutedEventArgs e)
        {
            if (started)
            {
                ECGAutoRhythmType selType = (ECGAutoRhythmType)ECGRhythmCB.SelectedValue;
                if (vbCont != null && selType != ECGAutoRhythmType.Ignore)
                {
                    vbCont.ECGRhythm(selType);
                    vbCont.HeartRate(Convert.ToInt32(HRValUpDown.Value));
                }
                CurrECGLbl.Text = selType.ToString();
            }
        }

        /// <summary>
        /// Sends the extra-systole type together with the slider's frequency, so a change to either
        /// control resends both; the Ignore type sends nothing.
        /// </summary>
        private void UpdateExtraSystole()
        {
            ECGExtraSystoleType esType = (ECGExtraSystoleType)ExtraSystoleCB.SelectedValue;
            if (vbCont != null && esType != ECGExtraSystoleType.Ignore)
            {
                vbCont.ECGExtraSystole(esType, (int)ExtraSystoleSlider.Value);
            }
        }

        /// <summary>
        /// Checked means ECG is overridden off. In that case the rhythm, extra-systole and
        /// defibrillation controls are hidden but keep their layout space. Unchecking shows them
        /// again, except the defibrillation controls on firmware 3.x.
        /// </summary>
        private void ECG_CB_Click(object sender, RoutedEventArgs e)
        {
            VitalsOverrideType newType;

            if (ECG_CB.IsChecked == true)
            {
                ECGRhythmCB.Visibility = ExtraSystoleCB.Visibility = ExtraSystoleSlider.Visibility = DefibBtn.Visibility = DEFIB_CB.Visibility = SelectECGBtn.Visibility = Visibility.Hidden;
                newType = VitalsOverrideType.Off;
            }
            else
            {
                ECGRhythmCB.Visibility = ExtraSystoleCB.Visibility = ExtraSystoleSlider.Visibility = DefibBtn.Visibility = DEFIB_CB.Visibility = SelectECGBtn.Visibility = Visibility.Visible;
                if (VitalsBridgeProperties.FirmwareVer.StartsWith("3."))
                {
                    DefibBtn.Visibility = DEFIB_CB.Visibility = Visibility.Collapsed;
                }
                newType = VitalsOverrideType.On;
            }

            if (vbCont != null)
            {
                vbCont.OverrideECGState(newType);
                logger.Info("Setting ECG Override State to {0}", newType.ToString());
            }
        }

        /// <summary>
        /// After the defibrillation command completes, waits one second and, if the restart
        /// checkbox is checked, re-sends the selected rhythm. SelectECGBtn_Click ignores its
        /// arguments, so null is passed.
        /// </summary>
        private async void DefibBtn_Click(object sender, RoutedEventArgs e)
        {
            if (vbCont != null)
            {
                await vbCont.Defib();
                // delay a second then restart the rhythm if the restart checkbox is checked
                await System.Threading.Tasks.Task.Delay(1000);
                if (DEFIB_CB.IsChecked.Value)
                {
                    SelectECGBtn_Click(this, null); //re-select ECG Rhythm
                }
            }
        }

        private void ExtraSystoleCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateExtraSystole();
        }

        private void ExtraSystoleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateExtraSystole();
        }

        private void HRValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.HeartRate(Convert.ToInt32(HRValUpDown.Value));
            }
        }

        private void SpO2ValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.Spo2(Convert.ToInt32(SpO2ValUpDown.Value));
            }
        }

        /// <summary>
        /// Systolic goes through SetSys so the user can type a systolic at or below the current
        /// diastolic without it being corrected at once.
        /// </summary>
        private void SysBPValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                SetSys(Convert.ToInt32(SysBPValUpDown.Value), Convert.ToInt32(DiaBPValUpDown.Value), CmdType.SysNIBP);
            }
        }

        /// <summary>
        /// Diastolic edits go straight to SetBP, so a diastolic at or above systolic is pulled down
        /// immediately.
        /// </summary>
        private void DiaBPValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                SetBP(Convert.ToInt32(SysBPValUpDown.Value), Convert.ToInt32(DiaBPValUpDown.Value), CmdType.DiaNIBP);
            }
        }

        private void SysPAPValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                SetSys(Convert.ToInt32(SysPAPValUpDown.Value), Convert.ToInt32(DiaPAPValUpDown.Value), CmdType.SysPAP);
            }
        }

        private void DiaPAPValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                SetBP(Convert.ToInt32(SysPAPValUpDown.Value), Convert.ToInt32(DiaPAPValUpDown.Value), CmdType.DiaPAP);
            }
        }

        private void CVPValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.CentralVP(Convert.ToInt32(CVPValUpDown.Value));
            }
        }

        private void ICPValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.IntracranialP(Convert.ToInt32(ICPValUpDown.Value));
            }
        }

        private void CO2ValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.EndTidalCO2(Convert.ToInt32(CO2ValUpDown.Value));
            }
        }

        private void RRValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.RespRate(Convert.ToInt32(RRValUpDown.Value));
            }
        }

        /// <summary>
        /// Disables PCWP and defibrillation controls without hiding them.
        /// </summary>
        internal void DisableUIElementsForLegacyVB()
        {
            PcwpValUpDown.IsEnabled = DefibBtn.IsEnabled = Pcwp_CB.IsEnabled = PCWPLbl.IsEnabled = false;
        }

        private void ZeroBPCB_Click(object sender, RoutedEventArgs e)
        {
            if (vbCont != null)
            {
                // IsChecked.Value assumes a two-state checkbox; an indeterminate state would
                // throw.
                vbCont.ZeroABP(ZeroBPCB.IsChecked.Value);
            }
        }

        private void ZeroPAPCB_Click(object sender, RoutedEventArgs e)
        {
            if (vbCont != null)
            {
                vbCont.ZeroPAP(ZeroPAPCB.IsChecked.Value);
            }
        }

        private void ZeroICPCB_Click(object sender, RoutedEventArgs e)
        {
            if (vbCont != null)
            {
                vbCont.ZeroICP(ZeroICPCB.IsChecked.Value);
            }
        }

        private void ZeroCVPCB_Click(object sender, RoutedEventArgs e)
        {
            if (vbCont != null)
            {
                vbCont.ZeroCVP(ZeroCVPCB.IsChecked.Value);
            }
        }

        private void TocoBetValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.SetTocoBetweenContractionDurSecs(Convert.ToInt32(TocoBetValUpDown.Value));
            }
        }

        private void TocoDurValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.SetTocoContractionDurSecs(Convert.ToInt32(TocoDurValUpDown.Value));
            }
        }

        private void TocoHtValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {

            if (vbCont != null)
            {
                vbCont.SetTocoMaxHt(Convert.ToInt32(TocoHtValUpDown.Value));
            }
        }

        private void FHRValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                vbCont.SetFhrAuto(Convert.ToInt32(FHRValUpDown.Value));
            }
        }

        /// <summary>
        /// Null values are skipped; a Fahrenheit display value is converted to Celsius first, for
        /// example 98.6 becomes 37.0.
        /// </summary>
        private void T1ValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                if (T1ValUpDown.Value != null)
                {
                    double celsiusTemp = (double)T1ValUpDown.Value;
                    if (useDegreesF)
                    {
                        celsiusTemp = GetTemperatureInCelsius(celsiusTemp);
                    }

                    vbCont.Temperature(celsiusTemp, CmdType.T1);
                }
            }
        }

        private void T2ValUpDown_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (vbCont != null)
            {
                if (T2ValUpDown.Value != null)
                {
                    double celsiusTemp = (double)T2ValUpDown.Value;
                    if (useDegreesF)
                    {
                        celsiusTemp = GetTemperatureInCelsius(celsiusTemp);
                    }

                    vbCont.Temperature(celsiusTemp, CmdType.T2);
                }
            }
        }

        /// <summary>
        /// Handles a systolic edit for NIBP or PAP. Any pending debounce timer for that type is
        /// stopped. A valid pair with diastolic below systolic is sent at once. Otherwise only the
        /// systolic is shown, and a 700 ms one-shot timer is started that SysTimerHelper uses to
        /// correct the pair. Each further keystroke stops and restarts the timer, so the correction
        /// waits until typing pauses.
        /// </summary>
        private void SetSys(int sys, int dia, CmdType bpType)
        {
            if (keyboardInterval.TryGetValue(bpType, out Timer tmr))
            {
                tmr.Stop();
            }
            if (dia < sys)
            {
                SetBP(sys, dia, bpType);
            }
            else
            {
                // Only the systolic types are handled; other types fall through without updating a
                // control.
                switch (bpType)
                {
                    case CmdType.SysNIBP:
                        SysBPValUpDown.Value = sys;
                        break;

                    case CmdType.SysPAP:
                        SysPAPValUpDown.Value = sys;
                        break;
                }

                // after a delay of 700ms without a diastolic being typed, move diastolic below systolic for a valid pressure
                if (!keyboardInterval.ContainsKey(bpType))
                {
                    // AutoReset false makes the timer fire once per Start, and the single instance
                    // is reused for later edits of the same type.
                    Timer newTmr = new Timer(700) { AutoReset = false };
                    newTmr.Elapsed += SysTimerHelper;
                    keyboardInterval.Add(bpType, newTmr);
                }

                if (keyboardInterval.TryGetValue(bpType, out Timer t))
                {
                    t.Start();
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when a debounce timer expires and identifies the pressure
        /// type by comparing sender with the stored timers. It then calls SetBP on the UI thread
        /// with the values shown at that moment, so a diastolic typed during the wait is honoured.
        /// </summary>
        private void SysTimerHelper(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (keyboardInterval.TryGetValue(CmdType.SysNIBP, out Timer nibpTmr) && sender == nibpTmr)
                {
                    SetBP(Convert.ToInt32(SysBPValUpDown.Value), Convert.ToInt32(DiaBPValUpDown.Value), CmdType.SysNIBP);
                }
                else if (keyboardInterval.TryGetValue(CmdType.SysPAP, out Timer papTmr) && sender == papTmr)
                {
                    SetBP(Convert.ToInt32(SysPAPValUpDown.Value), Convert.ToInt32(DiaPAPValUpDown.Value), CmdType.SysPAP);
                }
            });
        }

        /// <summary>
        /// Enforces diastolic below systolic, shows the pair and sends it to the controller. For
        /// example sys 50 with dia 60 becomes dia 48, and sys 1 clamps dia to 0. For NIBP the mean
        /// is also sent using integer division: sys 120 and dia 80 give 80 + 40/3 = 93. PAP sends
        /// no mean.
        /// </summary>
        private void SetBP(int sys, int dia, CmdType bpType)
        {
            if (dia >= sys)
            {
                // The 2 mmHg gap keeps the corrected pair strictly ordered.
                dia = sys - 2;
                if (dia < 0)
                {
                    dia = 0;
                }
            }

            if (bpType.Equals(CmdType.SysNIBP) || bpType.Equals(CmdType.DiaNIBP))
            {
                SysBPValUpDown.Value = sys;
                DiaBPValUpDown.Value = dia;
            }
            else if (bpType.Equals(CmdType.SysPAP) || bpType.Equals(CmdType.DiaPAP))
            {
                SysPAPValUpDown.Value = sys;
                DiaPAPValUpDown.Value = dia;
            }

            if (bpType.Equals(CmdType.SysNIBP) || bpType.Equals(CmdType.DiaNIBP))
            {
                int map = dia + ((sys - dia) / 3);
                vbCont.SysBP(sys);
                vbCont.DiaBP(dia);
                vbCont.MeanBP(map);
            }
            else if (bpType.Equals(CmdType.SysPAP) || bpType.Equals(CmdType.DiaPAP))
            {
                vbCont.SysPAP(sys);
                vbCont.DiaPAP(dia);
            }
        }


        /// <summary>
        /// First, note that a check for whether NIBP capable is made in MainWindow before this
        /// function is called.
        /// 
        /// This function prepares the app to use the new VB Batt feature.
        /// Always called on load of app, microcontroller doesn't re-cycle on a WPF program re-launch, so argh.
        /// Load with VB batt out - force override / uncheck checkbox / put nibp in normal controls.
        /// </summary>
        internal void NIBP_BatteryUIInteraction(int batteryCounts)
        {
            // The lock uses two states: low battery checks and disables NIBP_CB, forcing NIBP off.
            // A later reading that is no longer low releases the lock only if the box is in
            // exactly that checked-and-disabled state, so a user's own override is left alone.
            if (VitalsBridgeProperties.ModelConfig.NIBP)
            {
                bool outOfBatteryRange = BatteryLevelsModel.LowBattery(batteryCounts);

                if (outOfBatteryRange)
                {
                    if (NIBP_CB.IsChecked.Value == false)
                    {
                        // Batt is low and needs to be charged, disable the NIBP change UI and use the prior click event to issue NIBP Overrides.
                        NIBP_CB.IsChecked = true;
                        NIBP_CB.IsEnabled = false;
                        SetNIBPOverride();
                    }
                }
                else
                {
                    if (NIBP_CB.IsChecked.Value == true && NIBP_CB.IsEnabled == false)
                    {
                        // Batt isn't low, but VBC is in the locked override state and needs to release its locked override state.
                        NIBP_CB.IsChecked = false;
                        NIBP_CB.IsEnabled = true;
                        SetNIBPOverride();
                    }
                }
            }
        }

        /// <summary>
        /// A disabled box means the battery lock is active, so clicks are ignored then.
        /// </summary>
        private void NIBP_CB_Click(object sender, RoutedEventArgs e)
        {
            if (VitalsBridgeProperties.ModelConfig.NIBP && NIBP_CB.IsEnabled == true) // Disabled when the vb batt. is low
            {
                SetNIBPOverride();
            }
        }

        /// <summary>
        /// Sends the NIBP override matching the checkbox. When turning NIBP back on, it resends the
        /// current blood pressure, through SetSys, and the heart rate by calling their change
        /// handlers, which ignore their arguments.
        /// </summary>
        private void SetNIBPOverride()
        {
            if (VitalsBridgeProperties.ModelConfig.NIBP)
            {
                if (vbCont != null)
                {
                    if (NIBP_CB.IsChecked.Value == true)
                    {
                        vbCont.NIBPOverride(VitalsOverrideType.Off);
                    }
                    else
                    {
                        vbCont.NIBPOverride(VitalsOverrideType.On);
                        SysBPValUpDown_Changed(this, null);
                        HRValUpDown_Changed(this, null);
                    }
                }
            }
        }

        /// <summary>
        /// Checked puts each present temperature channel into room-temperature override and hides
        /// its entry. Unchecking restores the entries, turns the override on and resends each shown
        /// temperature through its change handler, which converts from Fahrenheit when needed.
        /// </summary>
        private void RoomTempBPCB_Click(object sender, RoutedEventArgs e)
        {
            if (VitalsBridgeProperties.ModelConfig.HasTemperature)
            {
                if (vbCont != null)
                {
                    if (RoomTempCB.IsChecked.Value == true)
                    {
                        if (VitalsBridgeProperties.ModelConfig.T1)
                        {
                            T1ValUpDown.Visibility = Visibility.Hidden;
                            // Note we use OVERRIDDEN when in default state as that appears to set t1 to normal room temp, and Overridden
                            // makes immediately change to whatever temp is selected (normalish)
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
                    }
                }
            }
        }
        /// <summary>
        /// Rounded to one decimal; 98.6 F gives (66.6 × 5/9) = 37.0 C.
        /// </summary>
        private double GetTemperatureInCelsius(double degF)
        {
            // celsius = (Fahrenheit - 32) *5/9
            return Math.Round((degF - 32) * (5.0 / 9.0), 1);
        }

        /// <summary>
        /// Rounded to one decimal; 37.0 C gives 66.6 + 32 = 98.6 F. Rounding on each switch can
        /// move a value by up to 0.05 of a degree.
        /// </summary>
        private double GetTemperatureInF(double degC)
        {
            // Fahrenheit = (Celsius * 9/5) + 32
            return Math.Round((degC * 9 / 5) + 32, 1);
        }

        /// <summary>
        /// Switches the display unit and converts both shown temperatures. useDegreesF is set first
        /// so that the temperature handlers, if raised by the new values, read them in the new unit
        /// and still send the same Celsius value. The casts require both controls to hold a value.
        /// </summary>
        private void TempF_CB_Click(object sender, RoutedEventArgs e)
        {
            useDegreesF = TempF_CB.IsChecked.Value;

            if (useDegreesF)
            {
                T1Lbl.Text = "Temp. 1 (deg. F):";
                T1ValUpDown.Value = GetTemperatureInF((double)T1ValUpDown.Value);
                T2Lbl.Text = "Temp. 2 (deg. F):";
                T2ValUpDown.Value = GetTemperatureInF((double)T2ValUpDown.Value);
            }
            else
            {
                T1Lbl.Text = "Temp. 1 (deg. C):";
                T1ValUpDown.Value = GetTemperatureInCelsius((double)T1ValUpDown.Value);
                T2Lbl.Text = "Temp. 2 (deg. C):";
                T2ValUpDown.Value = GetTemperatureInCelsius((double)T2ValUpDown.Value);
            }
        }

        private void CO2ShapeCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any exception from the cast or the controller is swallowed and only written to debug
            // output.
            try
            {
                if (VitalsBridgeProperties.ModelConfig.CO2)
                {
                    if (vbCont != null && CO2ShapeCB.SelectedIndex >= 0)
                    {
                        // The combo index is used directly as the CO2ShapeType value, so item
                        // order must match the enum; -1 (no selection) is skipped.
                        vbCont.UpdateCO2Shape((CO2ShapeType)CO2ShapeCB.SelectedIndex);
                    }
                }
            }
            catch
            {
                System.Diagnostics.Debug.WriteLine("CO2ShapeCB_SelectionChanged: Error");
            }
        }

        /// <summary>
        /// Opens the capture configuration window, creating a new one when none exists or the
        /// previous one is no longer loaded, and otherwise brings the open one to the front.
        /// Without a capture controller it only warns the user.
        /// </summary>
        private void CaptureFromScreen_Click(object sender, RoutedEventArgs e)
        {
            if (imgCaptureCont != null)
            {
                if (imageConfigUI == null || !imageConfigUI.IsLoaded)
                {
                    // Clearing the reference means the following null check always passes and a
                    // fresh window is built.
                    imageConfigUI = null;
                    // Note that if imageConfigUI was in fact in this case a default value is already provided
                    if (imageConfigUI == null)
                    {
                        imageConfigUI = new ImageConfigUI(imgCaptureCont, modelConfig);
                        imageConfigUI.CreateOrResetImageViews();
                    }

                    imageConfigUI.Show();
                }
                else
                {
                    imageConfigUI.Activate();
                }
            }
            else
            {
                logger.Warn("Unable to show ImageConfigUI because imgCaptureCont is null");
                MessageBox.Show("Image Capture System unavailable, plese try in a few seconds", "System Unavailable", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Unchecking hides the rate and sets it to 0, which ends compressions if ComprRate_Changed
        /// is attached to the rate control.
        /// </summary>
        private void ComprCB_Click(object sender, RoutedEventArgs e)
        {
            if (ComprCB.IsChecked == true)
            {
                ComprLbl.Visibility = ComprValUpDown.Visibility = Visibility.Visible;
            }
            else
            {
                ComprLbl.Visibility = ComprValUpDown.Visibility = Visibility.Hidden;
                ComprValUpDown.Value = 0;
            }
        }

        /// <summary>
        /// Sends the rate only when the model has ECG and compressions are supported; a null value
        /// makes the cast throw, and that exception, like any other, only reaches debug output.
        /// </summary>
        private void ComprRate_Changed(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            try
            {
                if (VitalsBridgeProperties.ModelConfig.ECG)
                {
                    if (VitalsBridgeProperties.ECGCompressionsCapable)
                    {
                        if (vbCont != null)
                        {
                            vbCont.SetECGCompressions((int)ComprValUpDown.Value);
                        }
                    }
                }
            }
            catch
            {
                System.Diagnostics.Debug.WriteLine("ComprRate_Changed: Error");
            }
        }


        private void FHRDecelCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (VitalsBridgeProperties.ModelConfig.Fhr)
                {
                    if (vbCont != null && FHRDecelCB.SelectedIndex >= 0)
                    {
                        // The selected index is sent as the deceleration type, so combo order is
                        // significant; -1 is skipped.
                        vbCont.UpdateFHRDecel(FHRDecelCB.SelectedIndex);
                    }
                }
            }
            catch
            {
                System.Diagnostics.Debug.WriteLine("FHRDecelCB_SelectionChanged: Error");
            }
        }

        /// <summary>
        /// Checked hides the SpO2 value and turns the probe off. Unchecking sends None rather than
        /// On, which SaveTheStateBtn_Click mirrors by saving None for an unchecked probe box.
        /// </summary>
        private void SpO2ProbeCB_Click(object sender, RoutedEventArgs e)
        {
            if (SpO2ProbeOffCB.IsChecked == true)
            {
                SpO2ValUpDown.Visibility = Visibility.Hidden;
                if (vbCont != null)
                {
                    vbCont.OverrideSpO2ProbeState(VitalsOverrideType.Off);
                }
            }
            else
            {
                SpO2ValUpDown.Visibility = Visibility.Visible;
                if (vbCont != null)
                {
                    vbCont.OverrideSpO2ProbeState(VitalsOverrideType.None);
                }
            }
        }

        private void ICPWaveTypeCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (vbCont != null)
            {
                // The index is cast to ICPWaveType, so combo order must match the enum.
                vbCont.IntracranialPWaveType((ICPWaveType)ICPWaveTypeCB.SelectedIndex);
            }
        }

        /// <summary>
        /// Switches the pulmonary pressure display between PAP and PCWP. Turning PCWP on first ends
        /// any PAP zeroing and sends that change, then swaps the groups and sends the wedge
        /// pressure.
        /// </summary>
        private void Pcwp_CB_Click(object sender, RoutedEventArgs e)
        {
            if (Pcwp_CB.IsChecked == true)
            {
                if (ZeroPAPCB.IsChecked == true)
                {
                    ZeroPAPCB.IsChecked = false;
                    ZeroPAPCB_Click(this, null);
                }
                configUI(PCWPUI, true);
                configUI(PapUI, false);
                // Pcwp_CB belongs to PapUI, so collapsing that group also hid this checkbox; it is
                // shown again so the user can switch back.
                Pcwp_CB.Visibility = Visibility.Visible;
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
        /// Inverse of UpdateCheckboxWithOverride: checked is Off. Unchecked is On, or None when
        /// UseNoneState is set.
        /// </summary>
        private VitalsOverrideType GetOverridTypeForCheckBox(CheckBox cb, bool UseNoneState = false)
        {
            if (cb.IsChecked == true)
            {
                return VitalsOverrideType.Off;
            }

            if (UseNoneState)
            {
                return VitalsOverrideType.None;
            }
            else
            {
                return VitalsOverrideType.On;
            }
        }

        /// <summary>
        /// Opposite sense to the other override boxes: checked means the PCWP override is On.
        /// </summary>
        private VitalsOverrideType GetOverridTypeForPCWPCB()
        {
            if (Pcwp_CB.IsChecked == true)
            {
                return VitalsOverrideType.On;
            }

            return VitalsOverrideType.Off;
        }

        private IBPZeroStateType GetZeroStateTypeForCheckBox(CheckBox cb)
        {
            if (cb.IsChecked == true)
            {
                return IBPZeroStateType.Zeroing;
            }
            else
            {
                return IBPZeroStateType.NotZeroing;
            }
        }

        /// <summary>
        /// Stores a named snapshot of the current state. Override and zero states are rebuilt from
        /// the checkboxes rather than read from the controller, while vitals, ECG, FHR and toco
        /// come from the controller. Nothing happens without a name, a controller or saved-state
        /// support.
        /// </summary>
        private void SaveTheStateBtn_Click(object sender, RoutedEventArgs e)
        {
            if (VitalsBridgeProperties.ModelConfig.SavedStatesEnabled &&
                !string.IsNullOrEmpty(SavedStateText.Text) &&
                vbCont != null)
            {
                VitalsOverride vo = new VitalsOverride();
                vo.ecgOverride = GetOverridTypeForCheckBox(ECG_CB);
                vo.pcwpOverride = GetOverridTypeForPCWPCB();
                vo.spo2Override = GetOverridTypeForCheckBox(SpO2ProbeOffCB, true);
                // A single room-temperature checkbox drives both channels, so both get the same
                // override.
                vo.temp1Override = vo.temp2Override = GetOverridTypeForCheckBox(RoomTempCB);
                vo.nibpOverride = GetOverridTypeForCheckBox(NIBP_CB);
                vo.co2Override = GetOverridTypeForCheckBox(CO2_CB);
                vo.abpZeroState = GetZeroStateTypeForCheckBox(ZeroBPCB);
                vo.papZeroState = GetZeroStateTypeForCheckBox(ZeroPAPCB);
                vo.cvpZeroState = GetZeroStateTypeForCheckBox(ZeroCVPCB);
                vo.icpZeroState = GetZeroStateTypeForCheckBox(ZeroICPCB);

                // The name is captured here, before the text box is cleared below.
                SavedState s = new SavedState()
                {
                    capno = new Capnograph() { co2Shape = vbCont.CurrCO2Shape },
                    ecg = vbCont.CurrECG,
                    vitalsData = vbCont.CurrVitals,
                    vitalsOverride = vo,
                    fhr = vbCont.CurrFhr,
                    toco = vbCont.CurrToco,
                    name = SavedStateText.Text
                };

                SavedStateLbl.Text = string.Format("Storing {0} to Saved States.", SavedStateText.Text);
                // Starts the 10 second countdown after which HandleLblTimer clears the
                // confirmation text.
                timer.Enabled = true;
                SavedStateText.Text = string.Empty;
                // The event is raised with no null check, so a listener must be attached.
                SavedStateEvent.Invoke(this, new SavedStateAddEventArgs(s));
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the label is cleared through the dispatcher. Disabling
        /// the timer makes the auto-resetting timer act as a one-shot.
        /// </summary>
        private void HandleLblTimer(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SavedStateLbl.Text = string.Empty;
            });
            timer.Enabled = false;
        }

        /// <summary>
        /// Builds the SpO2 diagnostic label, showing ??? for any negative red, infrared or mock
        /// reading; gains are shown as given. For example red 512, infrared 498, gains 3 and 4,
        /// mock -1 give "R:IR 512:498   G 3,4   M ???". It sets Text directly, so it must be called
        /// on the UI thread.
        /// </summary>
        internal void UpdateRedAndIRLvlsLbl(int red, int infrared, int rGain, int irGain, int mock)
        {
            string redStr = "???", irStr = "???", mockStr = "???";
            if(mock >= 0) { mockStr = mock.ToString(); }
            if(red >= 0) { redStr = red.ToString(); }
            if(infrared >= 0) { irStr = infrared.ToString(); }
            string lbl = string.Format("R:IR {0}:{1}   G {2},{3}   M {4}", redStr, irStr, rGain, irGain, mockStr);
            SpO2RandIRLbl.Text = lbl;
        }

        /// <summary>
        /// Checked hides the CO2 value and overrides CO2 off; unchecking shows it and sends On. It
        /// does nothing on models without CO2.
        /// </summary>
        private void CO2_CB_Click(object sender, RoutedEventArgs e)
        {
            if (VitalsBridgeProperties.ModelConfig.CO2)
            {
                VitalsOverrideType newType;

                if (CO2_CB.IsChecked == true)
                {
                    CO2ValUpDown.Visibility = Visibility.Hidden;
                    newType = VitalsOverrideType.Off;
                }
                else
                {
                    CO2ValUpDown.Visibility = Visibility.Visible;
                    newType = VitalsOverrideType.On;
                }

                if (vbCont != null)
                {
                    vbCont.CO2Override(newType);
                }
            }
        }

        /// <summary>
        /// Something a novice clinician would learn, turn off all vitals:
        /// ECG, NIBP, CO2, SPO2 and zero all zeroable vitals.
        /// This can be used to clear manual entries in the GUI when starting new script actions if you want to
        /// start the manikin in a defaulted state.
        /// </summary>
        private void AllVitalsOffButtonClick(object sender, RoutedEventArgs e)
        {
            if (VitalsBridgeProperties.ModelConfig.SpO2)
            {
                // Setting IsChecked in code does not raise Click, so each box below is changed and
                // then its click handler is called directly. Boxes already checked are skipped so
                // their commands are not resent.
                if (SpO2ProbeOffCB.IsChecked == false)
                {
                    SpO2ProbeOffCB.IsChecked = true;
                    SpO2ProbeCB_Click(this, null);
                }
            }

            if (VitalsBridgeProperties.ModelConfig.HasTemperature)
            {
                if (RoomTempCB.IsChecked == false)
                {
                    RoomTempCB.IsChecked = true;
                    RoomTempBPCB_Click(this, null);
                }
            }

            // NIBP is set and resent whenever the box is enabled, even if already checked; a
            // disabled box means the battery lock already holds NIBP off.
            if (VitalsBridgeProperties.ModelConfig.NIBP && NIBP_CB.IsEnabled == true) // Don't ever disable/remove an override when batt is low
            {
                NIBP_CB.IsChecked = true;
                SetNIBPOverride();
            }

            if (VitalsBridgeProperties.ModelConfig.ECG)
            {
                if (ECG_CB.IsChecked == false)
                {
                    ECG_CB.IsChecked = true;
                    ECG_CB_Click(this, null);
                }
            }

            if (VitalsBridgeProperties.ModelConfig.CO2)
            {
                if (CO2_CB.IsChecked == false)
                {
                    CO2_CB.IsChecked = true;
                    CO2_CB_Click(this, null);
                }
            }

            if (VitalsBridgeProperties.ModelConfig.ABP)
            {
                if (ZeroBPCB.IsChecked == false)
                {
                    ZeroBPCB.IsChecked = true;
                    ZeroBPCB_Click(this, null);
                }
            }

            if (VitalsBridgeProperties.ModelConfig.PAP)
            {
                if (ZeroPAPCB.IsChecked == false)
                {
                    ZeroPAPCB.IsChecked = true;
                    ZeroPAPCB_Click(this, null);
                }
            }

            if (VitalsBridgeProperties.ModelConfig.CVP)
            {
                if (ZeroCVPCB.IsChecked == false)
                {
                    ZeroCVPCB.IsChecked = true;
                    ZeroCVPCB_Click(this, null);
                }
            }

            if (VitalsBridgeProperties.ModelConfig.ICP)
            {
                if (ZeroICPCB.IsChecked == false)
                {
                    ZeroICPCB.IsChecked = true;
                    ZeroICPCB_Click(this, null);
                }
            }
        }
    }
}
