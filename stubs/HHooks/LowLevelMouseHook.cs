// Stand-in for H.Hooks' global low-level mouse hook (not served here): the members the screen-region picker
// uses. It installs no hook; while started, a background thread polls the cursor's screen position and the
// left button every 20 ms and raises Move and Down from what it sees. The button is read with user32's
// GetAsyncKeyState on Windows (global) and with Control.MouseButtons elsewhere (the program's own windows only).
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace H.Hooks
{
    public class MouseEventArgs : EventArgs
    {
        public MouseEventArgs(Point position)
        {
            Position = position;
        }

        /// <summary>Screen position of the mouse.</summary>
        public Point Position { get; }
    }

    public class LowLevelMouseHook : IDisposable
    {
        private const int PollIntervalMs = 20;
        private const int VK_LBUTTON = 0x01;
        private readonly object gate = new object();
        private ManualResetEvent stopped;

        public bool GenerateMouseMoveEvents { get; set; }

        public event EventHandler<MouseEventArgs> Move;

        public event EventHandler<MouseEventArgs> Down;

        /// <summary>Starts polling on a background thread; a second call while started does nothing.</summary>
        public void Start()
        {
            lock (gate)
            {
                if (stopped != null)
                    return;
                stopped = new ManualResetEvent(false);
                var signal = stopped;
                new Thread(() => Poll(signal)) { IsBackground = true, Name = "LowLevelMouseHook" }.Start();
            }
        }

        /// <summary>
        /// Ends polling. It does not wait for the thread, whose handler may be waiting on the caller's thread:
        /// an event already being raised still arrives, and no new one is raised.
        /// </summary>
        public void Stop()
        {
            lock (gate)
            {
                stopped?.Set();
                stopped = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        private static bool LeftButtonDown()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
            return (Control.MouseButtons & MouseButtons.Left) != 0;
        }

        private void Poll(ManualResetEvent signal)
        {
            var last = Cursor.Position;
            var wasDown = LeftButtonDown();
            while (!signal.WaitOne(PollIntervalMs))
            {
                var position = Cursor.Position;
                var down = LeftButtonDown();
                if (position != last && GenerateMouseMoveEvents)
                    Raise(signal, Move, position);
                if (down && !wasDown)
                    Raise(signal, Down, position);
                last = position;
                wasDown = down;
            }
        }

        private void Raise(ManualResetEvent signal, EventHandler<MouseEventArgs> handler, Point position)
        {
            // Checked under the lock Stop takes, so no event is raised once this run is stopped.
            lock (gate)
            {
                if (signal != stopped)
                    return;
            }
            handler?.Invoke(this, new MouseEventArgs(position));
        }
    }
}
