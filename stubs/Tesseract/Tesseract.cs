// Stand-in for the Tesseract .NET wrapper (namespace Tesseract), which is not served here. Only the types and
// members OcrEngine calls. Recognition is done for real by Debian's `tesseract` program (packages
// tesseract-ocr, tesseract-ocr-eng): the image goes to it as a PNG with the page-segmentation mode asked for.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Tesseract
{
    public enum EngineMode
    {
        TesseractOnly = 0,
        LstmOnly = 1,
        TesseractAndLstm = 2,
        Default = 3,
    }

    /// <summary>Page segmentation modes, numbered as the tesseract program's --psm.</summary>
    public enum PageSegMode
    {
        OsdOnly = 0,
        AutoOsd = 1,
        AutoOnly = 2,
        Auto = 3,
        SingleColumn = 4,
        SingleBlockVertText = 5,
        SingleBlock = 6,
        SingleLine = 7,
        SingleWord = 8,
        CircleWord = 9,
        SingleChar = 10,
        SparseText = 11,
        SparseTextOsd = 12,
        RawLine = 13,
    }

    /// <summary>An image ready for recognition (PNG bytes).</summary>
    public sealed class Pix : IDisposable
    {
        internal Pix(byte[] png) { Png = png; }
        internal byte[] Png { get; }
        public void Dispose() { }
    }

    public static class PixConverter
    {
        public static Pix ToPix(Bitmap image)
        {
            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                return new Pix(stream.ToArray());
            }
        }
    }

    /// <summary>The result of recognising one image.</summary>
    public sealed class Page : IDisposable
    {
        private readonly string text;
        internal Page(string text) { this.text = text; }
        public string GetText() => text;
        public void Dispose() { }
    }

    /// <summary>Runs the tesseract program for each image.</summary>
    public sealed class TesseractEngine : IDisposable
    {
        private readonly string dataPath;
        private readonly string language;

        public TesseractEngine(string dataPath, string language, EngineMode engineMode)
        {
            this.dataPath = dataPath;
            this.language = language;
        }

        public PageSegMode DefaultPageSegMode { get; set; } = PageSegMode.Auto;

        public Page Process(Pix image)
        {
            var file = Path.Combine(Path.GetTempPath(), "tesseract-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(file, image.Png);
            try
            {
                var args = $"\"{file}\" stdout -l {language} --psm {(int)DefaultPageSegMode}";
                if (!string.IsNullOrEmpty(dataPath) && Directory.Exists(dataPath))
                    args += $" --tessdata-dir \"{dataPath}\"";
                var start = new ProcessStartInfo("tesseract", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                using (var process = System.Diagnostics.Process.Start(start))
                {
                    var text = process.StandardOutput.ReadToEnd();
                    process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new InvalidOperationException("tesseract failed with exit code " + process.ExitCode);
                    return new Page(text);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        public void Dispose() { }
    }
}
