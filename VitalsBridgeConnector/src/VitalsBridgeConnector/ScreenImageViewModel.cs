/*
 * Keeps one bindable ImageSource per vital sign and raises PropertyChanged whenever one is
 * replaced, so a WPF view bound to these properties redraws only that image. UpdateImage is the
 * entry point: it maps a capture type to the matching property, and that property's setter stores
 * the bitmap and raises the notification. The constructor seeds every image with the Source of a
 * new, unconfigured Image control.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// This view model is used to update images in FormEditTargetROI when
    /// the user changes vitals on FormEditTargetROI
    /// </summary>
    class ScreenImageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised from NotifyPropertyChanged by every property setter below; WPF bindings subscribe
        /// to it and re-read the named property.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Initialize all image source
        /// </summary>
        public ScreenImageViewModel()
        {
            // The Image control is only used to obtain its default Source value; it is never
            // displayed or stored.
            Image img = new Image();
            // Chained assignment gives every backing field the same initial value; these two lines
            // together cover all eleven fields.
            this.vitalSignImage_HR = this.vitalSignImage_ABP = this.vitalSignImage_CVP = this.vitalSignImage_ETCO2 = this.vitalSignImage_ICP = img.Source;
            this.vitalSignImage_PAP = this.vitalSignImage_PCWP = this.vitalSignImage_RR = this.vitalSignImage_SpO2 = this.vitalSignImage_T1 = this.vitalSignImage_T2 = img.Source;
        }

        public ImageSource VitalSignImage_HR
        {
            get
            {
                return this.vitalSignImage_HR;
            }
            set
            {
                // The setter raises the notification even if the same bitmap is assigned again, so
                // the view refreshes on every update.
                this.vitalSignImage_HR = value;
                // The literal must match the property name exactly; a mismatch raises the event
                // under a name no binding listens to, and the view silently stays stale.
                this.NotifyPropertyChanged("VitalSignImage_HR");
            }
        }

        public ImageSource VitalSignImage_SpO2
        {
            get
            {
                return this.vitalSignImage_SpO2;
            }
            set
            {
                this.vitalSignImage_SpO2 = value;
                // Here the property name uses "SpO2" casing while the capture type in UpdateImage
                // is SPO2; only this string matters to the binding.
                this.NotifyPropertyChanged("VitalSignImage_SpO2");
            }
        }

        public ImageSource VitalSignImage_RR
        {
            get
            {
                return this.vitalSignImage_RR;
            }
            set
            {
                this.vitalSignImage_RR = value;
                this.NotifyPropertyChanged("VitalSignImage_RR");
            }
        }

        public ImageSource VitalSignImage_ABP
        {
            get
            {
                return this.vitalSignImage_ABP;
            }
            set
            {
                this.vitalSignImage_ABP = value;
                this.NotifyPropertyChanged("VitalSignImage_ABP");
            }
        }

        public ImageSource VitalSignImage_PAP
        {
            get
            {
                return this.vitalSignImage_PAP;
            }
            set
            {
                this.vitalSignImage_PAP = value;
                // Like every setter here, the field is written before notifying, so a binding that
                // reads back during the event sees the new image.
                this.NotifyPropertyChanged("VitalSignImage_PAP");
            }
        }

        public ImageSource VitalSignImage_PCWP
        {
            get
            {
                return this.vitalSignImage_PCWP;
            }
            set
            {
                this.vitalSignImage_PCWP = value;
                this.NotifyPropertyChanged("VitalSignImage_PCWP");
            }
        }

        public ImageSource VitalSignImage_CVP
        {
            get
            {
                return this.vitalSignImage_CVP;
            }
            set
            {
                this.vitalSignImage_CVP = value;
                this.NotifyPropertyChanged("VitalSignImage_CVP");
            }
        }

        public ImageSource VitalSignImage_ICP
        {
            get
            {
                return this.vitalSignImage_ICP;
            }
            set
            {
                this.vitalSignImage_ICP = value;
                // When adding a vital, copy this pattern: a field, a property whose setter
                // notifies, and a branch in UpdateImage.
                this.NotifyPropertyChanged("VitalSignImage_ICP");
            }
        }

        public ImageSource VitalSignImage_T1
        {
            get
            {
                return this.vitalSignImage_T1;
            }
            set
            {
                this.vitalSignImage_T1 = value;
                this.NotifyPropertyChanged("VitalSignImage_T1");
            }
        }

        public ImageSource VitalSignImage_T2
        {
            get
            {
                return this.vitalSignImage_T2;
            }
            set
            {
                this.vitalSignImage_T2 = value;
                // T1 and T2 are separate images with separate notifications; updating one does not
                // refresh the other.
                this.NotifyPropertyChanged("VitalSignImage_T2");
            }
        }

        public ImageSource VitalSignImage_ETCO2
        {
            get
            {
                return this.vitalSignImage_ETCO2;
            }
            set
            {
                this.vitalSignImage_ETCO2 = value;
                this.NotifyPropertyChanged("VitalSignImage_ETCO2");
            }
        }

        /// <summary>
        /// Update the images
        /// </summary>
        /// <param name="t">Vitals type to be changed</param>
        /// <param name="bitmapImage">Newly captured bitmap</param>
        public void UpdateImage(VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType t, BitmapImage bitmapImage)
        {
            // Each call changes at most one property. A capture type with no matching branch falls
            // through the chain and leaves all images unchanged, without an error.
            if (t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.HR)
            {
                this.VitalSignImage_HR = bitmapImage;
            }
            else if (t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.SPO2)
            {
                // Maps the capture type SPO2 to the SpO2 property; the two spellings differ only
                // in case.
                this.VitalSignImage_SpO2 = bitmapImage;
            }
            else if (t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.RR)
            {
                this.VitalSignImage_RR = bitmapImage;
            }
            else if (t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.ABP)
            {
                this.VitalSignImage_ABP = bitmapImage;
            }
            else if (t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.PAP)
            {
                this.VitalSignImage_PAP = bitmapImage;
            }
            else if (t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.PCWP)
            {
                this.VitalSignImage_PCWP = bitmapImage;
            }
            else if (t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.CVP)
            {
                this.VitalSignImage_CVP = bitmapImage;
            }
            else if (t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.ICP)
            {
                this.VitalSignImage_ICP = bitmapImage;
            }
            else if (t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.T1)
            {
                this.VitalSignImage_T1 = bitmapImage;
            }
            else if (t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.T2)
            {
                this.VitalSignImage_T2 = bitmapImage;
            }
            else if (t == VitalsBridge3.VitalsBridgeCommon.VitalsImageCaptureType.ETCO2)
            {
                // ETCO2 is the last branch, so any type not matched above ends here with nothing
                // assigned.
                this.VitalSignImage_ETCO2 = bitmapImage;
            }
        }

        /// <summary>
        /// When no argument is passed, CallerMemberName fills in the calling member's name; the
        /// setters above pass their names explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // The event is null while nothing is subscribed, for example before the view binds;
            // the check prevents a NullReferenceException in that case.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The backing fields are written only by the constructor and the property setters, so
        /// every later change goes through a notification.
        /// </summary>
        private ImageSource vitalSignImage_HR;
        private ImageSource vitalSignImage_SpO2;
        private ImageSource vitalSignImage_RR;
        private ImageSource vitalSignImage_ABP;
        private ImageSource vitalSignImage_PAP;
        private ImageSource vitalSignImage_PCWP;
        private ImageSource vitalSignImage_CVP;
        private ImageSource vitalSignImage_ICP;
        private ImageSource vitalSignImage_T1;
        private ImageSource vitalSignImage_T2;
        private ImageSource vitalSignImage_ETCO2;

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    }
}
