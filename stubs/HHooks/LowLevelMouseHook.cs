// Stand-in for H.Hooks' global low-level mouse hook (Windows only): the members the screen-region picker
// uses. No global hook exists here, so it raises no events.
using System;
using System.Drawing;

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
        public bool GenerateMouseMoveEvents { get; set; }

        public event EventHandler<MouseEventArgs> Move;

        public event EventHandler<MouseEventArgs> Down;

        public void Start() { }

        public void Stop() { }

        public void Dispose() { }
    }
}
