using System;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// A vital read from its screen region; Value2 is the second of a pair (diastolic), else -1.
    /// </summary>
    internal class VitalsValFromImageEventArgs : EventArgs
    {
        internal VitalsValFromImageEventArgs(VitalsImageCaptureType vitalsType, ImageVitalsValue value)
        {
            VitalsType = vitalsType;
            Value = value.Value1;
            Value2 = value.Value2;
        }

        internal VitalsImageCaptureType VitalsType { get; }
        internal double Value { get; }
        internal double Value2 { get; }
    }

    /// <summary>
    /// A new capture of a vital's screen region.
    /// </summary>
    internal class ImageUpdateEventArgs : EventArgs
    {
        internal ImageUpdateEventArgs(VitalsImageCaptureType imageCaptureType, VitalsImageCaptureData imageCaptureData)
        {
            ImageCaptureType = imageCaptureType;
            ImageCaptureData = imageCaptureData;
        }

        internal VitalsImageCaptureType ImageCaptureType { get; }
        internal VitalsImageCaptureData ImageCaptureData { get; }
    }

    /// <summary>
    /// The screen region the user marked for a vital.
    /// </summary>
    internal class ImageBoundsEventArgs : EventArgs
    {
        internal ImageBoundsEventArgs(VitalsImageCaptureType vitalsType, int top, int left, int width, int height)
        {
            VitalsType = vitalsType;
            Top = top;
            Left = left;
            Width = width;
            Height = height;
        }

        internal VitalsImageCaptureType VitalsType { get; }
        internal int Top { get; }
        internal int Left { get; }
        internal int Width { get; }
        internal int Height { get; }
    }
}
