/*
 * Provides a service window for reading and adjusting device configuration values and for running
 * an invasive blood pressure calibration. On construction it subscribes to the shared
 * JSONProcessor and ModelConfigControllerClient singletons, asks the ManualVitalsController for
 * the current config, and applies the model configuration to show or collapse groups of controls.
 * Incoming config and status events fill text boxes, enable submit buttons and append battery
 * readings to a CSV file, while each submit button clamps its text box through ValidateTextBox and
 * forwards the value to the controller. The IBP calibration runs as a sequence: the start button
 * creates one or two NewCalController instances, a one-second timer counts down before the entry
 * boxes appear, and submitted points feed the controllers. Their NewCalEvent callbacks send vitals
 * or finished calibration data through the CommController, and the window's timer and event
 * subscriptions are released when it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using NLog;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Interaction logic for ConfigServiceWindow.xaml
    /// </summary>
    public partial class ConfigServiceWindow : Window
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Folder under the user's roaming application data where battery readings are logged;
        /// HandleStatusEvent creates it on demand.
        /// </summary>
        private static readonly string battLogPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VitalsBridgeConnector");
        /// <summary>
        /// CSV file that gets one appended line per status event, in the order date, time, percent,
        /// counts.
        /// </summary>
        private static readonly string battLogFile = System.IO.Path.Combine(battLogPath.ToString(), "battLog.csv");

        /// <summary>
        /// Receives every submitted setting and the vitals set before and after calibration; it
        /// also supplies commCont.
        /// </summary>
        private readonly ManualVitalsController vbCont;
        private readonly CommController commCont;
        private const string IBPCalName = "ServiceCal";
        private JSONProcessor jSONProcessor;
        private ModelConfigControllerClient modelCfgCont;
        /// <summary>
        /// System or single-value cal type of the chosen IBP channel; CalType.Temp marks that no
        /// channel has been chosen yet, which IBPCalStartBtn_Click checks.
        /// </summary>
        private CalType selectedCalType = CalType.Temp;
        /// <summary>
        /// Diastolic partner of selectedCalType; it stays CalType.Temp for channels with no
        /// diastolic value, and then CreateCalConts makes no diastolic controller.
        /// </summary>
        private CalType selectedDiaCalType = CalType.Temp;
        /// <summary>
        /// Collects the values reported by HandleNewCalEvent until a set is complete and sent;
        /// IBPCalSubmitBtn_Click replaces it with a fresh instance for each submitted point.
        /// </summary>
        private BPCal bpCalVitals = new BPCal();
        private const CalType noSelectedCalType = CalType.Temp;
        /// <summary>
        /// These three lists are read together by index: radioButtons[i] selects ibpCalTypes[i] and
        /// ibpDiaCalTypes[i], so their order must stay aligned.
        /// </summary>
        private readonly List<RadioButton> radioButtons;
        private readonly List<CalType> ibpCalTypes;
        private readonly List<CalType> ibpDiaCalTypes;
        /// <summary>
        /// Ticks once a second on a thread-pool thread, which is why its handler marshals UI work
        /// through the dispatcher.
        /// </summary>
        private readonly System.Timers.Timer ibpCalTimer;
        /// <summary>
        /// Seconds left before the entry boxes appear; set from CalController.GetCountdownSecs,
        /// decremented by each tick, and set to -1 by a cancel.
        /// </summary>
        private int ibpCountdown;
        /// <summary>
        /// Replaced on each start; the diastolic controller exists only when selectedDiaCalType is
        /// not CalType.Temp, which with the lists below means ABP or PAP.
        /// </summary>
        private NewCalController newSysCalCont;
        private NewCalController newDiaCalCont;
        /// <summary>
        /// Heart rate sent while waiting after a calibration point; ResetIBPCalVitals sets it back
        /// to 70.
        /// </summary>
        private const int DEFAULT_HR_DURING_IBP_CAL = 100;
        /// <summary>
        /// Groups of controls shown or collapsed together by HandleModelConfigEvent, one group per
        /// model option.
        /// </summary>
        private readonly UIElement[] spO2UI;
        private readonly UIElement[] co2UI;
        private readonly UIElement[] co2MainUI;
        private readonly UIElement[] co2SideUI;
        private readonly UIElement[] NibpUI;
        private readonly UIElement[] AbpUI;
        private readonly UIElement[] PapUI;
        private readonly UIElement[] CvpUI;
        private readonly UIElement[] IcpUI;
        private readonly UIElement[] FmUI;
        private readonly UIElement[] t1UI;
        private readonly UIElement[] t2UI;

        internal ConfigServiceWindow(ManualVitalsController manVbCont) : base()
        {
            // Named XAML elements are only assigned by InitializeComponent, so it must run before
            // the arrays below collect them.
            this.InitializeComponent();
            this.SizeToContent = SizeToContent.WidthAndHeight;

            // setup UI element menus
            this.spO2UI = new UIElement[] {this.SpO2AutoOffSubmitBtn, this.SpO2AutoOffTextBox, this.SpO2AutoOffThresh, this.SpO2FilterAlpha,
                this.SpO2FilterAlphaSubmitBtn, this.SpO2RandIRLbl2, this.SpO2ResetGainBtn, this.SpO2SearchCntSubmitBtn, this.SpO2SearchCntTextBox,
                this.SpO2SearchCntThresh, this.SpO2StableCntSubmitBtn, this.SpO2StableCntThresh
            };
            // Some controls belong to more than one CO2 group; HandleModelConfigEvent applies
            // co2UI, then co2MainUI, then co2SideUI, so the last group containing a control
            // decides its visibility.
            this.co2UI = new UIElement[] { this.CO2AirZeroLbl, this.CO2BaseLbl, this.CO2AirZeroTitleLbl, this.CO2AirZeroCalcBtn,
                this.CO2ZeroBaseBtn, this.CO2ZeroBaseTextBox, this.CO2ZeroBaseTextBox
            };
            this.co2MainUI = new UIElement[] {this.CO2AirflowBaseBtn, this.CO2AirflowBaseLbl, this.CO2AirflowBaseTextBox, this.CO2AirZeroLbl,
                this.CO2AirZeroTitleLbl, this.CO2AirZeroCalcBtn
            };
            this.co2SideUI = new UIElement[] { this.CO2AirZeroLbl, this.CO2AirZeroTitleLbl, this.CO2AirZeroCalcBtn };
            // The IBP calibration controls sit in the ABP group, so they are collapsed whenever
            // the model has no ABP.
            this.AbpUI = new UIElement[] { this.SysLbl, this.SysBox, this.IBPCalStartBtn, this.IBPCalSubmitBtn,
                this.IBPCalLbl, this.IBPCalCancelBtn, this.IBPCalDiagLbl, this.DiaLbl, this.DiaBox, this.PleaseWaitLbl, this.AbpRB,
                this.ConfigIBPButton,
            };
            this.NibpUI = new UIElement[] {this.NIBPPulseHtSubmitBtn, this.NIBPPulseHtTextBox, this.NIBPRdiaSubmitBtn, this.NIBPRdiaTextBox,
                this.NIBPRsysSubmitBtn, this.NIBPRsysTextBox, this.NIBPServoSubmitBtn, this.NIBPServoTextBox
            };
            this.PapUI = new UIElement[] { this.PapRB };
            this.CvpUI = new UIElement[] { this.CvpRB };
            this.IcpUI = new UIElement[] { this.AuxRB };
            this.t1UI = new UIElement[] { this.T1OffLbl, this.T1OffsetSubmitBtn, this.T1OffsetTextBox };
            this.t2UI = new UIElement[] { this.T2OffLbl, this.T2OffsetSubmitBtn, this.T2OffsetTextBox };
            this.FmUI = new UIElement[] {this.TocoMinLbl, this.TocoMaxLbl, this.TocoRawValLbl, this.TocoMinTextBox, this.TocoMaxTextBox,
                this.TocoRawValTextBox, this.TocoMinSubmitBtn, this.TocoMaxSubmitBtn, this.TocoRawValSubmitBtn
            };

            // Radio button vars
            radioButtons = new List<RadioButton>()
            {
                this.AbpRB,
                this.PapRB,
                this.CvpRB,
                this.AuxRB,
            };
            ibpCalTypes = new List<CalType>()
            {
                CalType.ABPSys, CalType.PAPSys, CalType.CVP, CalType.ICP
            };
            // CVP and ICP map to CalType.Temp here, meaning single-value channels that get no
            // diastolic controller.
            ibpDiaCalTypes = new List<CalType>()
            {
                CalType.ABPDia, CalType.PAPDia, CalType.Temp, CalType.Temp
            };

            // timer
            ibpCalTimer = new System.Timers.Timer(1000);
            ibpCalTimer.Elapsed += IbpCalTimer_Elapsed;

            vbCont = manVbCont;
            commCont = vbCont.CommCont;

            // Both sources are singletons that outlive this window, so every handler added here is
            // removed again in ConfigServiceWindow_Closing.
            jSONProcessor = JSONProcessor.Instance;
            jSONProcessor.ConfigDataEvent += HandleConfigDataEvent;
            jSONProcessor.TocoConfigDataEvent += HandleTocoConfigDataEvent;
            jSONProcessor.StatusEvent += HandleStatusEvent;
            jSONProcessor.NIBPDataEvent += this.HandleNIBPDataEvent;
            modelCfgCont = ModelConfigControllerClient.Instance;
            modelCfgCont.ModelConfigUpdatedEvent += HandleModelConfigEvent;

            // Starts disabled; the ResetIBPCalUI call reached through HandleModelConfigEvent
            // re-enables it only for supported IoT versions.
            IBPCalStartBtn.IsEnabled = false;
            Closing += ConfigServiceWindow_Closing;

            // request config data
            vbCont.RequestConfigData();
            // Applies the model configuration already known rather than waiting for the next
            // update, so the right groups are visible at once; the config data requested just
            // before fills the boxes when it arrives.
            HandleModelConfigEvent(this, new ModelConfigEventArgs(VitalsBridgeProperties.ModelConfig));
        }

        /// <summary>
        /// Stops and disposes the timer and detaches every handler, so the singletons no longer
        /// reference this window and no tick or event touches its controls after it closes.
        /// </summary>
        private void ConfigServiceWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.ibpCalTimer.Stop();
            this.ibpCalTimer.Elapsed -= IbpCalTimer_Elapsed;
            this.ibpCalTimer.Dispose();

            this.jSONProcessor.ConfigDataEvent -= HandleConfigDataEvent;
            this.jSONProcessor.TocoConfigDataEvent -= HandleTocoConfigDataEvent;
            this.jSONProcessor.StatusEvent -= HandleStatusEvent;
            this.jSONProcessor.NIBPDataEvent -= this.HandleNIBPDataEvent;

            this.modelCfgCont.ModelConfigUpdatedEvent -= HandleModelConfigEvent;
            Closing -= ConfigServiceWindow_Closing;
        }

        /// <summary>
        /// Uses Collapsed so a disabled option takes no layout space, whereas the IBP step controls
        /// elsewhere use Hidden and keep their space.
        /// </summary>
        private void ShowUI(UIElement[] uiElements, bool show)
        {
            foreach (UIElement uiElem in uiElements)
            {
                if (show)
                {
                    uiElem.Visibility = Visibility.Visible;
                }
                else
                {
                    uiElem.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Ignored when Config is null; Dispatcher.Invoke runs the visibility changes on the UI
        /// thread whichever thread raises the event.
        /// </summary>
        private void HandleModelConfigEvent(object sender, ModelConfigEventArgs e)
        {
            if (e.Config != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ShowUI(this.spO2UI, e.Config.SpO2);
                    ShowUI(this.FmUI, e.Config.IsFM);

                    ShowUI(this.co2UI, e.Config.CO2);
                    ShowUI(this.co2MainUI, e.Config.IsMainstreamCO2);
                    ShowUI(this.co2SideUI, e.Config.IsSidestreamCO2);

                    ShowUI(this.t1UI, e.Config.T1);
                    ShowUI(this.t2UI, e.Config.T2);

                    ShowUI(this.AbpUI, e.Config.ABP);
                    ShowUI(this.PapUI, e.Config.PAP);
                    ShowUI(this.CvpUI, e.Config.CVP);
                    ShowUI(this.IcpUI, e.Config.ICP);
                    // The calibration panel is reset to its start state only when the model has
                    // some IBP channel.
                    if (e.Config.HasIBP)
                    {
                        ResetIBPCalUI();
                    }
                });
            }
        }

        /// <summary>
        /// Copies device config values into the text boxes on the UI thread, then enables the
        /// matching submit buttons, so they become usable once real values have been shown.
        /// </summary>
        private void HandleConfigDataEvent(object sender, ConfigDataEventArgs e)
        {
            if (e.Config != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ConfigData config = e.Config;

                    // Temperature offsets show one decimal, matching the one-digit format the T1
                    // and T2 submit handlers write back.
                    this.T1OffsetTextBox.Text = $"{config.t1Off:0.0}";
                    this.T2OffsetTextBox.Text = $"{config.t2Off:0.0}";

                    this.CO2AirZeroLbl.Text = $"{config.co2AirZeroVal}";
                    this.CO2ZeroBaseTextBox.Text = $"{config.co2ZeroBase}";
                    this.CO2AirflowBaseTextBox.Text = $"{config.co2AirflowBase}";

                    this.NIBPOffsetTextBox.Text = $"{config.nbpPOffset}";
                    this.NIBPServoTextBox.Text = $"{config.defServoPos}";
                    this.NIBPPulseHtTextBox.Text = $"{config.nbpPulseHt}";
                    this.NIBPRsysTextBox.Text = $"{config.nbpRs}";
                    this.NIBPRdiaTextBox.Text = $"{config.nbpRd}";

                    this.SpO2AutoOffTextBox.Text = $"{config.spO2AutoThresh}";
                    this.SpO2SearchCntTextBox.Text = $"{config.spO2SearchCntThresh}";
                    this.SpO2StableCntTextBox.Text = $"{config.spO2StableCntThresh}";
                    // Two decimals, matching the 0.01 to 0.99 range and format used when the value
                    // is submitted.
                    this.SpO2FilterAlphaTextBox.Text = $"{config.spO2FilterAlpha:0.00}";

                    this.T1OffsetSubmitBtn.IsEnabled = this.T2OffsetSubmitBtn.IsEnabled = true;

                    this.NIBPOffsetSubmitBtn.IsEnabled = this.NIBPServoSubmitBtn.IsEnabled = this.NIBPRsysSubmitBtn.IsEnabled = true;
                    this.NIBPRdiaSubmitBtn.IsEnabled = this.NIBPPulseHtSubmitBtn.IsEnabled = true;

                    this.SpO2SearchCntSubmitBtn.IsEnabled = this.SpO2ResetGainBtn.IsEnabled = this.SpO2AutoOffSubmitBtn.IsEnabled = this.CO2ZeroBaseBtn.IsEnabled = true;
                    this.CO2AirZeroCalcBtn.IsEnabled = this.CO2AirflowBaseBtn.IsEnabled = this.SpO2StableCntSubmitBtn.IsEnabled = this.SpO2FilterAlphaSubmitBtn.IsEnabled = true;

                });
            }
        }

        /// <summary>
        /// Shows the battery count and appends a line to battLog.csv for every status event; the
        /// file is opened and closed each time.
        /// </summary>
        private void HandleStatusEvent(object sender, StatusEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.BattCntsLbl.Text = $"{e.Status.battLvlCnts}";
                try
                {
                    // log to file
                    string filePath = battLogPath;
                    string fileName = battLogFile;

                    if (!Directory.Exists(filePath))
                    {
                        // create log folder if it doesnt exist
                        Directory.CreateDirectory(filePath);
                    }
                    // File.AppendText creates the file on the first write and appends to it
                    // afterwards.
                    using (StreamWriter sw = File.AppendText(fileName))
                    {
                        var now = DateTime.Now;
                        // The date is written as month/day/year and the time on a 24-hour clock,
                        // ahead of the percent and count fields.
                        string fileDate = now.ToString("MM/dd/yyyy");
                        string fileTime = now.ToString("HH:mm:ss");
                        sw.WriteLine($"{fileDate},{fileTime},{e.Status.battLvlPerc},{e.Status.battLvlCnts}");
                    }
                }
                catch
                {
                    // Any failure while writing is logged with the count and otherwise ignored, so
                    // the label update above still stands.
                    logger.Info($"err batt cnts: {e.Status.battLvlCnts}");
                }
            });
        }

        private void HandleNIBPDataEvent(object sender, NIBPDataEventArgs e)
        {
            this.NIBPPressLbl.Text = e.NibpData.cuffPress.ToString();
        }

        /// <summary>
        /// Fills the Toco boxes, mirrors a changed min or max into VitalsBridgeProperties, and
        /// enables the two Toco submit buttons through the dispatcher.
        /// </summary>
        private void HandleTocoConfigDataEvent(object sender, TocoConfigEventArgs e)
        {
            TocoConfigData config = e.TocoConfData;
            this.TocoMaxTextBox.Text = config.tocoCalMax.ToString();
            this.TocoMinTextBox.Text = config.tocoCalMin.ToString();
            // Written only when different, so an unchanged value does not reassign the shared
            // property.
            if (VitalsBridgeProperties.TocoMaxCalVal != config.tocoCalMax)
            {
                VitalsBridgeProperties.TocoMaxCalVal = config.tocoCalMax;
            }
            if (VitalsBridgeProperties.TocoMinCalVal != config.tocoCalMin)
            {
                VitalsBridgeProperties.TocoMinCalVal = config.tocoCalMin;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                this.TocoMinSubmitBtn.IsEnabled = this.TocoMaxSubmitBtn.IsEnabled = true;
            });
        }

        /// <summary>
        /// Parses an integer, clamps it to minVal..maxVal and rewrites the box when its text
        /// differs from the result; unparsable text is replaced by defaultVal. With 50..500 and
        /// default 150: "600" gives 500, "075" gives 75 with the box rewritten to "75", and "abc"
        /// gives 150.
        /// </summary>
        private int ValidateTextBox(TextBox tb, int minVal, int maxVal, int defaultVal)
        {
            if (int.TryParse(tb.Text, out int val))
            {
                if (val < minVal)
                {
                    val = minVal;
                }
                else if (val > maxVal)
                {
                    val = maxVal;
                }
                // Comparing text also rewrites forms such as leading zeros or a plus sign into
                // plain digits.
                if (val.ToString() != tb.Text)
                {
                    tb.Text = val.ToString();
                }
                return val;
            }
            tb.Text = defaultVal.ToString();
            return defaultVal;
        }

        /// <summary>
        /// Double version of the integer check; numDigits of 2 formats with two decimals, any other
        /// value with one. For filter alpha (0.01..0.99, default 0.93, 2 digits): "1.5" becomes
        /// 0.99 shown as "0.99", "0.5" is left as typed, and "x" becomes "0.93".
        /// </summary>
        private double ValidateTextBox(TextBox tb, double minVal, double maxVal, double defaultVal, int numDigits)
        {
            string fmtStr = "{0:0.0}";
            if (numDigits == 2)
            {
                fmtStr = "{0:0.00}";
            }
            if (double.TryParse(tb.Text, out double val))
            {
                if (val < minVal)
                {
                    val = minVal;
                }
                else if (val > maxVal)
                {
                    val = maxVal;
                }
                // The check uses the default ToString, so a clamped or reformatted value is
                // written with fmtStr, while a value whose plain text already matches stays as
                // typed.
                if (val.ToString() != tb.Text)
                {
                    tb.Text = string.Format(fmtStr, val);
                }
                return val;
            }
            tb.Text = string.Format(fmtStr, defaultVal);
            return defaultVal;
        }

        #region SpO2 config
        /// <summary>
        /// Each submit handler below clamps its box with ValidateTextBox, which writes the clamped
        /// value back, and sends that value to vbCont, so the box shows what was sent.
        /// </summary>
        private void SpO2AutoOffThreshSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            int val = ValidateTextBox(this.SpO2AutoOffTextBox, 50, 500, 150);
            this.vbCont.SetSpO2AutoOffThresh(val);
        }

        private void SpO2SearchCntThreshSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            int val = ValidateTextBox(this.SpO2SearchCntTextBox, 50, 10000, 1500);
            this.vbCont.SetSpO2SearchCntThresh(val);
        }

        private void SpO2StableCntThreshSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            int val = ValidateTextBox(this.SpO2StableCntTextBox, 3, 500, 40);
            this.vbCont.SetSpO2StableCntThresh(val);
        }

        /// <summary>
        /// Does nothing unless VitalsBridgeProperties reports the SpO2 gains as adjustable.
        /// </summary>
        private void SpO2ResetGainBtn_Click(object sender, RoutedEventArgs e)
        {
            if (VitalsBridgeProperties.SpO2GainsAreAdjustable)
            {
                this.vbCont.ResetSpO2GainSearch();
            }
        }

        private void SpO2FilterAlphaSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            double val = ValidateTextBox(this.SpO2FilterAlphaTextBox, 0.01, 0.99, 0.93, 2);
            this.vbCont.SetSpO2FilterAlpha(val);
        }

        /// <summary>
        /// Writes the label directly without the dispatcher, so callers must be on the UI thread.
        /// </summary>
        internal void UpdateRedAndIRLvlsLbl(string lblText)
        {
            this.SpO2RandIRLbl2.Text = lblText;
        }

        #endregion
        #region T1 and T2 Config
        /// <summary>
        /// Offsets are limited to -5..5 and shown with one decimal; unparsable text resets the box
        /// to 0.0 and sends 0.
        /// </summary>
        private void T1OffsetSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            double val = ValidateTextBox(this.T1OffsetTextBox, -5, 5, 0, 1);
            this.vbCont.SetT1Offset(val);
        }

        private void T2OffsetSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            double val = ValidateTextBox(this.T2OffsetTextBox, -5, 5, 0, 1);
            this.vbCont.SetT2Offset(val);
        }
        #endregion

        #region NIBP config
        private void NIBPOffsetSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            // The default -99 lies inside the allowed -101..20 range, so unparsable text sends
            // -99.
            int val = ValidateTextBox(this.NIBPOffsetTextBox, -101, 20, -99);
            this.vbCont.SetNIBPOffset(val);
        }

        private void NIBPServoPosSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            int val = ValidateTextBox(this.NIBPServoTextBox, 90, 130, 110);
            this.vbCont.SetNIBPServoBase(val);
        }

        private void NIBPPulseHtSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            int val = ValidateTextBox(this.NIBPPulseHtTextBox, 4, 15, 8);
            this.vbCont.SetNIBP_PulseHt(val);
        }

        private void NIBPRsysSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            int val = ValidateTextBox(this.NIBPRsysTextBox, 5, 95, 49);
            this.vbCont.SetNIBP_Rsys(val);
        }

        private void NIBPRdiaSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            int val = ValidateTextBox(this.NIBPRdiaTextBox, 5, 95, 67);
            this.vbCont.SetNIBP_Rdia(val);
        }
        #endregion

        #region CO2 config
        /// <summary>
        /// The air-zero calculation is requested only when the instruction dialog returns OK.
        /// </summary>
        private void CO2AirZeroCalcBtn_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult res = MessageBox.Show("Disconnect CO2 sampling line from CO2out port before proceeding.",
            "Disconnect sampling line", MessageBoxButton.OK, MessageBoxImage.Information);

            if (res.Equals(MessageBoxResult.OK))
            {
                this.vbCont.CalcAirZero();
            }
        }

        private void CO2ZeroBaselineSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            int val = ValidateTextBox(this.CO2ZeroBaseTextBox, 0, 1800, 700);
            this.vbCont.SetCO2BaselineZero(val);
        }

        private void CO2AirflowBaseSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            int val = ValidateTextBox(this.CO2AirflowBaseTextBox, 50, 500, 110);
            this.vbCont.SetCO2AirflowBaseline(val);
        }
        #endregion

        #region IBP cal
        /// <summary>
        /// Enables the start button when the IoT version starts with "4.", "3.4" or "3.5"; for
        /// example "3.5.2" enables it and "3.3.0" leaves it as it is. It never disables the button.
        /// </summary>
        internal void CheckIBPCalEnabled()
        {
            string iotVer = VitalsBridgeProperties.IoTVer;
            if (iotVer.StartsWith("4.") || iotVer.StartsWith("3.4") || iotVer.StartsWith("3.5"))
            {
                // Bricktop and Umbrella
                if (this.IBPCalStartBtn.IsEnabled == false)
                {
                    this.IBPCalStartBtn.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Returns the IBP panel to its start state: only the start button visible, every step
        /// control Hidden so the layout keeps its space, and the start button's enabled state
        /// rechecked.
        /// </summary>
        private void ResetIBPCalUI()
        {
            this.IBPCalStartBtn.Visibility = Visibility.Visible;
            this.PleaseWaitLbl.Visibility = this.SysLbl.Visibility = this.SysBox.Visibility = this.IBPCalSubmitBtn.Visibility = this.IBPCalCancelBtn.Visibility = Visibility.Hidden;
            this.IBPCalDiagLbl.Visibility = Visibility.Hidden;
            this.DiaLbl.Visibility = this.DiaBox.Visibility = Visibility.Hidden;
            CheckIBPCalEnabled();
        }

        /// <summary>
        /// Counts ibpCountdown down once per tick; when it reaches zero the entry boxes appear and
        /// the timer stops. With a countdown of 3, the first two ticks show 2 and 1 seconds and the
        /// third reveals the boxes.
        /// </summary>
        private void IbpCalTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A cancelled run leaves -1, so late ticks return before touching the count or the UI.
            if (this.ibpCountdown < 0)
            {
                return;
            }
            // The count changes on the timer thread, and the dispatcher call below reads it
            // afterwards.
            this.ibpCountdown -= 1;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (ibpCountdown <= 0)
                {
                    this.PleaseWaitLbl.Visibility = Visibility.Hidden;
                    this.SysLbl.Visibility = this.SysBox.Visibility = this.IBPCalSubmitBtn.Visibility = Visibility.Visible;
                    // CVP and ICP have a single value, so the diastolic box stays hidden for them.
                    if (selectedCalType != CalType.CVP && selectedCalType != CalType.ICP)
                    {
                        this.DiaLbl.Visibility = this.DiaBox.Visibility = Visibility.Visible;
                    }
                    ibpCalTimer.Stop();
                }
                else
                {
                    this.PleaseWaitLbl.Text = $"Please Wait {this.ibpCountdown} seconds...";
                }
            });
        }

        /// <summary>
        /// Makes the four IBP radio buttons exclusive by hand and records the cal types at the
        /// checked button's index; a sender that is not a RadioButton is caught and logged as a
        /// warning.
        /// </summary>
        private void IBPRadioBtn_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                RadioButton currentRB = (RadioButton)sender;
                for (int i = 0; i < this.radioButtons.Count; ++i)
                {
                    RadioButton rb = this.radioButtons[i];
                    if (currentRB != rb)
                    {
                        rb.IsChecked = false;
                    }
                    else
                    {
                        // For CvpRB, at index 2, this gives CVP and CalType.Temp, so no diastolic
                        // controller will be created.
                        this.selectedCalType = ibpCalTypes[i];
                        this.selectedDiaCalType = ibpDiaCalTypes[i];
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"IBPRadioBtn_Checked: {ex.Message}");
            }
        }

        /// <summary>
        /// Detaching first means events from a replaced controller no longer reach
        /// HandleNewCalEvent.
        /// </summary>
        private void CleanUpCalConts()
        {
            if (this.newSysCalCont != null)
            {
                this.newSysCalCont.NewCalEvent -= HandleNewCalEvent;
                this.newSysCalCont = null;
            }
            if (this.newDiaCalCont != null)
            {
                this.newDiaCalCont.NewCalEvent -= HandleNewCalEvent;
                this.newDiaCalCont = null;
            }
        }

        /// <summary>
        /// Always creates and starts a new systolic or single-value controller named after its cal
        /// type, and adds a diastolic one only when selectedDiaCalType is not CalType.Temp; both
        /// report to HandleNewCalEvent.
        /// </summary>
        private void CreateCalConts()
        {
            // Called first so repeated starts do not leave older controllers subscribed.
            CleanUpCalConts();

            // new systolic cal controller
            this.newSysCalCont = new NewCalController(this.selectedCalType.ToString(), selectedCalType);
            this.newSysCalCont.NewCalEvent += HandleNewCalEvent;
            this.newSysCalCont.Start();

            // diastolic cal cont if applicable
            if (this.selectedDiaCalType != CalType.Temp)
            {
                this.newDiaCalCont = new NewCalController(this.selectedDiaCalType.ToString(), selectedDiaCalType);
                this.newDiaCalCont.NewCalEvent += HandleNewCalEvent;
                this.newDiaCalCont.Start();
            }
        }

        /// <summary>
        /// Handles events from both controllers. An incomplete event carries one value, which is
        /// stored in bpCalVitals and, once the set is complete, sent with a raised heart rate and a
        /// new countdown. A complete event sends that controller's final calibration data, resets
        /// the panel and restores normal vitals for the finished type.
        /// </summary>
        private async void HandleNewCalEvent(object sender, NewCalEventArgs e)
        {
            if (!e.CalIsComplete)
            {
                bool vitCalDone = false;
                // update vitals based on cal type, send to system if complete
                switch (e.CalibType)
                {
                    // Systolic values only fill in the set, while the diastolic, CVP and ICP cases
                    // mark it ready, so for ABP and PAP the systolic value goes out with the pair
                    // only if its event came first.
                    case CalType.ABPSys:
                        bpCalVitals.sbp = e.CalSetValue;
                        break;
                    case CalType.ABPDia:
                        bpCalVitals.dbp = e.CalSetValue;
                        vitCalDone = true;
                        break;
                    case CalType.PAPSys:
                        bpCalVitals.sPAP = e.CalSetValue;
                        break;
                    case CalType.PAPDia:
                        bpCalVitals.dPAP = e.CalSetValue;
                        vitCalDone = true;
                        break;
                    case CalType.CVP:
                        bpCalVitals.CVP = e.CalSetValue;
                        vitCalDone = true;
                        break;
                    case CalType.ICP:
                        bpCalVitals.ICP = e.CalSetValue;
                        vitCalDone = true;
                        break;
                    default:
                        break; // Do nothing
                }

                if (vitCalDone)
                {
                    // The set is sent and awaited before the heart rate and countdown change.
                    await this.commCont.SetupAndSendJSONMessage(bpCalVitals);
                    this.vbCont.HeartRate(DEFAULT_HR_DURING_IBP_CAL);
                    // The countdown uses selectedCalType, the systolic or single type, not the
                    // event's own type.
                    ibpCountdown = CalController.GetCountdownSecs(this.selectedCalType);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        this.PleaseWaitLbl.Text = $"Please Wait {this.ibpCountdown} seconds...";
                        this.PleaseWaitLbl.Visibility = this.IBPCalDiagLbl.Visibility = Visibility.Visible;
                        this.SysLbl.Visibility = this.SysBox.Visibility = this.IBPCalSubmitBtn.Visibility = this.DiaLbl.Visibility = this.DiaBox.Visibility = Visibility.Hidden;
                        // The label shows the values just sent, such as 120/80 for ABP or a single
                        // number for CVP and ICP.
                        if (e.CalibType == CalType.ABPDia)
                        {
                            this.IBPCalDiagLbl.Text = $"{bpCalVitals.sbp}/{bpCalVitals.dbp}";
                        }
                        else if (e.CalibType == CalType.PAPDia)
                        {
                            this.IBPCalDiagLbl.Text = $"{bpCalVitals.sPAP}/{bpCalVitals.dPAP}";
                        }
                        else if (e.CalibType == CalType.CVP)
                        {
                            this.IBPCalDiagLbl.Text = $"{bpCalVitals.CVP}";
                        }
                        else if (e.CalibType == CalType.ICP)
                        {
                            this.IBPCalDiagLbl.Text = $"{bpCalVitals.ICP}";
                        }
                    });
                    // Restarts the ticks; the entry boxes come back when the count reaches zero.
                    ibpCalTimer.Start();
                }
            }
            else
            {
                // The sender is the controller that finished, so its calibration data is what gets
                // sent.
                NewCalController cont = (NewCalController)sender;
                await this.commCont.SetupAndSendJSONMessage(cont.NewCalData);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ResetIBPCalUI();
                    // The message box appears only for a systolic or single-value completion, so
                    // an ABP or PAP run announces once even though two controllers finish.
                    if (cont.NewCalData.calType == CalType.ABPSys || cont.NewCalData.calType == CalType.PAPSys ||
                    cont.NewCalData.calType == CalType.CVP || cont.NewCalData.calType == CalType.ICP)
                    {
                        MessageBox.Show($"Calibration {newSysCalCont.NewCalData.calName} is complete.", "Calibration Complete", MessageBoxButton.OK);
                    }
                });
                // Runs after the dispatcher call returns; for the diastolic types none of the
                // branches in ResetIBPCalVitals match, so only the heart rate changes.
                this.ResetIBPCalVitals(cont.NewCalData.calType);
            }
        }

        private void ConfigIBPBtn_Click(object sender, RoutedEventArgs e)
        {
            this.vbCont.SetIBPPotConfigMode();
        }

        /// <summary>
        /// Sets the heart rate to 70 and restores the normal values for the given channel; resetAll
        /// restores every channel, as the cancel button does.
        /// </summary>
        private void ResetIBPCalVitals(CalType calType,bool resetAll = false)
        {
            if (this.vbCont != null)
            {
                this.vbCont.HeartRate(70);
                if (calType == CalType.ABPSys || resetAll)
                {
                    this.vbCont.SysBP(120);
                    this.vbCont.DiaBP(80);
                    this.vbCont.MeanBP(93);
                }
                if (calType == CalType.PAPSys || resetAll)
                {
                    this.vbCont.SysPAP(25);
                    this.vbCont.DiaPAP(10);
                }
                if (calType == CalType.CVP || resetAll)
                {
                    this.vbCont.CentralVP(4);
                }
                if (calType == CalType.ICP || resetAll)
                {
                    this.vbCont.IntracranialP(12);
                }
            }
        }

        /// <summary>
        /// Starts a run: picks ABP when nothing was chosen, shows the countdown, creates the
        /// controllers and starts the timer.
        /// </summary>
        private void IBPCalStartBtn_Click(object sender, RoutedEventArgs e)
        {
            // CalType.Temp here means no radio button has set a type yet.
            if (selectedCalType == CalType.Temp) 
            {
                // default to first option (ABP), if no option was chosen. Select the given radio button.
                this.AbpRB.IsChecked = true;
                this.selectedCalType = CalType.ABPSys;
            }

            // start calibration process
            ibpCountdown = CalController.GetCountdownSecs(this.selectedCalType);
            this.IBPCalStartBtn.Visibility = Visibility.Hidden;
            this.PleaseWaitLbl.Text = $"Please Wait {this.ibpCountdown} seconds...";
            this.PleaseWaitLbl.Visibility = Visibility.Visible;
            this.IBPCalDiagLbl.Visibility = this.IBPCalCancelBtn.Visibility = Visibility.Visible;

            // create new cal controller
            CreateCalConts();
            ibpCalTimer.Start();
        }

        /// <summary>
        /// Stops the countdown, restores the start state and resets every channel's vitals;
        /// existing controllers stay subscribed until the next start replaces them.
        /// </summary>
        private void IBPCalCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            ibpCalTimer.Stop();
            // A negative count makes a tick already queued by the timer leave the count and the
            // entry boxes alone.
            ibpCountdown = -1;
            ResetIBPCalUI();
            ResetIBPCalVitals(CalType.Temp, true);
        }

        /// <summary>
        /// Sends the typed values as new calibration points to whichever controllers exist, after
        /// clearing bpCalVitals for the values they report back.
        /// </summary>
        private void IBPCalSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            logger.Info("IBP Cal Submit - Type:{0}  Vals: {1} {2}", this.selectedCalType.ToString(), this.SysBox.Text, this.DiaBox.Text);
            this.bpCalVitals = new BPCal();
            if (this.newSysCalCont != null)
            {
                // The default -1 lies outside 1..300, so only unparsable text gives a non-positive
                // result; typed values are clamped, for example "450" is sent as 300, while "abc"
                // shows Err.
                int val = ValidateTextBox(this.SysBox, 1, 300, -1);
                if (val > 0)
                {
                    this.newSysCalCont.AddCalPoint(val);
                    // Clearing the box readies it for the next point.
                    this.SysBox.Text = "";
                }
                else
                {
                    this.SysBox.Text = "Err";
                }
            }
            if (this.newDiaCalCont != null)
            {
                int val = ValidateTextBox(this.DiaBox, 1, 300, -1);
                if (val > 0)
                {
                    this.newDiaCalCont.AddCalPoint(val);
                    this.DiaBox.Text = "";
                }
                else
                {
                    this.DiaBox.Text = "Err";
                }
            }
        }
        #endregion

        #region Flow Meter cal
        /// <summary>
        /// The Toco values are sent unclamped; text that does not parse as an integer sends nothing
        /// and leaves the box unchanged.
        /// </summary>
        private void TocoMinCalSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(this.TocoMinTextBox.Text, out int val))
            {
                this.vbCont.SetTocoMinCalHt(val);
            }
        }

        private void TocoMaxCalSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(this.TocoMaxTextBox.Text, out int val))
            {
                this.vbCont.SetTocoMaxCalHt(val);
            }
        }

        private void TocoRawValSubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(this.TocoRawValTextBox.Text, out int val))
            {
                this.vbCont.SetTocoRawVal(val);
            }
        }
        #endregion
    }
}
