/*
 * Maps between screen pixels and a virtual layout resolution using two separate factors, each
 * screen size over virtual size. ScreenToVirtual divides by them and VirtualToScreen multiplies,
 * so a layout made for one size stretches to fit another.
 */
using Microsoft.Xna.Framework;

namespace Brimeto.SCS900.Monogame3D
{
    /// <summary>
    /// The scale between the screen and the virtual resolution that the UI is laid out in.
    /// </summary>
    public class ResolutionRenderer
    {
        private float m_ScaleX;
        private float m_ScaleY;

        public ResolutionRenderer(Game game, int virtualWidth, int virtualHeight, int screenWidth, int screenHeight)
        {
            // For example, a virtual 800 x 600 shown at 1600 x 900 gives factors 2 and 1.5, so the
            // screen point (400, 300) maps to the virtual (200, 200).
            m_ScaleX = (float)screenWidth / virtualWidth;
            m_ScaleY = (float)screenHeight / virtualHeight;
        }

        public Vector2 ScreenToVirtual(Vector2 screenPoint)
        {
            return new Vector2(screenPoint.X / m_ScaleX, screenPoint.Y / m_ScaleY);
        }

        public Rectangle VirtualToScreen(Rectangle rectangle)
        {
            // Each product is truncated by the int cast, so (10, 10, 33, 33) at 1.5 becomes (15,
            // 15, 49, 49).
            return new Rectangle((int)(rectangle.X * m_ScaleX), (int)(rectangle.Y * m_ScaleY),
                                 (int)(rectangle.Width * m_ScaleX), (int)(rectangle.Height * m_ScaleY));
        }
    }
}
