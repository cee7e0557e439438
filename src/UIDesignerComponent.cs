/*
 * Draws a strip of buttons over an optional background and turns left-button presses and releases
 * into click events. Update polls the mouse each frame and maps it into virtual coordinates. On a
 * fresh press it records a hit button that has a pressed texture, or reports a press outside the
 * strip. On release inside that same button, it selects the button if it is a mode and raises
 * OnComponentClicked. DrawOnRequest shows the pressed texture while the button is held. It also
 * shows it for the first draw after a click, then raises OnComponentPressFinishRendereing, so a
 * listener acts only after the pressed look has been shown once.
 */
using System;
using System.Collections.Generic;
using Brimeto.SCS900.Framework.Application;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Brimeto.SCS900.Monogame3D
{
    /// <summary>
    /// A strip of buttons (a toolbar or a menu) drawn over a background texture. A button with a pressed
    /// texture is clicked by a press and a release on it; a mode button stays selected once clicked.
    /// </summary>
    public class UIDesignerComponent : GameComponent
    {
        /// <summary>A button: texture, rectangle, label, whether it is a mode that stays selected, pressed texture.</summary>
        public class MyTuple<T1, T2, T3, T4, T5>
        {
            public MyTuple(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5)
            {
                Item1 = item1;
                Item2 = item2;
                Item3 = item3;
                Item4 = item4;
                Item5 = item5;
            }

            public T1 Item1 { get; private set; }
            public T2 Item2 { get; private set; }
            public T3 Item3 { get; private set; }
            public T4 Item4 { get; private set; }
            public T5 Item5 { get; private set; }
        }

        #region Private Fields

        private string m_Title;
        private SpriteFont m_Font;
        /// <summary>
        /// The position in this list is the index reported in DesignCompEventArgs. Where rectangles
        /// overlap, the earlier item wins the press.
        /// </summary>
        private List<MyTuple<Texture2D, Rectangle, string, bool, Texture2D>> m_Items;
        /// <summary>
        /// The background may be null. Its rectangle decides whether a press that misses every
        /// button counts as outside.
        /// </summary>
        private MyTuple<Texture2D, Rectangle, string, bool, Texture2D> m_Background;
        private ResolutionRenderer m_ResolutionRenderer;
        private bool m_ReportOutsideClicks;
        private SpriteBatch m_SpriteBatch;

        /// <summary>
        /// For each of the three indices, -1 means no button.
        /// </summary>
        private int m_SelectedIndex = -1;
        private int m_PressedIndex = -1;
        /// <summary>Index of the clicked button whose pressed texture is still to be drawn.</summary>
        private int m_PressFinishIndex = -1;
        /// <summary>
        /// This holds the previous frame's button state, so Update can detect the press and release
        /// edges.
        /// </summary>
        private bool m_WasButtonDown;

        #endregion

        public UIDesignerComponent(IApplicationLogger logger, Game game, string title, SpriteFont font,
                                   List<MyTuple<Texture2D, Rectangle, string, bool, Texture2D>> items,
                                   MyTuple<Texture2D, Rectangle, string, bool, Texture2D> background,
                                   ResolutionRenderer resolutionRenderer,
                                   bool reportOutsideClicks, bool selectFirstMode)
            : base(game)
        {
            m_Title = title;
            m_Font = font;
            m_Items = items;
            m_Background = background;
            m_ResolutionRenderer = resolutionRenderer;
            m_ReportOutsideClicks = reportOutsideClicks;
            m_SpriteBatch = new SpriteBatch(game.GraphicsDevice);
            // FindIndex gives -1 when no item is a mode, which leaves nothing selected.
            if (selectFirstMode)
                m_SelectedIndex = items.FindIndex(item => item.Item4);
            // A button still held from before does not press anything here
            m_WasButtonDown = Mouse.GetState().LeftButton == ButtonState.Pressed;
        }

        public event EventHandler OnComponentClicked;
        public event EventHandler OnComponentPressFinishRendereing;
        public event EventHandler OnOutsideOfComponentClicked;

        public float FontScale { get; set; }
        public bool UseRedTintOnSelectedTexture { get; set; }

        /// <summary>
        /// This returns the component's own list, so changes a caller makes to it change what is
        /// drawn and hit-tested.
        /// </summary>
        public List<MyTuple<Texture2D, Rectangle, string, bool, Texture2D>> Textures
        {
            get { return m_Items; }
        }

        public Texture2D SelectedTexture
        {
            // The result is null while no mode has been selected.
            get { return m_SelectedIndex >= 0 ? m_Items[m_SelectedIndex].Item1 : null; }
        }

        /// <summary>
        /// Whether the left button is still held since it pressed one of the buttons. Read live, since the
        /// game skips the components' Update while it is true: the release is then seen by the next Update.
        /// </summary>
        public bool IsTexurePressed()
        {
            return m_PressedIndex >= 0 && Mouse.GetState().LeftButton == ButtonState.Pressed;
        }

        public override void Update(GameTime gameTime)
        {
            MouseState mouse = Mouse.GetState();
            Vector2 position = m_ResolutionRenderer.ScreenToVirtual(new Vector2(mouse.X, mouse.Y));
            bool buttonDown = mouse.LeftButton == ButtonState.Pressed;
            // A press counts only on the up-to-down edge. A release is handled only when a press
            // was recorded, so releasing after pressing the background or a plain button does
            // nothing.
            if (buttonDown && !m_WasButtonDown)
                Press(position);
            else if (!buttonDown && m_WasButtonDown && m_PressedIndex >= 0)
                Release(position);
            m_WasButtonDown = buttonDown;
            base.Update(gameTime);
        }

        private void Press(Vector2 position)
        {
            // Hit-testing uses virtual coordinates, and right and bottom edges are exclusive. For
            // example, the button (0, 0, 64, 48) contains (63.5, 10) but not (64, 10).
            int index = m_Items.FindIndex(item => item.Item2.Contains(position));
            if (index >= 0)
            {
                // A button without a pressed texture takes the press without ever clicking, and it
                // raises no outside event.
                if (m_Items[index].Item5 != null)
                    m_PressedIndex = index;
                return;
            }
            // The outside event fires only for a press that misses both the buttons and the
            // background, and only when the component was built to report such presses.
            bool onBackground = m_Background != null && m_Background.Item2.Contains(position);
            if (!onBackground && m_ReportOutsideClicks && OnOutsideOfComponentClicked != null)
                OnOutsideOfComponentClicked(this, EventArgs.Empty);
        }

        private void Release(Vector2 position)
        {
            int index = m_PressedIndex;
            // Clearing the index before the check means a release off the button cancels the
            // click. For example, pressing button 2, dragging off and releasing gives no event and
            // leaves the selection as it was.
            m_PressedIndex = -1;
            if (!m_Items[index].Item2.Contains(position))
                return;
            // Buttons that are not modes click without changing the selection.
            if (m_Items[index].Item4)
                m_SelectedIndex = index;
            // This keeps the pressed texture for one more draw after the press has ended.
            m_PressFinishIndex = index;
            if (OnComponentClicked != null)
                OnComponentClicked(this, new DesignCompEventArgs(index));
        }

        public void DrawOnRequest(GameTime gameTime)
        {
            // Background, then title, then buttons are drawn in one batch, so buttons and their
            // labels lie on top.
            m_SpriteBatch.Begin();
            if (m_Background != null && m_Background.Item1 != null)
                m_SpriteBatch.Draw(m_Background.Item1, m_ResolutionRenderer.VirtualToScreen(m_Background.Item2), null, Color.White);
            if (m_Font != null && !string.IsNullOrEmpty(m_Title) && m_Background != null)
                DrawLabel(m_Title, m_Background.Item2);
            for (int i = 0; i < m_Items.Count; i++)
            {
                var item = m_Items[i];
                // A button shows its pressed texture while held, or until the first draw after its
                // click.
                bool pressed = i == m_PressedIndex || i == m_PressFinishIndex;
                // The red tint applies only to the selected mode, and only when the tint property
                // is set.
                Color tint = i == m_SelectedIndex && UseRedTintOnSelectedTexture ? Color.Red : Color.White;
                m_SpriteBatch.Draw(pressed ? item.Item5 : item.Item1, m_ResolutionRenderer.VirtualToScreen(item.Item2), null, tint);
                if (m_Font != null && !string.IsNullOrEmpty(item.Item3))
                    DrawLabel(item.Item3, item.Item2);
            }
            m_SpriteBatch.End();

            // The event is raised after End, and the index is cleared first, so a handler that
            // draws again does not raise it twice.
            if (m_PressFinishIndex < 0)
                return;
            int finished = m_PressFinishIndex;
            m_PressFinishIndex = -1;
            if (OnComponentPressFinishRendereing != null)
                OnComponentPressFinishRendereing(this, new DesignCompEventArgs(finished));
        }

        private void DrawLabel(string text, Rectangle rectangle)
        {
            // Labels start at the top-left corner of the scaled rectangle; they are not centred in
            // it.
            Rectangle screen = m_ResolutionRenderer.VirtualToScreen(rectangle);
            m_SpriteBatch.DrawString(m_Font, text, new Vector2(screen.X, screen.Y), Color.Black, FontScale);
        }
    }

    /// <summary>
    /// SelectedIndex is the clicked button's position in the component's item list.
    /// </summary>
    public class DesignCompEventArgs : EventArgs
    {
        public DesignCompEventArgs(int selectedIndex)
        {
            SelectedIndex = selectedIndex;
        }

        public int SelectedIndex { get; private set; }
    }
}
