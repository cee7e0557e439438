using Brimeto.SCS900.Framework.Application;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Brimeto.SCS900.Monogame3D.InputUtilities
{
    /// <summary>
    /// The mouse of this frame and of the last one.
    /// </summary>
    public class InputHelper
    {
        public InputHelper(Game game)
        {
        }

        public MouseState MouseState { get; private set; }
        public MouseState LastMouseState { get; private set; }

        public Vector2 MousePos
        {
            get { return new Vector2(MouseState.X, MouseState.Y); }
        }

        /// <summary>Takes the first state, so that the first frame reports no press.</summary>
        public void LoadContent()
        {
            MouseState = Mouse.GetState();
            LastMouseState = MouseState;
        }

        public void Update(GameTime gameTime, IApplicationLogger logger)
        {
            LastMouseState = MouseState;
            MouseState = Mouse.GetState();
        }

        public bool IsMouseMoved()
        {
            return MouseState.X != LastMouseState.X || MouseState.Y != LastMouseState.Y;
        }

        /// <summary>The left button held in both frames while the pointer moved.</summary>
        public bool IsMouseDragged()
        {
            return MouseState.LeftButton == ButtonState.Pressed &&
                   LastMouseState.LeftButton == ButtonState.Pressed &&
                   IsMouseMoved();
        }
    }
}
