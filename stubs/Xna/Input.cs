// Stand-in for the game engine (Microsoft.Xna.Framework.Input and .Input.Touch): the mouse follows the
// mouse events of the window's drawing surface; the touch panel keeps its settings and the events added to it.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.Xna.Framework.Input
{
    public enum ButtonState { Released, Pressed }

    public struct KeyboardState
    {
    }

    public struct MouseState
    {
        public int X;
        public int Y;
        public ButtonState LeftButton;
    }

    public static class Mouse
    {
        private static MouseState s_State;

        public static MouseState GetState()
        {
            return s_State;
        }

        internal static void Follow(Control surface)
        {
            surface.MouseMove += (sender, e) => { s_State.X = e.X; s_State.Y = e.Y; };
            surface.MouseDown += (sender, e) => Press(e, ButtonState.Pressed);
            surface.MouseUp += (sender, e) => Press(e, ButtonState.Released);
            // A game window takes the keyboard and wheel focus when the pointer enters it.
            surface.MouseEnter += (sender, e) => surface.Focus();
        }

        private static void Press(MouseEventArgs e, ButtonState state)
        {
            s_State.X = e.X;
            s_State.Y = e.Y;
            if (e.Button == MouseButtons.Left)
                s_State.LeftButton = state;
        }
    }
}

namespace Microsoft.Xna.Framework.Input.Touch
{
    [Flags]
    public enum GestureType
    {
        None = 0,
        Tap = 1,
        FreeDrag = 32,
        Pinch = 64,
        DragComplete = 256,
        PinchComplete = 512
    }

    public enum TouchLocationState { Invalid, Moved, Pressed, Released }

    public struct TouchLocation
    {
        public int Id;
        public TouchLocationState State;
        public Vector2 Position;
    }

    public static class TouchPanel
    {
        private static readonly List<TouchLocation> s_Events = new List<TouchLocation>();

        public static bool EnableMouseTouchPoint { get; set; }
        public static bool EnableMouseGestures { get; set; }
        public static GestureType EnabledGestures { get; set; }

        /// <summary>The touch events added so far.</summary>
        public static IList<TouchLocation> Events
        {
            get { return s_Events.AsReadOnly(); }
        }

        public static void AddEvent(int id, TouchLocationState state, Vector2 position)
        {
            s_Events.Add(new TouchLocation { Id = id, State = state, Position = position });
        }
    }
}
