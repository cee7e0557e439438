/*
 * Checks Camera and UIDesignerComponent on their own, without the view around them. The camera
 * test follows a single camera through pan, zoom, reset and rotate, each time using CentreHit to
 * cast the ray through the centre pixel and measure where it meets z = 0 and how high the eye is.
 * The component test builds a toolbar and a menu from the same four items, feeds both of them
 * mouse events through the window's control, and counts what each one reports. The Tuple alias
 * names UIDesignerComponent.MyTuple with its five types.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;
using Tuple = Brimeto.SCS900.Monogame3D.UIDesignerComponent.MyTuple<Microsoft.Xna.Framework.Graphics.Texture2D, Microsoft.Xna.Framework.Rectangle, string, bool, Microsoft.Xna.Framework.Graphics.Texture2D>;

namespace Brimeto.SCS900.Monogame3D.Tests
{
    /// <summary>The rules of the camera and of the UI component that the view rests on.</summary>
    public class RuleTests
    {
        /// <summary>Where the ray through the centre pixel meets the ground plane z = 0, and how far the eye is.</summary>
        private static Vector3 CentreHit(Camera camera, out float eyeHeight)
        {
            // (400, 300) is the centre of the 800 by 600 device given to the camera.
            Ray ray = camera.GetPickRay(new Vector2(400, 300));
            eyeHeight = ray.Position.Z;
            // Moving t = -Pz / Dz along the ray brings z to 0. With the eye at (0, 0, 100) aimed
            // at the origin, the hit is the origin.
            return ray.Position + ray.Direction * (-ray.Position.Z / ray.Direction.Z);
        }

        private static void Near(float expected, float actual)
        {
            // A tolerance of 0.01 either side absorbs float rounding.
            Assert.InRange(actual, expected - 0.01f, expected + 0.01f);
        }

        [Fact]
        public void CameraPansZoomsRotatesAndResetsByItsConventions()
        {
            // The eye starts 100 above the origin with Y up in the image. The last vector's z of
            // -10 is the floor that the final assertion keeps the eye above.
            var camera = new Camera(new GraphicsDevice(800, 600), new Vector3(0, 0, 100), Vector3.Zero, Vector3.UnitY,
                                    800f / 600f, 1f, 200f, new Vector3(0, 0, 10), new Vector3(0, 0, -10));
            float eye;
            Near(0f, CentreHit(camera, out eye).X);

            // PanHorizontal(10) moves the centre hit to x = -10, against the sign of the amount,
            // while PanVertical(5) moves it to y = 5.
            camera.PanHorizontal(10f);
            camera.PanVertical(5f);
            Vector3 hit = CentreHit(camera, out eye);
            Near(-10f, hit.X);
            Near(5f, hit.Y);

            // A positive amount closes in, taking the eye from 100 to 60. Then -20 takes it back
            // to 80, and 1000, which would pass through the ground, stops the eye at 1.
            camera.Zoom(40f);
            CentreHit(camera, out eye);
            Near(60f, eye);
            camera.Zoom(-20f);
            CentreHit(camera, out eye);
            Near(80f, eye);
            camera.Zoom(1000f);
            CentreHit(camera, out eye);
            Near(1f, eye);

            // Reset undoes the pans and zooms, putting the eye back at 100 above the origin.
            camera.ResetView();
            hit = CentreHit(camera, out eye);
            Near(100f, eye);
            Near(0f, hit.X);
            Near(0f, hit.Y);

            // Rotation orbits the target: the eye stays 100 from the origin, and 100 along the
            // centre ray is the origin again. Even a pitch of 3, past a quarter turn, keeps that
            // distance and keeps the eye above z = -10.
            camera.Rotate(0.5f, 0.3f);
            Ray ray = camera.GetPickRay(new Vector2(400, 300));
            Near(100f, ray.Position.Length());
            Near(0f, (ray.Position + ray.Direction * 100f).Length());
            camera.Rotate(0f, 3f);
            Near(100f, camera.GetPickRay(new Vector2(400, 300)).Position.Length());
            Assert.True(camera.GetPickRay(new Vector2(400, 300)).Position.Z > -10f, "the eye stays above the lowest ground");
        }

        [Fact]
        public void ComponentClicksSelectModesReportActionsIgnoreGreyedItemsAndReportOutsideOnlyForAMenu()
        {
            // A real Game and device supply the textures and the window control that the raised
            // mouse events go to.
            var game = new Game();
            var manager = new GraphicsDeviceManager(game) { PreferredBackBufferWidth = 800, PreferredBackBufferHeight = 600 };
            manager.CreateDevice();
            Control surface = Control.FromHandle(game.Window.Handle);
            Texture2D texture = Texture2D.FromBitmap(game.GraphicsDevice, new System.Drawing.Bitmap(10, 10));
            // Items 0 and 1 have different first textures, so SelectedTexture shows which one was
            // picked. Items 2 and 3 have false in the fourth slot, and item 3 has no fifth
            // texture.
            var items = new List<Tuple>
            {
                new Tuple(texture, new Rectangle(0, 0, 10, 10), "", true, texture),
                new Tuple(Texture2D.FromBitmap(game.GraphicsDevice, new System.Drawing.Bitmap(10, 10)), new Rectangle(0, 10, 10, 10), "", true, texture),
                new Tuple(texture, new Rectangle(0, 20, 10, 10), "", false, texture),
                new Tuple(texture, new Rectangle(0, 30, 10, 10), "", false, null)
            };
            var renderer = new ResolutionRenderer(game, 800, 600, 800, 600);
            // The toolbar and the menu differ only in their last two flags, which are swapped.
            var toolbar = new UIDesignerComponent(null, game, "", null, items, null, renderer, false, true);
            var menu = new UIDesignerComponent(null, game, "", null, items, null, renderer, true, false);
            var clicked = new List<int>();
            int outside = 0;
            toolbar.OnComponentClicked += (sender, e) => clicked.Add(((DesignCompEventArgs)e).SelectedIndex);
            // A toolbar outside report adds 100 and a menu report adds 1, so the single counter
            // shows which component reported.
            toolbar.OnOutsideOfComponentClicked += (sender, e) => outside += 100;
            menu.OnOutsideOfComponentClicked += (sender, e) => outside++;
            // Each click raises MouseDown and updates both components, then checks that the
            // toolbar shows a press exactly when the point lies on its first three items (x < 10,
            // y < 30). After that it raises MouseUp and updates both again.
            System.Action<int, int> click = (x, y) =>
            {
                ViewRun.Raise(surface, "MouseDown", x, y, MouseButtons.Left);
                toolbar.Update(null);
                menu.Update(null);
                Assert.Equal(x < 10 && y < 30, toolbar.IsTexurePressed());
                ViewRun.Raise(surface, "MouseUp", x, y, MouseButtons.Left);
                toolbar.Update(null);
                menu.Update(null);
            };

            Assert.Same(items[0].Item1, toolbar.SelectedTexture);
            Assert.Null(menu.SelectedTexture);
            // (5, 15) lies on item 1, which is reported as index 1 and becomes the selected
            // texture.
            click(5, 15);
            Assert.Equal(new[] { 1 }, clicked);
            Assert.Same(items[1].Item1, toolbar.SelectedTexture);
            // (5, 25) lies on item 2, which is reported, but item 1 stays selected.
            click(5, 25);
            Assert.Equal(new[] { 1, 2 }, clicked);
            Assert.Same(items[1].Item1, toolbar.SelectedTexture);
            // (5, 35) lies on item 3, which reports nothing and counts as neither an item nor
            // outside.
            click(5, 35);
            Assert.Equal(new[] { 1, 2 }, clicked);
            Assert.Equal(0, outside);
            // (300, 300) lies outside every item, and only the menu reports it, giving 1 rather
            // than 101.
            click(300, 300);
            Assert.Equal(new[] { 1, 2 }, clicked);
            Assert.Equal(1, outside);
            game.Dispose();
        }
    }
}
