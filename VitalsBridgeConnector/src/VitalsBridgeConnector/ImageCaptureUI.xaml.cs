using H.Hooks;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Drawing;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Interaction logic for ImageCaptureUI.xaml
    /// </summary>
    public partial class ImageCaptureUI : Window
    {
        private bool moveMode;

        private LowLevelMouseHook mouseHook;
        private System.Timers.Timer timer;

        internal delegate void ImageBoundsCaptureEventHandler(object sender, ImageBoundsEventArgs eventArgs);
        internal event ImageBoundsCaptureEventHandler ImageBoundsCaptureEvent;

        /// <summary>
        /// The keys must match the menu headers exactly, with case, because the clicked header is
        /// looked up here.
        /// </summary>
        private readonly static Dictionary<string, VitalsImageCaptureType> vitalsDict = new Dictionary<string, VitalsImageCaptureType> {
            { "HR", VitalsImageCaptureType.HR},
            { "SpO2", VitalsImageCaptureType.SPO2},
            { "T1", VitalsImageCaptureType.T1},
            { "T2", VitalsImageCaptureType.T2},
            { "ABP", VitalsImageCaptureType.ABP},
            { "PAP", VitalsImageCaptureType.PAP},
            { "PCWP", VitalsImageCaptureType.PCWP},
            { "CVP", VitalsImageCaptureType.CVP},
            { "ICP", VitalsImageCaptureType.ICP},
            { "RR", VitalsImageCaptureType.RR},
            { "EtCO2", VitalsImageCaptureType.ETCO2}
        };

        internal ImageCaptureUI(double initLocationTop, double initLocationLeft, ModelConfiguration modelConfiguration) {
            InitializeComponent();

            this.Top = initLocationTop;
            this.Left = initLocationLeft;

            // The buttons stay hidden while the box follows the mouse and appear only once it is
            // placed.
            this.SelectButton.Visibility = this.MoveButton.Visibility = System.Windows.Visibility.Hidden;

            // config the context menu of the ImageButton
            ConfigContextMenu(modelConfiguration);

            // The box starts in move mode, so it tracks the cursor as soon as it opens.
            moveMode = true;
            mouseHook = new LowLevelMouseHook();
            // Move events must be enabled explicitly, or the box would never follow the cursor.
            mouseHook.GenerateMouseMoveEvents = true;
            mouseHook.Move += MouseHook_Move;
            mouseHook.Down += MouseHook_Down;
            mouseHook.Start();

            // Create a timer that will ensure the focus stays on the control, otherwise another app takes focus from us
            timer = new System.Timers.Timer();
            // Focus is reclaimed every 500 ms, that is twice a second.
            timer.Interval = 500;
            timer.Elapsed += Timer_Elapsed;
            timer.Start();

            // Topmost keeps the frame above the monitor screen it is placed over.
            Topmost = true;
        }

        void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            // The timer fires on a pool thread, so the focus is taken on the UI thread.
            Application.Current.Dispatcher.Invoke(() => {
                Activate();
                this.Focus();
            });
        }

        private MenuItem CreateMenuItem(string header) {
            var menuItem = new MenuItem { Header = header };
            menuItem.Click += new RoutedEventHandler(HandleMenuItemClicked);
            return menuItem;
        }

        private void ConfigContextMenu(ModelConfiguration modelConfig) {
            // The menu is a window resource filled once per window, and only with the vitals the
            // model reports. HR is always offered.
            var menu = this.FindResource("VitalsContextMenu") as ContextMenu;

            // Always select HR
            menu.Items.Add(CreateMenuItem("HR"));

            // If the model supports SpO2
            if (modelConfig.SpO2) {
                menu.Items.Add(CreateMenuItem("SpO2"));
            } // end

            // If the model supports T1 temperature sensor
            if (modelConfig.T1) {
                menu.Items.Add(CreateMenuItem("T1"));
            } // end

            // If the model supports T2 temperature sensor
            if (modelConfig.T2) {
                menu.Items.Add(CreateMenuItem("T2"));
            } // end

            // If the model supports BP sensor
            if (modelConfig.HasBP) {
                menu.Items.Add(CreateMenuItem("ABP"));
            } // end

            // If the model supports PAP and PCWP sensor
            if (modelConfig.PAP) {
                menu.Items.Add(CreateMenuItem("PAP"));
                menu.Items.Add(CreateMenuItem("PCWP"));
            } // end

            // If the model supports CVP sensor
            if (modelConfig.CVP) {
                menu.Items.Add(CreateMenuItem("CVP"));
            } // end

            // If the model supports ICP sensor
            if (modelConfig.ICP) {
                menu.Items.Add(CreateMenuItem("ICP"));
            } // end

            // If the model supports RR sensor
            if (modelConfig.HasRR) {
                menu.Items.Add(CreateMenuItem("RR"));
            } // end

            // If the model supports CO2 sensor
            if (modelConfig.CO2) {
                menu.Items.Add(CreateMenuItem("EtCO2"));
            } // end

            // Set placement target
            menu.PlacementTarget = this.SelectButton;
         }

        private void MouseHook_Down(object sender, H.Hooks.MouseEventArgs e) {
            // Hook callbacks arrive off the UI thread, so all window state is read and changed
            // through the dispatcher. Invoke blocks the hook thread until the UI thread has
            // handled the event.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (moveMode == true) {

                    // Only the first click ends move mode. Later clicks are ignored until Move is
                    // pressed again, so clicking Select or the menu does not re-anchor the box.
                    moveMode = false;
                    this.SelectButton.Visibility = this.MoveButton.Visibility = System.Windows.Visibility.Visible;

                    // Make sure it's on top
                    Activate();
                }
            });
        }

        private void MouseHook_Move(object sender, H.Hooks.MouseEventArgs e) {
            Application.Current.Dispatcher.Invoke(() => {

                if (moveMode == true) {

                    // Move window to follow mouse
                    System.Drawing.Point pt = e.Position;

                    // The box's top-left corner is pinned to the raw cursor position, so the
                    // cursor sits on the corner and not inside the frame.
                    Top = pt.Y;
                    Left = pt.X;
                } else {
                    // Make sure it's on top
                    Activate();
                }
            });
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        private void MoveButton_Click(object sender, RoutedEventArgs e) {
            // Returning to move mode hides the buttons again until the next click places the box.
            moveMode = true;
            this.SelectButton.Visibility = this.MoveButton.Visibility = System.Windows.Visibility.Hidden;
        }

        private void Window_Closing(object sender, CancelEventArgs e) {
            // Move mode is cleared first, so a move event still queued on the dispatcher does not
            // reposition a closing window.
            moveMode = false;

            // Remove the hook
            if (mouseHook != null) {
                // The hook is stopped before its handlers are removed and it is disposed, so no
                // callback runs against a half-released hook.
                mouseHook.Stop();
                mouseHook.Move -= MouseHook_Move;
                mouseHook.Down -= MouseHook_Down;
                mouseHook.Dispose();
            }

            if (timer != null) {
                // The timer is stopped before it is disposed so no further focus requests fire
                // after closing.
                timer.Stop();
                timer.Elapsed -= Timer_Elapsed;
                timer.Dispose();
            }
        }

        private void HandleMenuItemClicked(object sender, RoutedEventArgs e) {
            var obj = e.Source as MenuItem;
            var tag = (string)obj.Header;

            if(!string.IsNullOrEmpty(tag) && vitalsDict.TryGetValue(tag, out VitalsImageCaptureType imgCaptType)) {
                // The bounds are truncated to whole numbers in the order Top, Left, Width, Height.
                // For example, Top 120.7 and Width 200.9 are sent as 120 and 200. The size
                // reflects any resizing the user did with the grip.
                ImageBoundsCaptureEvent(this, new ImageBoundsEventArgs(imgCaptType, (int)Top, (int)Left, (int)Width, (int)Height));
            } else {
                MessageBox.Show("Cannot Select Vitals Type", "Unable to select the correct vital signs type.", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            // The window closes whether or not a vital was chosen, so each instance captures at
            // most one area.
            Close();
        }

        private void SelectButton_Click(object sender, RoutedEventArgs e) {

            var menu = this.FindResource("VitalsContextMenu") as ContextMenu;


            menu.PlacementTarget = SelectButton;
            // The menu opens centred on the Select button.
            menu.Placement = PlacementMode.Center;
            menu.IsOpen = true;
        }
    }
}
