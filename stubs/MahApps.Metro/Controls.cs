// Stand-in for MahApps.Metro (not served here): the types and members the connector's screens use, so they
// compile and run as plain WPF. No Metro styling: the window is a plain Window, the tab control a plain
// TabControl, NumericUpDown a text box for a number, and the message dialog a plain message box.
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    public class MetroAnimatedTabControl : TabControl
    {
    }

    /// <summary>
    /// A number between Minimum and Maximum, typed in or stepped by Interval with the arrow keys;
    /// ValueChanged is raised when it changes.
    /// </summary>
    public class NumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double?), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MinValue));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MaxValue));
        public static readonly DependencyProperty IntervalProperty = DependencyProperty.Register(nameof(Interval), typeof(double), typeof(NumericUpDown), new PropertyMetadata(1.0));
        public static readonly DependencyProperty StringFormatProperty = DependencyProperty.Register(nameof(StringFormat), typeof(string), typeof(NumericUpDown), new PropertyMetadata(string.Empty));
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<double?>), typeof(NumericUpDown));

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double Interval
        {
            get { return (double)GetValue(IntervalProperty); }
            set { SetValue(IntervalProperty, value); }
        }

        public string StringFormat
        {
            get { return (string)GetValue(StringFormatProperty); }
            set { SetValue(StringFormatProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<double?> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            double typed;
            if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out typed))
                Value = typed;
            else
                ShowValue();
        }

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down)
            {
                Value = (Value ?? 0) + (e.Key == System.Windows.Input.Key.Up ? Interval : -Interval);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Enter)
            {
                OnLostFocus(e);
            }
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            var box = (NumericUpDown)d;
            var number = (double?)value;
            return number.HasValue ? Math.Max(box.Minimum, Math.Min(box.Maximum, number.Value)) : number;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (NumericUpDown)d;
            box.ShowValue();
            box.RaiseEvent(new RoutedPropertyChangedEventArgs<double?>((double?)e.OldValue, (double?)e.NewValue, ValueChangedEvent));
        }

        private void ShowValue()
        {
            var format = StringFormat ?? string.Empty;
            if (format.StartsWith("{}"))
                format = format.Substring(2);
            if (!Value.HasValue)
                Text = string.Empty;
            else if (format.Contains("{0"))
                Text = string.Format(CultureInfo.CurrentCulture, format, Value.Value);
            else
                Text = Value.Value.ToString(format, CultureInfo.CurrentCulture);
        }
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>
    /// MahApps.Metro's MessageDialogResult also has FirstAuxiliary and SecondAuxiliary; this stub
    /// has only these three values.
    /// </summary>
    public enum MessageDialogResult
    {
        Canceled = -1,
        Negative = 0,
        Affirmative = 1,
    }

    public static class DialogManager
    {
        /// <summary>
        /// Shows the message over the window; completes when it is closed.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message)
        {
            return window.Dispatcher.InvokeAsync(() =>
            {
                MessageBox.Show(window, message, title);
                // The message box has only an OK button, and this always returns Affirmative
                // however the box is closed. MahApps shows a Metro dialog inside the window whose
                // buttons decide the result, and its ShowMessageAsync also takes optional style
                // and settings arguments.
                return MessageDialogResult.Affirmative;
            }).Task;
        }
    }
}
