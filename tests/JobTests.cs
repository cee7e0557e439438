/*
 * Each test drives a ViewRun host through one use of the 3D view, queuing input such as Mouse,
 * Drag, Wheel, Toolbar and Click between Step checks, and judges the outcome from the pixels of
 * the rendered Frame. Surfaces come from Hill and Slope, and Objects supplies four map objects
 * parsed from text lines. The colour helpers here, together with those of ViewRun, are shared with
 * BranchTests. Toolbar(n) counts buttons from 1: Toolbar(2) makes the button at ButtonWidth down
 * the selected one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Brimeto.SCS900.Framework.Data;
using Microsoft.Xna.Framework.Input.Touch;
using Xunit;
using static Brimeto.SCS900.Monogame3D.Tests.ViewRun;

namespace Brimeto.SCS900.Monogame3D.Tests
{
    /// <summary>One test a use of the view, through GameEngine as the example host joins it.</summary>
    public class JobTests
    {
        /// <summary>
        /// The fill of an unselected toolbar button.
        /// </summary>
        private static readonly Color Cell = Color.FromArgb(229, 229, 229);
        /// <summary>
        /// The fill of the checked item in the surface menu.
        /// </summary>
        private static readonly Color MenuChecked = Color.FromArgb(0, 90, 160);

        /// <summary>
        /// Each line holds a type name and four numbers. The first two numbers put the objects at
        /// the corners of a 40 unit square, from 1030 to 1070 by 2030 to 2070.
        /// </summary>
        public static List<View3D_MapObject> Objects()
        {
            return Example.Program.ReadMapObjects(new[] { "Ruler 1030 2030 104 6", "Mark 1070 2030 104 4", "FireHydrant 1030 2070 104 4", "Manhole 1070 2070 104 5" });
        }

        /// <summary>
        /// A strongly red pixel, which is how the selected toolbar button is painted.
        /// </summary>
        public static bool IsSelected(Color c) { return c.R > 200 && c.G < 40 && c.B < 40; }

        [Fact]
        public void OpenShowsTheFirstSurfaceWithWireframeModelsCompassToolbarAndCursor()
        {
            var view = new ViewRun(Hill(), Slope(), null, Objects());
            // The pointer moves to (300, 200) first, so the cursor can be found there in the final
            // check.
            view.Mouse("MouseMove", 300, 200).Wait(2).Step(() =>
            {
                Bitmap frame = view.Frame;
                // The drawing surface sits inside a window, and that window sits in the host's
                // Panel.
                Assert.Same(view.Panel, view.Surface.Parent.Parent);
                Assert.True(IsHigh(frame.GetPixel(410, 310)), "the hill's top, in the middle, is blue");
                Assert.True(Count(frame, IsLow, Terrain) > 1000, "its low edges are red");
                Assert.True(Count(frame, IsWire, Terrain) > 500, "wireframe");
                Assert.True(Count(frame, IsModel, Terrain) > 20, "models");
                Assert.True(Count(frame, IsModel, Compass) > 500, "compass");
                Assert.True(IsSelected(frame.GetPixel(Width - ButtonWidth + 4, 4)), "pan is the selected mode");
                // Only the first button is selected; the other six show the plain cell colour.
                for (int button = 1; button < 7; button++)
                    Assert.Equal(Cell, frame.GetPixel(Width - ButtonWidth + 4, ButtonWidth * button + 4));
                // The cursor is drawn in magenta under the pointer.
                Assert.Equal(Color.FromArgb(255, 0, 255), frame.GetPixel(300, 200));
            }).Run();
        }

        [Fact]
        public void PanDragMovesTheSurfaceWithThePointer()
        {
            var view = new ViewRun(Hill());
            Tuple<int, int> before = null;
            // A 60 pixel drag to the right must move the first item of the Span at row 300 by 50
            // to 70 pixels, so the ground follows the pointer nearly one to one.
            view.Wait(1).Step(() => before = Span(view.Frame, 300))
                .Drag(300, 300, 360, 300)
                .Step(() => Assert.InRange(Span(view.Frame, 300).Item1 - before.Item1, 50, 70))
                .Run();
        }

        [Fact]
        public void RotateDragOrbitsTheSurfaceCentre()
        {
            var view = new ViewRun(Hill());
            Tuple<int, int> before = null;
            // Dragging 100 pixels to the right in rotate mode keeps the hill's blue top inside the
            // 20 by 20 box at the centre, while the first item of the row 300 Span moves left by
            // more than 15.
            view.Toolbar(2).Step(() => before = Span(view.Frame, 300))
                .Drag(200, 300, 300, 300)
                .Step(() =>
                {
                    Assert.True(IsSelected(view.Frame.GetPixel(Width - ButtonWidth + 4, ButtonWidth + 4)), "rotate is the selected mode");
                    Assert.True(Count(view.Frame, IsHigh, new Rectangle(390, 290, 20, 20)) > 200, "the centre stays");
                    Assert.True(before.Item1 - Span(view.Frame, 300).Item1 > 15, "the corners turn");
                }).Run();
        }

        [Fact]
        public void ZoomDragUpComesCloserAndDownGoesAway()
        {
            var view = new ViewRun(Hill());
            int width = 0;
            // In zoom mode, a 40 pixel drag upward must widen Breadth by more than 20. The 70
            // pixel drag downward after it must then narrow it by more than 20 from the new value.
            view.Toolbar(3).Step(() => width = Breadth(view.Frame))
                .Drag(300, 300, 300, 260).Step(() => { Assert.True(Breadth(view.Frame) > width + 20); width = Breadth(view.Frame); })
                .Drag(300, 260, 300, 330).Step(() => Assert.True(Breadth(view.Frame) < width - 20))
                .Run();
        }

        [Fact]
        public void ResetViewPaintsTheFirstViewAgain()
        {
            var view = new ViewRun(Hill());
            Bitmap first = null;
            // The pointer rests on the fourth button, the one Toolbar(4) presses, while the first
            // frame is copied with new Bitmap so that later frames can be compared with it.
            view.Mouse("MouseMove", Width - ButtonWidth / 2, ButtonWidth * 3 + ButtonWidth / 2).Wait(2).Step(() => first = new Bitmap(view.Frame))
                .Drag(300, 300, 360, 340)
                .Step(() => Assert.NotEqual(first.GetPixel(200, 300), view.Frame.GetPixel(200, 300)))
                .Toolbar(4).Wait(1)
                .Step(() =>
                {
                    // After the reset, every third pixel in each direction must match the first
                    // frame exactly.
                    for (int y = 0; y < Height; y += 3)
                        for (int x = 0; x < Width; x += 3)
                            Assert.Equal(first.GetPixel(x, y), view.Frame.GetPixel(x, y));
                }).Run();
        }

        [Fact]
        public void WireframeButtonHidesAndShowsTheWireframe()
        {
            var view = new ViewRun(Hill());
            // The fifth button toggles the wireframe: the first press removes every wire pixel
            // from the terrain box, and the second brings back more than 500.
            view.Toolbar(5).Step(() => Assert.Equal(0, Count(view.Frame, IsWire, Terrain)))
                .Toolbar(5).Step(() => Assert.True(Count(view.Frame, IsWire, Terrain) > 500))
                .Run();
        }

        [Fact]
        public void ModelsButtonHidesAndShowsTheModels()
        {
            var view = new ViewRun(Hill(), null, null, Objects());
            // The sixth button toggles the models in the same way, from none back to more than 20
            // model pixels.
            view.Toolbar(6).Step(() => Assert.Equal(0, Count(view.Frame, IsModel, Terrain)))
                .Toolbar(6).Step(() => Assert.True(Count(view.Frame, IsModel, Terrain) > 20))
                .Run();
        }

        [Fact]
        public void SurfaceMenuPicksAPresentSurfaceAndClosesOnAClickOutside()
        {
            var view = new ViewRun(Hill(), Slope());
            // Menu rows are 48 pixels apart. The first is checked, the second shows the dark grey
            // of a present surface, and the third the light grey of a surface not given, since
            // only Hill and Slope are passed.
            int left = Width - ButtonWidth - 180 + 6, top = ButtonWidth * 6 + 6;
            // Clicking the light grey third row changes nothing and leaves the first row checked.
            // Clicking the second row closes the menu and shows the slope. Reopening then shows
            // the second row checked, and a click at (100, 100) outside closes the menu again.
            view.Toolbar(7).Step(() =>
                {
                    Assert.Equal(MenuChecked, view.Frame.GetPixel(left, top));
                    Assert.Equal(Color.FromArgb(96, 96, 96), view.Frame.GetPixel(left, top + 48));
                    Assert.Equal(Color.FromArgb(208, 208, 208), view.Frame.GetPixel(left, top + 96));
                })
                .Click(left, top + 96).Step(() => Assert.Equal(MenuChecked, view.Frame.GetPixel(left, top)))
                .Click(left, top + 48).Step(() =>
                {
                    Assert.NotEqual(MenuChecked, view.Frame.GetPixel(left, top));
                    // The slope's low south-west and high north-east land near the lower left and
                    // the upper right.
                    Assert.True(Count(view.Frame, IsLow, new Rectangle(175, 485, 30, 30)) > 600, "the slope's low south-west");
                    Assert.True(Count(view.Frame, IsHigh, new Rectangle(620, 60, 30, 30)) > 600, "the slope's high north-east");
                })
                .Toolbar(7).Step(() => Assert.Equal(MenuChecked, view.Frame.GetPixel(left, top + 48)))
                .Click(100, 100).Step(() => Assert.NotEqual(MenuChecked, view.Frame.GetPixel(left, top + 48)))
                .Run();
        }

        [Fact]
        public void PinchSpreadZoomsInAndPinchZoomsOut()
        {
            var view = new ViewRun(Hill());
            int width = 0;
            // A wheel amount of 4 must widen Breadth by more than 20, and -8 must then narrow it
            // by more than 20.
            view.Wait(1).Step(() => width = Breadth(view.Frame))
                .Wheel(300, 300, 4).Step(() => { Assert.True(Breadth(view.Frame) > width + 20); width = Breadth(view.Frame); })
                .Wheel(300, 300, -8).Step(() => Assert.True(Breadth(view.Frame) < width - 20))
                .Run();
        }

        [Fact]
        public void HostCallsBringToFrontHideCloseAndDestroyTheView()
        {
            var view = new ViewRun(Hill());
            PictureBox surface = view.Surface;
            Control window = surface.Parent;
            var other = new TextBox();
            view.Panel.Controls.Add(other);
            // The TextBox is put in front and focused before EnsureWindowOnTop, so the following
            // check shows that the call brings the view's window back to index 0 of the Panel and
            // gives it the focus. Hiding and then showing the Panel leaves the surface hidden.
            view.Step(() => { other.BringToFront(); other.Focus(); view.Engine.EnsureWindowOnTop(); })
                .Step(() =>
                {
                    Assert.Equal(0, view.Panel.Controls.GetChildIndex(window));
                    Assert.True(window.ContainsFocus);
                })
                .Step(() => view.Panel.Visible = false)
                .Step(() => view.Panel.Visible = true)
                .Step(() => Assert.False(surface.Visible))
                .Run(() =>
                {
                    // After Run ends the window is disposed, and a wheel event raised on the old
                    // surface adds nothing to TouchPanel.Events.
                    Assert.True(window.IsDisposed);
                    int events = TouchPanel.Events.Count;
                    Raise(surface, "MouseWheel", 300, 300, MouseButtons.None, 120);
                    Assert.Equal(events, TouchPanel.Events.Count);
                });
        }
    }
}
