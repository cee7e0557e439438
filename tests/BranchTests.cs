/*
 * Each test builds a ViewRun on one of the shared surfaces, queues Wait, Click, Toolbar and Step
 * calls, starts them with Run, and judges the rendered Frame by counting pixels that pass a colour
 * test such as IsHigh, IsLow or IsModel inside a rectangle. Together the tests cover a southing
 * grid, a portrait window, the added title height, a surface without triangles, a map object of an
 * unknown type, and a toolbar click made while the surface menu is open.
 */
using System.Collections.Generic;
using System.Drawing;
using Brimeto.Notelib;
using Brimeto.Notelib.Units;
using Brimeto.SCS900.Framework.Data;
using Xunit;
using static Brimeto.SCS900.Monogame3D.Tests.ViewRun;

namespace Brimeto.SCS900.Monogame3D.Tests
{
    /// <summary>The branches of the view that JobTests do not take.</summary>
    public class BranchTests
    {
        [Fact]
        public void SouthingTurnsTheViewUpsideDown()
        {
            // With southing, the high north-east of Slope lands near the lower left and its low
            // south-west near the upper right.
            // SurfaceMenuPicksAPresentSurfaceAndClosesOnAClickOutside finds the opposite corners
            // for the same surface in the default grid.
            var view = new ViewRun(Slope(), grid: GridCoordinate.Southing);
            view.Wait(2).Step(() =>
            {
                Assert.True(Count(view.Frame, IsHigh, new Rectangle(175, 485, 30, 30)) > 600, "north-east at the lower left");
                Assert.True(Count(view.Frame, IsLow, new Rectangle(550, 75, 25, 25)) > 500, "south-west at the upper right");
            }).Run();
        }

        [Fact]
        public void PortraitPutsTheToolbarInARowAtTheTopAndItsMenuBelow()
        {
            // 480 / 7 + 1 = 69, so seven 69 pixel buttons (483 in all) fill the width in a single
            // row, and button i is centred at (69 * i + 34, 34).
            const int width = 480, button = width / 7 + 1;
            var view = new ViewRun(Hill(), width: width, height: 800);
            view.Wait(1).Step(() =>
                {
                    // The first button, at the far left, is the selected one, and the six buttons
                    // after it each show an icon.
                    Assert.True(JobTests.IsSelected(view.Frame.GetPixel(9, 9)));
                    // After this step, clicking the seventh button at (448, 34) opens the menu,
                    // and its checked first item is sampled at (304, 73), 180 pixels in from the
                    // right edge and just below the row.
                    for (int i = 1; i < 7; i++)
                        Assert.True(IsModel(view.Frame.GetPixel(button * i + button / 2, button / 2)), "an icon");
                })
                .Click(button * 6 + button / 2, button / 2)
                .Step(() => Assert.Equal(Color.FromArgb(0, 90, 160), view.Frame.GetPixel(width - 180 + 4, button + 4)))
                .Run();
        }

        [Fact]
        public void TitleHeightMakesTheViewTallerWithTheCompassAtItsFoot()
        {
            var view = new ViewRun(Hill(), addTitleHeight: true);
            view.Wait(1).Step(() =>
            {
                // The frame grows by 27 pixels, and the compass, counted as model pixels in a 100
                // by 150 box at the bottom left, moves down with it.
                Assert.Equal(Height + 27, view.Frame.Height);
                Assert.True(Count(view.Frame, IsModel, new Rectangle(0, Height + 27 - 150, 100, 150)) > 500);
            }).Run();
        }

        /// <summary>A surface that has its extents and elevations but hands out no triangles.</summary>
        private class NoTriangles : IDesignSurface
        {
            /// <summary>
            /// Both out collections stay null, so the view gets extents to frame but nothing to
            /// draw as ground.
            /// </summary>
            public void GetTriangles(out Dictionary<uint, NLLocation> vertices, out List<ushort> indices, out NLExtents extents)
            {
                vertices = null;
                indices = null;
                extents = new NLExtents(1000, 2100, 1100, 2000);
            }

            public void GetMinMaxElev(out double minElev, out double maxElev)
            {
                minElev = 100;
                maxElev = 101;
            }
        }

        [Fact]
        public void ASurfaceWithoutTrianglesShowsNoGroundButTheToolbar()
        {
            var view = new ViewRun(new NoTriangles());
            view.Wait(2).Step(() =>
            {
                // Pixels of the cursor colour, the colour JobTests finds under the pointer, are
                // left out of the count, so only ground colours count, and there must be none of
                // them.
                Assert.Equal(0, Count(view.Frame, c => IsGround(c) && c != Color.FromArgb(255, 0, 255), new Rectangle(20, 20, Width - ButtonWidth - 20, Height - 170)));
                // The toolbar still paints, with its first button selected.
                Assert.True(JobTests.IsSelected(view.Frame.GetPixel(Width - ButtonWidth + 4, 4)));
            }).Run();
        }

        [Fact]
        public void AMapObjectOfAnotherTypeGetsNoModel()
        {
            // Type 99 is none of the named types. It sits at the south-west point and the manhole
            // at the north-east point.
            var objects = new List<View3D_MapObject>
            {
                new View3D_MapObject { ObjectType = (View3D_MapObjectTypes)99, X = 1030, Y = 2030, Z = 104, Width3D = 6 },
                new View3D_MapObject { ObjectType = View3D_MapObjectTypes.Manhole, X = 1070, Y = 2070, Z = 104, Width3D = 6 }
            };
            var view = new ViewRun(Hill(), objects: objects);
            view.Wait(2).Step(() =>
            {
                // The lower-left quarter, where the unknown object sits, has no model pixels,
                // while the upper-right quarter, left of the toolbar, has some.
                Assert.Equal(0, Count(view.Frame, IsModel, new Rectangle(0, Height / 2, Width / 2, Height / 2 - 150)));
                Assert.True(Count(view.Frame, IsModel, new Rectangle(Width / 2, 0, Width / 2 - ButtonWidth, Height / 2)) > 10);
            }).Run();
        }

        [Fact]
        public void AToolbarClickWhileTheMenuIsOpenClosesItAndActs()
        {
            var view = new ViewRun(Hill(), Slope());
            // left and top point 6 pixels inside the first item of the surface menu, which opens
            // 180 pixels left of the toolbar, level with its seventh button.
            int left = Width - ButtonWidth - 180 + 6, top = ButtonWidth * 6 + 6;
            view.Toolbar(7).Step(() => Assert.Equal(Color.FromArgb(0, 90, 160), view.Frame.GetPixel(left, top)))
                .Toolbar(5).Step(() =>
                {
                    // The fifth button both closes the menu, so its checked item is gone, and
                    // takes effect, hiding the wireframe as it does in
                    // WireframeButtonHidesAndShowsTheWireframe.
                    Assert.NotEqual(Color.FromArgb(0, 90, 160), view.Frame.GetPixel(left, top));
                    Assert.Equal(0, Count(view.Frame, IsWire, Terrain));
                }).Run();
        }
    }
}
