using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using VitalsBridge3.VitalsBridgeCommon;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Store Cropped screen image and extract text from it
    /// </summary>
    internal class VitalsImageCaptureData
    {
        /// <summary>
        /// Check to avoid processing the image for OCR twice
        /// </summary>
        private bool imageProcessed = false;

        /// <summary>
        /// OCR Processing Image as Bytes that go to and OcrPrediction class for
        /// Text extraction
        /// </summary>
        private byte[] imgDataBytes;

        /// <summary>
        /// Capture using display settings set in windows
        /// </summary>
        private System.Drawing.Bitmap imgDataBitMap;

        /// <summary>
        /// Compute background color (Grayscale) for the screen image
        /// </summary>
        private int BackgroundGrayScale = -1;

        /// <summary>
        /// Tolerance set for text recognition in cvp and pcwp
        /// </summary>
        [JsonProperty]
        internal double Tolerance
        {
            // Fixed value. It is written to JSON but has no constructor parameter, so any value
            // read back is ignored.
            get
            {
                return 0.5;
            }
        }

        /// <summary>
        /// Deserializing calls this constructor, which captures the screen at once, so a failed
        /// capture makes deserialization throw. Parameters bind to the JSON properties by name.
        /// </summary>
        [JsonConstructor]
        internal VitalsImageCaptureData(VitalsImageCaptureType vitalsType, int top, int left, int width, int height)
        {
            try
            {
                this.VitalsType = vitalsType;
                this.Top = top;
                this.Left = left;
                this.Width = width;
                this.Height = height;
                this.imgDataBitMap = this.GetOcrProcessedBitMapFromScreen(this.VitalsType);
                if (this.imgDataBitMap != null)
                {
                    this.imgDataBytes = BitmapToByteArray(this.imgDataBitMap);
                }
            }
            catch
            {
                throw;
            }
        }

        [JsonProperty]
        internal int Top { get; }

        [JsonProperty]
        internal int Left { get; }

        [JsonProperty]
        internal int Width { get; }

        [JsonProperty]
        internal int Height { get; }

        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal VitalsImageCaptureType VitalsType { get; }

        internal Bitmap ImageDataAsBitmap
        {
            get
            {
                return this.imgDataBitMap;
            }
        }

        internal byte[] ImageDataAsBytes
        {
            get
            {
                return this.imgDataBytes;
            }
        }

        /// <summary>
        /// Refresh screen image. Required to check for simulator status change.
        /// </summary>
        internal void RefreshImage()
        {
            try
            {
                // Cleared first so the new capture is preprocessed again. If it were left true,
                // GetOcrProcessedBitMapFromScreen would hand OCR an unprocessed image.
                this.imageProcessed = false;
                this.imgDataBitMap = this.GetOcrProcessedBitMapFromScreen(this.VitalsType);
                if (this.imgDataBitMap != null)
                {
                    this.imgDataBytes = BitmapToByteArray(this.imgDataBitMap);
                }
            }
            catch (Exception e)
            {
                logger.Warn("Cannot RefreshImage for {0}: {1}", this.VitalsType, e.Message);
                this.imageProcessed = false;
                // On failure both forms are nulled, so callers never get an image from an earlier
                // capture.
                this.imgDataBitMap = null;
                this.imgDataBytes = null;
            }
        }

        /// <summary>
        /// These images will be fed to OCR. For some vitals,
        /// preprocessing images converted from gray scale to black and white results in 
        /// improved text recognition output.
        /// </summary>
        private System.Drawing.Bitmap GetOcrProcessedBitMapFromScreen(VitalsImageCaptureType t)
        {
            try
            {
                // Width and Height must be positive; GDI+ rejects a zero or negative size with
                // ArgumentException.
                Bitmap bitmap = new System.Drawing.Bitmap(this.Width, this.Height);
                if (bitmap != null)
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        // Copies the screen rectangle starting at (Left, Top), in screen pixels,
                        // to the bitmap's origin.
                        g.CopyFromScreen(new System.Drawing.Point(this.Left, this.Top), System.Drawing.Point.Empty, new System.Drawing.Size(this.Width, this.Height));
                    }

                    if (OcrEngine.ExternalImageProcessingNeeded && !this.imageProcessed)
                    {
                        // Resizing and binarizing run only when MakeGrayscale worked; captures of
                        // 10 px or less on either side stay in colour. imageProcessed is set
                        // either way.
                        if (MakeGrayscale(bitmap))
                        {
                            // Pads the capture by 200 percent of its size in the background gray
                            // and centres it. A 60×30 capture becomes 180×90, with the original
                            // drawn at (60, 30). The wide border of exact BackgroundGrayScale also
                            // makes that value the most frequent in Binarize's histogram, which
                            // Binarize's background check relies on. The unpadded capture is
                            // disposed once copied.
                            Bitmap padded = DecreaseSizeOfNumber(t, bitmap, 200);
                            bitmap.Dispose();
                            bitmap = padded;
                            Binarize(t, bitmap);
                        }
                        this.imageProcessed = true;
                    }
                    return bitmap;
                }
                else
                {
                    throw new NullReferenceException("Cannot create Bitmap");
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Converts a Bitmap to a byte array.
        /// </summary>
        /// <param name="bmp">Bitmap.</param>
        /// <returns>Byte array.</returns>
        private static byte[] BitmapToByteArray(System.Drawing.Bitmap bmp)
        {
            try
            {
                byte[] bArray = null;

                using (var ms = new MemoryStream())
                {
                    // The bytes form a PNG-encoded file, not raw pixels.
                    bmp.Save(ms, ImageFormat.Png);
                    bArray = ms.ToArray();
                }  // using

                return bArray;
            }  // try
            catch
            {
                string errMsg = "Cannot save bitmap data to memory stream.";
                logger.Warn("BitmapToByteArray: " + errMsg);
                // Any save failure surfaces as NullReferenceException. RefreshImage catches it,
                // while the constructor passes it on.
                throw new NullReferenceException(errMsg);
            }  // catch
        }

        /// <summary>
        /// Convert color bitmap to gray scale and remove all background pixels.
        /// Further simplify the image for text to be visible and not touching background
        /// </summary>
        private bool MakeGrayscale(System.Drawing.Bitmap bitmap)
        {
            if (bitmap.Height > 10 && bitmap.Width > 10)
            {
                for (int y = 0; y < bitmap.Height; y++)
                {
                    for (int
                    x = 0; x < bitmap.Width; x++)
                    {
                        System.Drawing.Color px = bitmap.GetPixel(x, y);
                        byte r = px.R;
                        int g = px.G;
                        int b = px.B;
                        // r is a byte, but the sum is computed as int, so nothing overflows.
                        // Integer division truncates: (10, 11, 13) gives 11, and (255, 0, 1) gives
                        // 85.
                        int avg = (r + g + b) / 3;
                        bitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(avg, avg, avg));
                    }
                }

                // RULE: Determine the grayscale value of the background by checking the border pixels.
                BackgroundGrayScale = CalcBackgroundGreyScale(bitmap);

                // Make the pixels the background color if they are pretty close to the background pixel.
                for (int y = 0; y < bitmap.Height; y++)
                {
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        int diff = Math.Abs(bitmap.GetPixel(x, y).R - BackgroundGrayScale);
                        // Snaps pixels within 5 of the background to it exactly. With a background
                        // of 40, values 35 to 45 all become 40, which concentrates the count that
                        // Binarize later treats as background.
                        if (diff <= 5)
                        {
                            bitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(BackgroundGrayScale, BackgroundGrayScale, BackgroundGrayScale));
                        }
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gray scale background is determined by recording all 4 corners of the cropped image.
        /// </summary>
        private int CalcBackgroundGreyScale(System.Drawing.Bitmap grayscaleBitmap)
        {
            // Create a list of background values.
            List<int> peripheralPixelValues = new List<int>();
            // Samples every pixel on all four edges, not only the corners. A W×H image gives 2W+2H
            // samples, and each corner is counted twice.
            for (int i = 0; i < grayscaleBitmap.Width; ++i)
            {
                peripheralPixelValues.Add(grayscaleBitmap.GetPixel(i, 0).R);
                peripheralPixelValues.Add(grayscaleBitmap.GetPixel(i, grayscaleBitmap.Height - 1).R);
            }

            for (int i = 0; i < grayscaleBitmap.Height; ++i)
            {
                peripheralPixelValues.Add(grayscaleBitmap.GetPixel(0, i).R);
                peripheralPixelValues.Add(grayscaleBitmap.GetPixel(grayscaleBitmap.Width - 1, i).R);
            }

            // Init the dictionary that will record pixel values and their counts.
            Dictionary<int, int> pixelValuesFrequency = new Dictionary<int, int>();
            // Keys cover every grayscale value, 0 to 255.
            for (int i = 0; i <= 255; ++i)
            {
                pixelValuesFrequency.Add(i, 0);
            }   // for

            // Count how many times each value is found.
            foreach (int pixVal in peripheralPixelValues)
            {
                if (pixelValuesFrequency.ContainsKey(pixVal))
                {
                    pixelValuesFrequency[pixVal]++;
                }
            }

            // Find the pixel value most frequently recorded.
            int backgroundCandidate = 0, backgroundCandidateCount = 0;
            for (int j = 0; j <= 255; ++j)
            {
                // Strict greater-than keeps the lowest value on a tie. If no sample was counted,
                // the result is 0.
                if (pixelValuesFrequency[j] > backgroundCandidateCount)
                {
                    backgroundCandidateCount = pixelValuesFrequency[j];
                    backgroundCandidate = j;
                }  // if
            }  // for

            return backgroundCandidate;
        }

        /// <summary>
        /// Enlarge the background to reduce size of text within that background
        /// </summary>
        private Bitmap DecreaseSizeOfNumber(VitalsImageCaptureType t, Bitmap grayscaleBitmap, int percentNumericSmaller = 50)
        {
            logger.Info($"Increasing size of {t}'s background, to reduce text size");
            if (percentNumericSmaller < 10)
            {
                percentNumericSmaller = 10;
            }
            try
            {

                // Uses Width and Height rather than the passed bitmap's size, so the bitmap must
                // be the unpadded capture. Percentages below 10 are raised to 10.
                int newW = this.Width + (percentNumericSmaller * this.Width) / 100;
                int newH = this.Height + (percentNumericSmaller * this.Height) / 100;
                Bitmap b = new Bitmap(newW, newH);
                using (Graphics g = Graphics.FromImage(b))
                {

                    int backGroundStyle = this.BackgroundGrayScale;
                    using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(backGroundStyle, backGroundStyle, backGroundStyle)))
                    {
                        g.FillRectangle(bgBrush, 0, 0, newW, newH);
                    }

                    int centerx = (newW - this.Width) / 2;
                    int centery = (newH - this.Height) / 2;
                    g.DrawImageUnscaled(grayscaleBitmap, centerx, centery);
                }
                return b;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Black and white converstion makes CVP and PCWP numeric data extraction more reliable.
        /// </summary>
        private void Binarize(VitalsImageCaptureType t, Bitmap grayscaleBitmap)
        {
            try
            {
                logger.Info($"Binarizing {t}'s image");
                Dictionary<int, int> colorFrequencyHistogram = new Dictionary<int, int>();

                // Go through each pixel reading the color value.
                for (int i = 0; i < grayscaleBitmap.Width; ++i)
                {
                    for (int j = 0; j < grayscaleBitmap.Height; ++j)
                    {
                        int pixelValue = grayscaleBitmap.GetPixel(i, j).R;

                        // Add the color values to a dictionary.
                        // Keep count of how many times each color is in the image.
                        if (colorFrequencyHistogram.ContainsKey(pixelValue))
                        {
                            colorFrequencyHistogram[pixelValue] = colorFrequencyHistogram[pixelValue] + 1;
                        }
                        else
                        {
                            colorFrequencyHistogram.Add(pixelValue, 1);
                        }
                    }
                }

                const int minKeysInPixelFreqMap = 2;
                // At least two distinct grays are needed to tell background from text; with fewer,
                // the image is left in grayscale.
                if (colorFrequencyHistogram.Keys.Count >= minKeysInPixelFreqMap)
                {
                    // Sorted ascending by count, so the last entry is taken as background and the
                    // one before it as text.
                    var colorFrequencyHistogramOrderedByFreq = colorFrequencyHistogram.OrderBy(x => x.Value).ToDictionary(x => x.Key, x => x.Value);

                    // Grab the last 2 by count since we assume the colors with the
                    // most involvement are the background color and the vitals color.
                    int finalKeyPairIndex = colorFrequencyHistogramOrderedByFreq.Count;
                    int backgroundColor = colorFrequencyHistogramOrderedByFreq.ElementAt(finalKeyPairIndex - 1).Key;
                    int backgroundColorFreqCount = colorFrequencyHistogramOrderedByFreq.ElementAt(finalKeyPairIndex - 1).Value;
                    int numberColor = colorFrequencyHistogramOrderedByFreq.ElementAt(finalKeyPairIndex - 2).Key;
                    int numberColorFreqCount = colorFrequencyHistogramOrderedByFreq.ElementAt(finalKeyPairIndex - 2).Value;

                    logger.Info($"Image (gs,# pxl) background: {backgroundColor},{backgroundColorFreqCount}  text: {numberColor},{numberColorFreqCount}");

                    // Only proceed if the background color is pretty close to
                    // what we expect. OCR wouldn't work otherwise.
                    if (Math.Abs(backgroundColor - this.BackgroundGrayScale) >= 3)
                    {
                        logger.Info($"Cannot binarize {t}'s image, most common pixel grayscale ({backgroundColor}) != background grayscale ({this.BackgroundGrayScale})");
                        return;
                    }
                    // in Mesmerize, the background grayscale is darker (-90) then the text gray scale
                    // for Zalrevel, the background grayscale is actually lighter than the text grayscale.
                    // The offsets are hardcoded in Vitals.cs
                    else if (Math.Abs(backgroundColor - numberColor) <= 20)
                    {
                        logger.Info($"Cannot binarize {t}'s image, background grayscale may be too similar to text");
                        return;
                    }

                    for (int i = 0; i < grayscaleBitmap.Width; ++i)
                    {
                        for (int j = 0; j < grayscaleBitmap.Height; ++j)
                        {
                            // Pixels within 20 of the text gray become black and all others white.
                            // With text at 100, values 80 to 120 turn black. The check above keeps
                            // the background value outside that band.
                            if (Math.Abs(grayscaleBitmap.GetPixel(i, j).R - numberColor) <= 20)
                            {
                                grayscaleBitmap.SetPixel(i, j, System.Drawing.Color.FromArgb(0, 0, 0));
                            }
                            else
                            {
                                grayscaleBitmap.SetPixel(i, j, System.Drawing.Color.FromArgb(255, 255, 255));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed; the bitmap may be left partly converted and is
                // still returned to OCR.
                logger.Warn($"Unable to binarize {t}'s image: " + e.Message);
            }
        }

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
