/*
 * Keeps, for each vital-sign capture type, the capture region and image data, loaded from a JSON
 * file in the user's personal folder when constructed and written back after each successful add
 * or remove. If the constructor cannot build the path or create the folder, persistence is turned
 * off for the instance, but the in-memory dictionary still works. A missing or unreadable file
 * leaves an empty dictionary. The dictionary and the path are static, so constructing another
 * instance reloads and replaces the state that every instance shares. A failed save also turns
 * persistence off, so later changes stay in memory only.
 */
using System;
using System.IO;
using System.Collections.Generic;

using VitalsBridge3.VitalsBridgeCommon;

using Newtonsoft.Json;
using NLog;

namespace VitalsBridgeConnector
{
    internal class ImageCaptureConfigModel
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// File name joined under the "VitalsBridge_Connector" folder; the constructor stores the
        /// full path in the static fn, which is shared by every instance.
        /// </summary>
        private static readonly string FILE_NAME = "ImageCaptureData.json";
        private static string fn = string.Empty;
        /// <summary>
        /// Turns false when the path setup or a save fails; saving and deleting the file are
        /// skipped afterwards.
        /// </summary>
        private bool serializable = true;

        /// <summary>
        /// Static and shared across instances. Each constructor call and ResetCaptureData replace
        /// it with a new dictionary.
        /// </summary>
        [JsonProperty]
        private static Dictionary<VitalsImageCaptureType, VitalsImageCaptureData> imgDict;

        internal ImageCaptureConfigModel()
        {
            // constructor

            try
            {
                // Stating directory is VitalsBridge_Connector
                var personalFolderPath = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                fn = Path.Combine(personalFolderPath, "VitalsBridge_Connector", FILE_NAME);
                // Creates the folder if it is missing, so that the first save can write the file.
                // Nothing happens if the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(fn));
                logger.Info("Image Capture Data serialized at: {0}", fn);
            }
            catch
            {
                // fn may still be empty here; the read below then throws and falls through to the
                // empty-dictionary path.
                serializable = false;
            }

            try
            {
                // On first run the file does not exist yet, so ReadAllText throws and the catch
                // below leaves the dictionary empty.
                imgDict = JsonConvert.DeserializeObject<Dictionary<VitalsImageCaptureType, VitalsImageCaptureData>>(File.ReadAllText(fn));
            }
            catch (Exception e)
            {
                logger.Warn("Cannot deserialize image data: {0}", e.Message);
                imgDict = null;
            }

            if (imgDict == null)  // May be null if no image dictionary serialized, or cannot deserialize
                imgDict = new Dictionary<VitalsImageCaptureType, VitalsImageCaptureData>();
        }

        /// <summary>
        /// Replaces any stored entry for the type and saves only when the new entry was built and
        /// added. A failure in the VitalsImageCaptureData constructor returns false and leaves the
        /// old entry in place.
        /// </summary>
        internal bool AddorUpdateImageCaptureData(VitalsImageCaptureType type, int top, int left, int width, int height)
        {
            bool b;
            try
            {
                var imgData = new VitalsImageCaptureData(type, top, left, width, height);
                // Dictionary.Add throws on a duplicate key, so any existing entry is removed
                // first.
                if (imgDict.ContainsKey(type))
                    imgDict.Remove(type);
                imgDict.Add(type, imgData);
                b = true;
            }
            catch (Exception e)
            {
                logger.Warn("AddorUpdateImageCaptureData - cannot Add: {0}", e.Message);
                b = false;
            }
            // The save runs outside the try, so a save failure does not change the returned
            // result.
            if (b)
                SaveImageDictionary();
            return b;
        }

        /// <summary>
        /// Does nothing for a type that has no stored entry.
        /// </summary>
        internal void RefreshImageCaptureData(VitalsImageCaptureType type)
        {
            if (imgDict.ContainsKey(type))
                imgDict[type].RefreshImage();
        }

        /// <summary>
        /// Returns false when nothing is stored for the type; in that case no save happens.
        /// </summary>
        internal bool RemoveImageCaptureData(VitalsImageCaptureType type)
        {
            if (imgDict.ContainsKey(type))
            {
                logger.Info($"Removing {type}'s image capture data from the dictionary.");
                imgDict.Remove(type);
                SaveImageDictionary();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Empties memory and deletes the file instead of writing an empty one; the next add
        /// recreates the file.
        /// </summary>
        internal void ResetCaptureData()
        {
            imgDict = new Dictionary<VitalsImageCaptureType, VitalsImageCaptureData>();
            if (serializable && File.Exists(fn))
                File.Delete(fn);
        }

        private void SaveImageDictionary()
        {
            if (serializable)
            {
                try
                {
                    File.WriteAllText(fn, JsonConvert.SerializeObject(imgDict));
                }
                catch (Exception e)
                {
                    logger.Warn("Unable to save image dictionary information: {0}", e.Message);
                    serializable = false; // no need to keep trying
                }
            }
        }

        /// <summary>
        /// Returns the stored entry, or null when the type has none.
        /// </summary>
        internal VitalsImageCaptureData GetImageCaptureData(VitalsImageCaptureType type)
        {
            VitalsImageCaptureData imCapD = null;
            // Get Image Data or null
            if (imgDict.TryGetValue(type, out VitalsImageCaptureData imCap))
                return imCapD = imCap;
            return imCapD;
        }

        /// <summary>
        /// Returns null both when the type is absent and when reading its bytes throws. In the
        /// second case the entry is dropped and the change saved, so the failing entry is not read
        /// again.
        /// </summary>
        internal byte[] GetImageData(VitalsImageCaptureType type)
        {
            byte[] imgData = null;
            // Get Image Data or null
            if (imgDict.TryGetValue(type, out VitalsImageCaptureData imCap))
            {
                try
                {
                    imgData = imCap.ImageDataAsBytes;
                }
                catch
                {
                    imgDict.Remove(type);
                    SaveImageDictionary();
                }
            }
            return imgData;
        }
    }
}
