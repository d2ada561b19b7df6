using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Tesseract;
using Image = System.Drawing.Image;

namespace VitalsBridgeConnector
{
    static class Images2TextUtils
    {
        #region Text Engine Methods

        internal static async Task StartTextEngine(OcrEngine.TextEngineType textEngineType = OcrEngine.TextEngineType.VanillaTesseract)
        {
            await OcrEngine.Start(textEngineType);
        }

        internal static void StopTextEngine()
        {
            OcrEngine.Stop();
        }

        internal static bool TextEngineStarted()
        {
            return OcrEngine.Started;
        }


        #endregion Text Engine Methods

        /// <summary>
        /// Encodes the image to a byte array through ImageConverter.
        /// </summary>
        internal static byte[] ImageToByte(Image img)
        {
            ImageConverter converter = new ImageConverter();
            return (byte[])converter.ConvertTo(img, typeof(byte[]));
        }

        /// <summary>
        /// Returns null, not an exception, when the bytes are not a readable image.
        /// </summary>
        private static Bitmap GetBitMap(byte[] bytes)
        {
            try
            {
                Bitmap bm;
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    bm = new Bitmap(ms);
                }
                return bm;
            }
            catch (System.Exception e)
            {
                logger.Warn("GetBitMap(), cannot create bitmap from byte array: {0}", e.Message);
            }
            return null;
        }

        /// <summary>
        /// Clean the image text to words that are split into meaningful fragments,
        /// </summary>

        static string CleanText(string text)
        {
            // replace all symbols other than digits and '.' with spaces
            char[] charArray = text.ToCharArray();

            // Replace all unusual whitespace (other than ' ')
            // with space characters
            for (int i = 0; i < charArray.Length; ++i)
            {
                // Turns tabs and newlines into plain spaces so that later splitting on ' '
                // separates the values.
                if (char.IsWhiteSpace(charArray[i]))
                {
                    charArray[i] = ' ';
                }
            }

            for (int i = 0; i < charArray.Length; ++i)
            {
                // Lowercase 'l' is not recognized by parsers as a '1'
                if (charArray[i] == 'l')
                {
                    // Changes 'l' to '1' before the digit filter; otherwise the filter would blank
                    // it.
                    charArray[i] = '1';
                }

                // Replace all characters other than digits and '.' with blanks.
                if (!char.IsDigit(charArray[i]))
                {
                    if (charArray[i] != '.')
                    {
                        charArray[i] = ' ';
                    }
                }
            }

            string cleanString = new string(charArray);
            // Inner spaces are kept. A result such as "120 80" therefore fails the single-value
            // parse.
            return cleanString.Trim();
        }

        internal static bool TryGetOneValue(string text, out double val)
        {
            double tmp;
            string cleaned;

            cleaned = CleanText(text);

            logger.Info("TryGetOneValue parsing: " + cleaned);

            // Fails on empty text or on more than one number, and sets val to -1.
            if (Double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out tmp))
            {
                val = tmp;
                return true;
            }

            val = -1;
            return false;
        }

        internal static bool TryGetTwoValues(string text, out double val, out double val2)
        {
            string cleaned;
            double temp1, temp2, tmp;

            val2 = val = -1;
            // Text of 2 characters or fewer always returns false.
            if (text.Length > 2)
            {
                cleaned = CleanText(text);

                logger.Info("TryGetTwoValues parsing: " + cleaned);

                // For Blood pressure readings, often the systolic and diastolic
                // are combined together and not delimited. If no delimiters are found
                // in a reasonable parsing string, the 4th character is replaced by a delimiter
                if (!((cleaned.Contains(" ")) || (cleaned.Length < 6)))
                {
                    var chars = cleaned.ToCharArray();
                    chars[3] = ' ';
                    cleaned = new string(chars);
                }

                string[] split = cleaned.Split(' ');
                List<string> parsed = new List<string>();

                foreach (string s in split)
                {
                    string tmpStr = s.Trim();
                    if (!string.IsNullOrEmpty(tmpStr))
                    {
                        parsed.Add(tmpStr);
                    }
                }

                // Needs at least two tokens. The first token is always the systolic value.
                if ((parsed.Count >= 2) && Double.TryParse(parsed[0], NumberStyles.Float, CultureInfo.InvariantCulture, out tmp))
                {
                    val = tmp;

                    // in the worst case, sometimes the vitals monitor displays "<100-level vitals>", for example...
                    // 1120/75, where the first "1" should really be a "1", constituting one unit, ie...
                    // 120/75, 
                    // In this case, any 4-digit value above 100 should be reduced by 1000 (ie 1120 -> 120)
                    if ((val >= 1001) && (val <= 3351))
                    {
                        val -= 1000;
                    }

                    // With three or more tokens, the third is used, which skips a stray middle
                    // token such as a lone ".".
                    if ((parsed.Count >= 3) && Double.TryParse(parsed[2], NumberStyles.Float, CultureInfo.InvariantCulture, out temp1))
                    {
                        val2 = temp1;
                    }
                    else if ((parsed.Count == 2) && Double.TryParse(parsed[1], NumberStyles.Float, CultureInfo.InvariantCulture, out temp2))
                    {
                        val2 = temp2;
                    }

                    // A diastolic above systolic is corrected by dropping a leading 1. For
                    // example, 192 becomes 92 and 1105 becomes 105. If neither fix applies, both
                    // values are set to -1.
                    if (val2 > val)
                    {
                        // BP readings are often ambiguous when the user's do not get a good
                        // screen capture. For example, 130/92 might be parsed as 130/192.
                        // In this case, the "1" is ignored and the later value taken
                        if ((val2 > 100) && (val2 < 200))
                        {
                            val2 -= 100;
                        }
                        // secondly, sometimes the vitals monitor displays "<100-level vitals>", for example...
                        // 120/1105, where the trailing "1" should really be "05", constituting one unit, ie...
                        // 120/105, or
                        // 120/1120 where the "1" in the central position should really be a "0", ie:
                        // 120/120
                        // In this case, any 4-digit value above 120 ()
                        // where the 4-digit value should be reduced by 1000 (ie value2 1120 -> 120)
                        else if ((val2 >= 1100) && (val2 < 1350))
                        {
                            val2 -= 1000;
                        }
                        else
                        {
                            logger.Info(
                                "Could not parse scanned image (val2 {0} > val1 {1} ({2})",
                                val2, val, text);
                            val = val2 = -1;
                        }
                    }
                }
            }

            // Success needs both values to differ from -1. An unparsed second token fails the
            // whole pair.
            if ((val == -1) || (val2 == -1))
            {
                return false;
            }
            // got something, os true
            return true;
        }

        static private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger(); 

        /// <summary>
        /// Sparse mode changes the engine's shared page mode until the next non-sparse call.
        /// </summary>
        internal static string ImageDataToText(Bitmap img, bool useSparsePageMode = false)
        {
            // search for any text in the selected image
            return OcrEngine.ImageDataToText(img, useSparsePageMode);
        }
    }
}
