/*
 * Reads vital-sign numbers out of configured screen regions by OCR and raises events with the
 * results. A 2.5-second timer first starts the shared text engine. On later ticks it refreshes
 * each capture type's image data from the model, OCRs it, parses one value or a systolic/diastolic
 * pair and range-checks it. VitalsValueFromImageEvent fires when the value differs from the last
 * one reported, or on every fourth tick. A failed read raises ResetVitalsImageEvent once, and
 * missing image data removes that type from the model and raises a reset. The vitalsValues
 * dictionary holds the last reported pair for every capture type and is shared by the timer thread
 * and the public set and clear calls.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace VitalsBridgeConnector
{
    internal class ImageCaptureConfigController
    {
        internal delegate void ImageUpdateEventHandler(object sender, ImageUpdateEventArgs ie);

        internal delegate void ResetVitalsImageEventHandler(object sender, VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType t);

        internal delegate void VitalsValueFromImageEventHandler(object sender, VitalsValFromImageEventArgs e);

        /// <summary>
        /// Raised on the timer's thread-pool thread, or on the thread that calls
        /// SetCaptureImageBounds, with a fresh copy of the accepted value pair.
        /// </summary>
        internal event VitalsValueFromImageEventHandler VitalsValueFromImageEvent;

        /// <summary>
        /// Raised with the type whose reading was lost, removed or cleared.
        /// </summary>
        internal event ResetVitalsImageEventHandler ResetVitalsImageEvent;

        internal event ImageUpdateEventHandler ImageUpdateEvent;

        #region Member Variables

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private ImageCaptureConfigModel configModel;
        /// <summary>
        /// Engine type passed to the shared OcrEngine when a tick finds it not yet started.
        /// </summary>
        const OcrEngine.TextEngineType ocrEngineType = OcrEngine.TextEngineType.VanillaTesseract;

        /// <summary>
        /// Last reported values per capture type. A Value1 of -1 marks no current reading, so
        /// ScanScreenForData raises a reset only on the change from a reading to none.
        /// </summary>
        private System.Collections.Generic.Dictionary<VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType, ImageVitalsValue> vitalsValues;
        System.Timers.Timer timer = null;
        /// <summary>
        /// Cycles 0 to 3 on scanning ticks only. Scans are forced to report while it is 1, so with
        /// a 2500 ms interval an unchanged value is re-sent about every 10 s. Ticks spent starting
        /// the engine do not advance it.
        /// </summary>
        int timerCnt = 0;

        #endregion Member Variables

        #region Constructor/Destructor

        internal ImageCaptureConfigController()
        {
            logger.Debug("ImageCaptureConfigController Constructor");
            this.configModel = new ImageCaptureConfigModel();
            this.InitVitalsValues();
        }

        /// <summary>
        /// Stops and disposes the timer if Start ever created it.
        /// </summary>
        ~ImageCaptureConfigController()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
            }
        }

        internal void Start()
        {
            if (timer == null)
            {
                timer = new System.Timers.Timer();
                timer.Interval = 2500;
                timer.Elapsed += new System.Timers.ElapsedEventHandler(this.Timer_Elapsed);
            }
            timer.Start();
            // Runs one tick at once on the caller's thread instead of waiting 2.5 s. With a cold
            // engine this tick only starts it, so scanning begins on a later tick.
            this.Timer_Elapsed(this, null);
        }

        /// <summary>
        /// Only pauses the timer; a later Start reuses the same timer and handler.
        /// </summary>
        internal void Stop()
        {
            if (timer != null)
            {
                timer.Stop();
            }
        }


        #endregion Constructor/Destructor

        private void InitVitalsValues()
        {
            if (this.vitalsValues == null)
            {
                this.vitalsValues = new Dictionary<VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType, ImageVitalsValue>();
            }

            // Entries are replaced, never removed, so a scan running on the timer thread always
            // finds its type.
            foreach (VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType t in Enum.GetValues(typeof(VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType)))
            {
                this.vitalsValues[t] = new ImageVitalsValue(-1, -1);
            }
        }

        /// <summary>
        /// Each tick either starts the text engine or, once it runs, scans every capture type; a
        /// tick that starts the engine scans nothing.
        /// </summary>
        private async void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (Images2TextUtils.TextEngineStarted() == false)
            {
                await Images2TextUtils.StartTextEngine(ocrEngineType);
            }
            else
            {
                foreach (VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType t in Enum.GetValues(typeof(VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType)))
                {
                    // Types left with no capture data after the refresh are skipped without
                    // raising a reset.
                    this.configModel.RefreshImageCaptureData(t); // grab a fresh batch of image capture data
                    if (this.configModel.GetImageCaptureData(t) != null)
                    {
                        ScanScreenForData(t, (timerCnt == 1));
                    }
                }
                timerCnt++;
                if (timerCnt >= 4)
                {
                    timerCnt = 0;
                }
            }
        }


        /// <summary>
        /// Only ABP and PAP are parsed as a pair; every other type uses single-value parsing.
        /// </summary>
        static private bool HasSystolicDiastolic(VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType t)
        {
            if ((t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.ABP)
                || (t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.PAP))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Inclusive plausibility ranges per type. val2 is checked only for ABP and PAP, and any
        /// type not in the switch falls to the final false, so its values are never reported.
        /// </summary>
        private bool ScannedValsValid(VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType t, double val1, double val2)
        {
            switch (t)
            {
                case VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.HR:
                    return ((val1 >= 20) && (val1 <= 300));

                case VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.SPO2:
                    return ((val1 >= 20) && (val1 <= 100));

                case VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.T1:
                case VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.T2:
                    return ((val1 >= 30) && (val1 <= 50));

                case VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.ABP:
                    return ((val1 >= 0) && (val1 <= 300)
                        && (val2 >= 0) && (val2 <= 300));

                case VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.CVP:
                    return ((val1 >= 0) && (val1 <= 100));

                case VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.PAP:
                    return ((val1 >= 0) && (val1 <= 150)
                        && (val2 >= 0) && (val2 <= 150));

                case VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.ICP:
                    return ((val1 >= 0) && (val1 <= 100));

                case VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.ETCO2:
                    return ((val1 >= 0) && (val1 <= 100));

                case VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.RR:
                    return ((val1 >= 0) && (val1 <= 60));
            }
            return false;
        }

        /// <summary>
        /// Correct temperatures scanned in without their decimal point (e.g. 372 -> 37.2)
        /// </summary>
        /// <param name="temperature"></param>
        private void CheckTemperatureScan(ref double temperature)
        {
            // temperature range check
            if ((temperature >= 300) && (temperature <= 500))
            {
                // Example: 372 becomes 37.2, which then passes the 30 to 50 range for T1 and T2. A
                // value already in range, such as 37.2, is left alone, and 600 stays 600 and is
                // rejected later.
                temperature = temperature / 10;
            }
            return;
        }

        /// <summary>
        /// Publishes one type's image, OCRs it, then reports, resets or ignores the result by
        /// comparing it with vitalsValues[t]. triggerUIUpdate forces a report of an unchanged
        /// value.
        /// </summary>
        private void ScanScreenForData(VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType t, bool triggerUIUpdate = false)
        {
            System.Drawing.Bitmap bm;
            string textFromImage;
            bool parseSuccessful;
            double tempVal = -1;
            // Single-value parsing never sets this, so it stays -1 and the stored Value2 for those
            // types always compares equal.
            double tempVal2 = -1;
            VitalsImageCaptureData td = this.configModel.GetImageCaptureData(t);
            if ((td != null) && (td.ImageDataAsBitmap != null))
            {
                // update the ImageBox
                if (this.ImageUpdateEvent != null)
                {
                    this.ImageUpdateEvent(this, new ImageUpdateEventArgs(t, td));
                }

                // scan screen image and try to update
                bm = td.ImageDataAsBitmap;
                textFromImage = Images2TextUtils.ImageDataToText(bm);

                // Blood Pressure parsing can get tricky, easily misparsed, such as 130125 for 130/125
                // Try to get the values, first using default tesseract text engine settings.
                if (HasSystolicDiastolic(t))
                {
                    parseSuccessful = Images2TextUtils.TryGetTwoValues(textFromImage, out tempVal, out tempVal2);
                    if (!parseSuccessful)
                    {
                        // if Blood Pressure could not be parsed, Use Sparse text settings
                        // to try and capture the values.
                        logger.Info("Trying to obtain BP reading using Sparse Page mode");
                        // This second OCR pass uses sparse page mode and runs only when the
                        // single-line text gave no pair. Its text replaces the first for the
                        // empty-text check below.
                        textFromImage = Images2TextUtils.ImageDataToText(bm, true);
                        parseSuccessful = Images2TextUtils.TryGetTwoValues(textFromImage, out tempVal, out tempVal2);
                    }
                }
                else
                {
                    // vitals except for BP typically consist of one value
                    parseSuccessful = Images2TextUtils.TryGetOneValue(textFromImage, out tempVal);
                }

                // A read counts only when OCR returned text and parsing succeeded; anything else
                // goes to the lost-reading branch.
                if (!string.IsNullOrEmpty(textFromImage) & parseSuccessful)
                {
                    if ((t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.T1)
                        || (t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.T2))
                    {
                        CheckTemperatureScan(ref tempVal);
                    }

                    // only report images to vitals bridge that have values that make sense
                    // and values that are new (or when a UI refresh is due)
                    if (ScannedValsValid(t, tempVal, tempVal2)
                        && ((this.vitalsValues[t].Value1 != tempVal) || (this.vitalsValues[t].Value2 != tempVal2) || (triggerUIUpdate)))
                    {
                        // Example: HR read as 72 on consecutive ticks is reported once, then again
                        // only on the tick where timerCnt is 1.
                        this.vitalsValues[t].Value1 = tempVal;
                        this.vitalsValues[t].Value2 = tempVal2;

                        if (this.VitalsValueFromImageEvent != null)
                        {
                            this.VitalsValueFromImageEvent(this, new VitalsValFromImageEventArgs(t, new ImageVitalsValue(tempVal, tempVal2)));
                        }
                    }
                }
                else
                {
                    // Value1 then stays -1 until a valid read, so repeated failures raise no
                    // further resets. Since valid ranges exclude -1, the next valid read always
                    // counts as new.
                    if (this.vitalsValues[t].Value1 != -1)
                    {
                        this.vitalsValues[t].Value1 = -1;
                        if (this.ResetVitalsImageEvent != null)
                        {
                            this.ResetVitalsImageEvent(this, t);
                        }
                    }
                }

            }
            else
            {
                // Reached when the model has no data or no bitmap for the type. Unlike the
                // failed-read path, this reset fires every time it is reached.
                this.configModel.RemoveImageCaptureData(t);
                if (this.ResetVitalsImageEvent != null)
                {
                    this.ResetVitalsImageEvent(this, t);
                }
            }
        }

        /// <summary>
        /// Stores the region for type t in the model and, if that succeeds, scans it at once so a
        /// result appears without waiting for the timer. That scan does not force an unchanged
        /// value to be reported.
        /// </summary>
        internal void SetCaptureImageBounds(VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType t, int top, int left, int height, int width)
        {
            logger.Info("Adding or updating image data for {0} at t:{1} l:{2} h:{3} w{4}", t, top, left, height, width);
            if (!this.configModel.AddorUpdateImageCaptureData(t, top, left, width, height))
            {
                logger.Warn("--> Unable to add image data");
            }
            else
            {
                this.ScanScreenForData(t, false);
            }
        }

        /// <summary>
        /// Errors are logged, not thrown, and vitalsValues[t] keeps its last value.
        /// </summary>
        internal void Clear(VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType t)
        {
            try
            {
                this.configModel.RemoveImageCaptureData(t);

                this.ResetVitalsImageEvent(this, t);
            }
            catch (Exception e)
            {
                logger.Warn($"Cannot reset image capture for {t}: {e.Message}");
            }
        }

        /// <summary>
        /// Raises a reset for every capture type, because vitalsValues holds one key per enum
        /// value, then sets all stored values back to -1.
        /// </summary>
        internal void ClearAll()
        {

            try
            {
                this.configModel.ResetCaptureData();

                foreach (KeyValuePair<VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType, ImageVitalsValue> kvp
                            in vitalsValues)
                {
                    this.ResetVitalsImageEvent(this, kvp.Key);
                }
            }
            catch (Exception e)
            {
                logger.Warn("Cannot reset all image captures: " + e.Message);
            }

            try
            {
                // Kept in its own try so the stored values are reinitialised even if a reset
                // handler threw above.
                this.InitVitalsValues();
            }
            catch (Exception e)
            {
                logger.Warn("Cannot reset vitals values for image capture data: " + e.Message);
            }
        }
    }
}
