/*
 * Holds one process-wide Tesseract engine and turns bitmaps into text with it. Start records the
 * engine type and disposes any existing engine. For VanillaTesseract it then builds a new English
 * engine on a worker thread from the tessdata folder, and Started turns true only once that
 * assignment has run. ImageDataToText sets the page segmentation mode on the shared engine for
 * each call, OCRs the image and returns the text. It returns an empty string when there is no
 * engine, no image, an error or the IronOcr type. Stop disposes the engine so Started is false
 * again.
 */
using System;
using System.Threading.Tasks;
using Tesseract;
using NLog;

namespace VitalsBridgeConnector
{
    static class OcrEngine
    {
        internal enum TextEngineType
        {
            VanillaTesseract,
            IronOcr,
        }

        #region Member Variables

        static private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        static TesseractEngine tesseractOcr = null;

        static private TextEngineType engineType;

        #endregion Member Variables

        #region API Methods

        internal static async Task Start(TextEngineType textEngineType = TextEngineType.VanillaTesseract)
        {
            engineType = textEngineType;

            // cleanup previous engine, if necessary
            if (tesseractOcr != null)
            {
                // Calling Start again replaces the engine. Started reads false from here until the
                // new engine is assigned.
                tesseractOcr.Dispose();
                tesseractOcr = null;
            }

            if (engineType == TextEngineType.VanillaTesseract)
            {
                // A relative path, so it resolves against the process's current directory.
                string datapath = System.IO.Path.GetFullPath("./tessdata");
                logger.Info(string.Format("Starting Image to Text Engine ({0}), located at: {1}.", engineType, datapath));

                await Task.Run(() =>
                {
                    tesseractOcr = new TesseractEngine(
                        datapath,
                        "eng",
                        EngineMode.Default);
                    // Single-line mode is the state every ordinary call expects.
                    tesseractOcr.DefaultPageSegMode = PageSegMode.SingleLine;
                });
            }
        }

        internal static void Stop()
        {
            if (Started == true)
            {
                logger.Info("Stopping Image to Text Engine.");
                // cleanup tesseract
                if (tesseractOcr != null)
                {
                    tesseractOcr.Dispose();
                    tesseractOcr = null;
                }
            }
        }

        internal static bool Started
        {
            get
            {
                if (tesseractOcr != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Makes the same test as Started: true whenever a Tesseract engine exists.
        /// </summary>
        internal static bool ExternalImageProcessingNeeded
        {
            get
            {
                if (tesseractOcr != null)
                {
                    return true;
                }
                return false;
            }
        }

        internal static string ImageDataToText(System.Drawing.Bitmap img, bool useSparsePageMode = false)
        {
            string text = string.Empty;

            // search for any text in the selected image
            if (engineType == TextEngineType.VanillaTesseract)
            {
                try
                {
                    if ((img != null) && (tesseractOcr != null))
                    {
                        // The mode is set on the shared engine and stays set. After a sparse call,
                        // the next ordinary call switches it back to SingleLine.
                        if (useSparsePageMode)
                        {
                            // use Sparse Text for BP reading only (for now...)
                            tesseractOcr.DefaultPageSegMode = PageSegMode.SparseText;
                        }
                        else
                        {
                            // Other vitals use Single Line (easier to read by machine)
                            if (tesseractOcr.DefaultPageSegMode != PageSegMode.SingleLine)
                            {
                                tesseractOcr.DefaultPageSegMode = PageSegMode.SingleLine;
                            }
                        }
                        // Both the converted Pix and the page result are disposed once the text is
                        // read.
                        using (var tesseractPix = PixConverter.ToPix(img))
                        {
                            using (var textPage = tesseractOcr.Process(tesseractPix))
                            {
                                text = textPage.GetText();
                            }
                        }
                    }
                    else
                    {
                        logger.Warn("ImageDataToText() -  cannot extract text from image bytes image or text, Tesseract engine or image is null");
                    }

                }
                catch (System.Exception ex)
                {
                    logger.Warn("ImageDataToText() - cannot extract text from image bytes using Tesseract engine: {0}",
                        ex.Message);
                }
            }
            else if (engineType == TextEngineType.IronOcr)
            {
                // The IronOcr type yields only a warning, so the returned text stays empty.
                try
                {
                    logger.Warn("Iron OCR engine is unavailable.");
                }
                catch (System.Exception ex)
                {
                    logger.Warn("ImageDataToText() - cannot extract text from image bytes using Tesseract engine: {0}",
                        ex.Message);
                }
            }

            return text;
        }

        #endregion API Methods
    }
}
