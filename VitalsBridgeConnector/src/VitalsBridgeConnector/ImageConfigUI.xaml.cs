/*
 * A window with one expander per vital sign, each showing the captured screen image and, in its
 * header, the latest value read from it. The constructor shows only the expanders the model
 * configuration enables, then subscribes to three controller events: a value was read, an image
 * changed, or a capture was reset. Each handler runs its work through the application dispatcher,
 * so controls are touched on the UI thread. The Select button opens a separate capture window
 * whose region choices are passed back to the controller. CreateOrResetImageViews must run before
 * images appear, because image updates are ignored while the view model is null.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

using VitalsBridge3.VitalsBridgeCommon;

using NLog;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Defines the behavior of the <see cref="ImageConfigUI"/>: the user interface that shows the sizes of the images captured and the results read.
    /// </summary>
    public partial class ImageConfigUI : Window
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Source of the three events handled here and the target of every clear and bounds call.
        /// </summary>
        private ImageCaptureConfigController imgCaptureCont;
        /// <summary>
        /// At most one capture window is open at a time; null when none is open.
        /// </summary>
        private ImageCaptureUI captureUI;

        /// <summary>
        /// Rebuilt by configureUIBasedOnModelCfg. The expand and collapse buttons act only on these
        /// expanders.
        /// </summary>
        private List<Expander> shownExpanders = new List<Expander>();
        /// <summary>
        /// The reset handler indexes this array by the enum's integer value, so its order must
        /// follow the declaration order of VitalsImageCaptureType.
        /// </summary>
        private readonly Expander[] allExpanders;

        private VitalsBridge3.VitalsBridgeCommon.ModelConfiguration modelConfig;

        /// <summary>
        /// Null until CreateOrResetImageViews creates it and sets it as the window's DataContext.
        /// </summary>
        private ScreenImageViewModel imageViewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageConfigUI"/> class.  Sets up the user interface based on the <see cref="ImageCaptureConfigController"/>
        /// to read the parameters of the vitalsign's image regions captured, and if one is provided, the <see cref="VitalsBridge3.VitalsBridgeCommon.ModelConfiguration"/>
        /// to adjust the UI based on the currently set model being used for this run.
        /// </summary>
        /// <param name="imageCaptureConfigCont">The controller providing the captured images and values.</param>
        /// <param name="mdlConfig">The model configuration deciding which vital signs are shown.</param>
        internal ImageConfigUI(ImageCaptureConfigController imageCaptureConfigCont, ModelConfiguration mdlConfig)
        {
            // Must run first, because the expander fields used just below are only set once the
            // XAML is loaded.
            InitializeComponent();

            modelConfig = mdlConfig;

            // Create Expanders Array describing each of the vital signs...
            allExpanders = new Expander[]
            {
                HRExpander, SpO2Expander, T1Expander, T2Expander, BPExpander, PAPExpander, PCWPExpander, CVPExpander, ICPExpander, RRExpander, ETCO2Expander
            };

            // Needs both modelConfig and allExpanders set, which is why it runs after the array is
            // built.
            configureUIBasedOnModelCfg();

            imgCaptureCont = imageCaptureConfigCont;
            // Window_Closing removes these handlers with newly built delegates. That works because
            // delegates with the same target and method compare equal.
            imgCaptureCont.VitalsValueFromImageEvent += new ImageCaptureConfigController.VitalsValueFromImageEventHandler(ImageCaptureConfigCont_VitalsValueFromImageEvent);
            imgCaptureCont.ImageUpdateEvent += new ImageCaptureConfigController.ImageUpdateEventHandler(imgCaptureCont_ImageUpdateEvent);
            imgCaptureCont.ResetVitalsImageEvent += new ImageCaptureConfigController.ResetVitalsImageEventHandler(imgCaptureCont_ResetVitalsImageEvent);
        }

        private void configureUIBasedOnModelCfg()
        {
            // Create List of Expanders that needs to be shown...
            shownExpanders.Clear();
            // HR is shown for every configuration.
            shownExpanders.Add(HRExpander);
            if (modelConfig.SpO2)
                shownExpanders.Add(SpO2Expander);
            if (modelConfig.T1)
                shownExpanders.Add(T1Expander);
            if (modelConfig.T1) // T2 is shown whenever T1 is...
                shownExpanders.Add(T2Expander);
            if (modelConfig.HasBP)
                shownExpanders.Add(BPExpander);
            // PCWP is shown together with PAP, under the same flag.
            if (modelConfig.PAP)
            {
                shownExpanders.Add(PAPExpander);
                shownExpanders.Add(PCWPExpander);
            }

            if (modelConfig.CVP)
                shownExpanders.Add(CVPExpander);
            if (modelConfig.ICP)
                shownExpanders.Add(ICPExpander);
            if (modelConfig.HasRR)
                shownExpanders.Add(RRExpander);
            if (modelConfig.CO2)
                shownExpanders.Add(ETCO2Expander);

            // First, hide them all...
            foreach (Expander exp in allExpanders)
                exp.Visibility = Visibility.Collapsed;
            // And show only the ones we want shown...
            foreach (Expander exp in shownExpanders)
                exp.Visibility = Visibility.Visible;
        }

        //Converting image data to a WPF BitmapImage for easier use
        private BitmapImage GetBitmapImageFromByteData(byte[] data)
        {
            // The OnLoad cache option makes EndInit read the whole stream, so the bitmap stays
            // usable after the using block disposes it. Freeze then makes it read-only and usable
            // from any thread. A null array makes the MemoryStream constructor throw.
            BitmapImage bmpImage = null;
            using (MemoryStream ms = new MemoryStream(data))
            {
                bmpImage = new BitmapImage();
                ms.Position = 0;
                bmpImage.BeginInit();
                bmpImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                bmpImage.CacheOption = BitmapCacheOption.OnLoad;
                bmpImage.UriSource = null;
                bmpImage.StreamSource = ms;
                bmpImage.EndInit();
            }
            if (bmpImage != null)
            {
                bmpImage.Freeze();
            }
            return bmpImage;
        }

        private BitmapImage GetDefaultBitMapImage()
        {
            // The question-mark resource image is turned into bytes and decoded the same way as
            // captured images, to serve as the placeholder.
            var defaultImgByte = Images2TextUtils.ImageToByte(VitalsBridgeConnector.Properties.Resources.QuestionMarkImg);
            return GetBitmapImageFromByteData(defaultImgByte);
        }

        /// <summary>
        /// The update is skipped when the view model has not been created yet or the capture has no
        /// bytes. Exceptions raised inside the dispatched delegate come back through Invoke and are
        /// logged here.
        /// </summary>
        private void imgCaptureCont_ImageUpdateEvent(object sender, ImageUpdateEventArgs ie)
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    var vitalsImgData = ie.ImageCaptureData;

                    if (imageViewModel != null)
                    {
                        if (vitalsImgData.ImageDataAsBytes != null)
                        {
                            BitmapImage bmpImage = GetBitmapImageFromByteData(ie.ImageCaptureData.ImageDataAsBytes);
                            imageViewModel.UpdateImage(ie.ImageCaptureType, bmpImage);
                        }
                    }
                }));
            }
            catch (Exception e)
            {
                logger.Warn("Cannot update image: {0}", e.Message);
            }
        }

        /// <summary>
        /// Restores the placeholder header text for one type. ABP and PAP show a "?/?" pair because
        /// their values are two numbers.
        /// </summary>
        private void imgCaptureCont_ResetVitalsImageEvent(object sender, VitalsImageCaptureType t)
        {
            // Only worried about the Header Text...
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    if (t == VitalsImageCaptureType.ABP || t == VitalsImageCaptureType.PAP)
                        allExpanders[(int)t].Header = string.Format($"{t} = ?/?");
                    else
                        allExpanders[(int)t].Header = string.Format($"{t} = ?");
                }
                catch (Exception e)
                {
                    logger.Warn("Cannot reset header {0}", e.Message);
                }
            }));
        }

        /// <summary>
        /// Dereferences imageViewModel without a check, so callers such as resetHelper rely on
        /// CreateOrResetImageViews having run first.
        /// </summary>
        internal void ResetImageView(VitalsImageCaptureType t)
        {
            var defimg = GetDefaultBitMapImage();
            if (defimg != null)
            {
                imageViewModel.UpdateImage(t, defimg);
            }
        }

        /// <summary>
        /// Creates the view model only once, then puts the placeholder image on every value of the
        /// enum, not just on the shown expanders.
        /// </summary>
        internal void CreateOrResetImageViews()
        {
            if (imageViewModel == null)
            {
                imageViewModel = new ScreenImageViewModel();
                this.DataContext = imageViewModel;
            }

            foreach (VitalsImageCaptureType vt in Enum.GetValues(typeof(VitalsImageCaptureType)))
                ResetImageView(vt);
        }

        /// <summary>
        /// Closes the capture window and then detaches from the controller, so its events no longer
        /// dispatch into this closed window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            CloseCaptureWindow();
            if (imgCaptureCont != null)
            {
                imgCaptureCont.VitalsValueFromImageEvent -= new ImageCaptureConfigController.VitalsValueFromImageEventHandler(ImageCaptureConfigCont_VitalsValueFromImageEvent);
                imgCaptureCont.ImageUpdateEvent -= new ImageCaptureConfigController.ImageUpdateEventHandler(imgCaptureCont_ImageUpdateEvent);
                imgCaptureCont.ResetVitalsImageEvent -= new ImageCaptureConfigController.ResetVitalsImageEventHandler(imgCaptureCont_ResetVitalsImageEvent);
            }
        }

        /// <summary>
        /// Whole-number signs are cut off by the int cast: a value of 72.9 shows "HR = 72". T1 and
        /// T2 keep one decimal, so 36.84 shows "36.8". CVP is rounded first, so 7.6 shows "CVP =
        /// 8". ABP and PAP show Value and Value2 as a pair.
        /// </summary>
        private void ImageCaptureConfigCont_VitalsValueFromImageEvent(object sender, VitalsValFromImageEventArgs e)
        {
            // Only change the Text in the header...
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (e.VitalsType == VitalsImageCaptureType.HR)
                    HRExpander.Header = string.Format("HR = {0}", (int)e.Value);
                else if (e.VitalsType == VitalsImageCaptureType.SPO2)
                    SpO2Expander.Header = string.Format("SpO2 = {0}", (int) e.Value);
                else if (e.VitalsType == VitalsImageCaptureType.T1)
                    T1Expander.Header = string.Format("T1 = {0:0.0}", e.Value);
                else if (e.VitalsType == VitalsImageCaptureType.T2)
                    T2Expander.Header = string.Format("T2 = {0:0.0}", e.Value);
                else if (e.VitalsType == VitalsImageCaptureType.ABP)
                    BPExpander.Header = string.Format($"ABP = {(int)e.Value}/{(int)e.Value2}");
                else if (e.VitalsType == VitalsImageCaptureType.PAP)
                    PAPExpander.Header = string.Format($"PAP = {(int)e.Value}/{(int)e.Value2}");
                else if (e.VitalsType == VitalsImageCaptureType.PCWP)
                    PCWPExpander.Header = string.Format("PCWP = {0}", (int)e.Value);
                else if (e.VitalsType == VitalsImageCaptureType.CVP)
                    CVPExpander.Header = string.Format("CVP = {0}", (int)Math.Round(e.Value, 0));
                else if (e.VitalsType == VitalsImageCaptureType.ICP)
                    ICPExpander.Header = string.Format("ICP = {0}", (int)e.Value);
                else if (e.VitalsType == VitalsImageCaptureType.RR)
                    RRExpander.Header = string.Format("RR = {0}", (int)e.Value);
                else if (e.VitalsType == VitalsImageCaptureType.ETCO2)
                    ETCO2Expander.Header = string.Format("EtCO2 = {0}", (int)e.Value);
            }));
        }

        /// <summary>
        /// Unsubscribes before closing, so no bounds event arrives afterwards. Clearing the field
        /// makes a second call do nothing.
        /// </summary>
        private void CloseCaptureWindow()
        {
            if (captureUI != null)
            {
                captureUI.ImageBoundsCaptureEvent -= new ImageCaptureUI.ImageBoundsCaptureEventHandler(CaptureUI_ImageBoundsCaptureEvent);
                captureUI.Close();
                captureUI = null;
            }
        }

        /// <summary>
        /// Passes the region chosen in the capture window to the controller for that vital sign.
        /// </summary>
        private void CaptureUI_ImageBoundsCaptureEvent(object sender, ImageBoundsEventArgs e)
        {
            imgCaptureCont.SetCaptureImageBounds(e.VitalsType, e.Top, e.Left, e.Height, e.Width);
        }

        private void ExpandBtn_Click(object sender, RoutedEventArgs e)
        {
            foreach (Expander ep in shownExpanders)
                ep.IsExpanded = true;
        }

        private void CollapseBtn_Click(object sender, RoutedEventArgs e)
        {
            foreach (Expander ep in shownExpanders)
                ep.IsExpanded = false;
        }

        /// <summary>
        /// Applies a new configuration by rebuilding which expanders are visible.
        /// </summary>
        internal void SetModelConfig(ModelConfiguration config)
        {
            modelConfig = config;
            configureUIBasedOnModelCfg();
        }

        /// <summary>
        /// Any open capture window is closed first, so only one is ever open. The new one is placed
        /// at this window's top-left position.
        /// </summary>
        private void SelectBtn_Click(object sender, RoutedEventArgs e)
        {
            CloseCaptureWindow();
            captureUI = new ImageCaptureUI(this.Top, this.Left, modelConfig);
            captureUI.ImageBoundsCaptureEvent += new ImageCaptureUI.ImageBoundsCaptureEventHandler(CaptureUI_ImageBoundsCaptureEvent);
            captureUI.Show();
        }

        /// <summary>
        /// Nothing is cleared unless the user answers Yes. The controller data is cleared first,
        /// then every image is put back to the placeholder.
        /// </summary>
        private void ResetBtn_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBoxResult.Yes == MessageBox.Show("Are you certain you wish to reset all images of captured vital signs?", "Clear All Images?", MessageBoxButton.YesNo))
            {
                logger.Info("Resetting all image data");
                // Data and images are cleared only on Yes.
                imgCaptureCont.ClearAll();
                CreateOrResetImageViews();
            }
        }

        /// <summary>
        /// Clears the controller's data for one vital sign and shows the placeholder image; the
        /// per-sign reset buttons below all route through here.
        /// </summary>
        private void resetHelper(VitalsImageCaptureType t)
        {
            logger.Info($"Resetting {t}'s image data.");
            imgCaptureCont.Clear(t);
            ResetImageView(t);
        }

        private void HRResetBtn_Click(object sender, RoutedEventArgs e)
        {
            resetHelper(VitalsImageCaptureType.HR);
        }

        private void SpO2ResetBtn_Click(object sender, RoutedEventArgs e)
        {
            resetHelper(VitalsImageCaptureType.SPO2);
        }

        private void T1ResetBtn_Click(object sender, RoutedEventArgs e)
        {
            resetHelper(VitalsImageCaptureType.T1);
        }

        private void T2ResetBtn_Click(object sender, RoutedEventArgs e)
        {
            resetHelper(VitalsImageCaptureType.T2);
        }

        private void BPResetBtn_Click(object sender, RoutedEventArgs e)
        {
            resetHelper(VitalsImageCaptureType.ABP);
        }

        private void PAPResetBtn_Click(object sender, RoutedEventArgs e)
        {
            resetHelper(VitalsImageCaptureType.PAP);
        }

        private void PCWPResetBtn_Click(object sender, RoutedEventArgs e)
        {
            resetHelper(VitalsImageCaptureType.PCWP);
        }

        private void CVPResetBtn_Click(object sender, RoutedEventArgs e)
        {
            resetHelper(VitalsImageCaptureType.CVP);
        }

        private void ICPResetBtn_Click(object sender, RoutedEventArgs e)
        {
            resetHelper(VitalsImageCaptureType.ICP);
        }

        private void RRResetBtn_Click(object sender, RoutedEventArgs e)
        {
            resetHelper(VitalsImageCaptureType.RR);
        }

        private void EtCO2ResetBtn_Click(object sender, RoutedEventArgs e)
        {
            resetHelper(VitalsImageCaptureType.ETCO2);
        }

        /// <summary>
        /// Shows fixed usage hints for the capture feature.
        /// </summary>
        private void HelpBtn_Click(object sender, RoutedEventArgs e)
        {
            var msg = "" +
                "1. For this feature to work properly, ensure the scale of your monitor(s) are set to 100%.\n"+
                "2. Use SELECT from this user interface to initiate a selection window.\n" +
                "3. Drag and resize the capture area around the vital sign you wish to capture.\n" +
                "4. Use the SELECT button in the capture area, and choose the vital sign from the resulting popup menu.\n" +
                "5. View the resulting image in the drop-down menu.  Reset and adjust as necessary.\n" +
                "6. Do not include extraneous text.\n" +
                "7. Avoid including graphical elements (different backgrounds, lines, etc).\n" +
                "\nNote: this this a BETA feature, and not all values can be effectively read from the screen due to contrast, colors, image size, orientation, etc.";
            MessageBox.Show(msg, "VitalsCapture Hints", MessageBoxButton.OK);
        }
    }
}
