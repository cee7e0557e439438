using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Brimeto.Notelib.Units;
using Brimeto.SCS900.Framework.Data;
using Brimeto.SCS900.Monogame3D.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimeto.SCS900.Monogame3D.Tests
{
    /// <summary>
    /// The view as the example host joins it: a form whose panel is the parent control, then Run(). Each step
    /// runs on a new frame of the engine's own loop; after the last one the view is closed and destroyed.
    /// </summary>
    public class ViewRun
    {
        public const int Width = 800, Height = 600, ButtonWidth = Program.ButtonWidth;

        public readonly Form Host = new Form { ClientSize = new Size(Width, Height) };
        public readonly Panel Panel = new Panel { Dock = DockStyle.Fill };
        public readonly GameEngine Engine;
        private readonly List<Action> m_Steps = new List<Action>();

        public ViewRun(IDesignSurface measured, IDesignSurface design = null, IDesignSurface second = null,
                       List<View3D_MapObject> objects = null, GridCoordinate grid = GridCoordinate.Northing,
                       int width = Width, int height = Height, bool addTitleHeight = false)
        {
            Host.Controls.Add(Panel);
            Host.Show();
            Engine = new GameEngine(new HostApplication(), new HostLogger(), measured, design, second, grid,
                                    objects ?? new List<View3D_MapObject>(), Panel, 0, 0, width, height, ButtonWidth, addTitleHeight);
        }

        /// <summary>Low at the edges, high in the middle.</summary>
        public static ObjSurface Hill()
        {
            return Grid((u, v) => 100 + 12 * Math.Exp(-((u - .5) * (u - .5) + (v - .5) * (v - .5)) * 6));
        }

        /// <summary>Low in the south-west, high in the north-east.</summary>
        public static ObjSurface Slope()
        {
            return Grid((u, v) => 90 + 8 * u + 4 * v);
        }

        /// <summary>A 6 x 6 grid of vertices over 100 m square, with its triangles.</summary>
        public static ObjSurface Grid(Func<double, double, double> elevation)
        {
            var lines = new List<string>();
            for (int j = 0; j < 6; j++)
                for (int i = 0; i < 6; i++)
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}", 1000 + i * 20, 2000 + j * 20, elevation(i / 5d, j / 5d)));
            for (int j = 0; j < 5; j++)
                for (int i = 1; i < 6; i++)
                    lines.AddRange(new[] { string.Format("f {0} {1} {2}", j * 6 + i, j * 6 + i + 1, j * 6 + i + 7), string.Format("f {0} {1} {2}", j * 6 + i, j * 6 + i + 7, j * 6 + i + 6) });
            return new ObjSurface(lines);
        }

        public PictureBox Surface
        {
            get { return (PictureBox)Control.FromHandle(Engine.Window.Handle); }
        }

        /// <summary>The frame last painted on the drawing surface.</summary>
        public Bitmap Frame
        {
            get { return (Bitmap)Surface.Image; }
        }

        public ViewRun Step(Action step)
        {
            m_Steps.Add(step);
            return this;
        }

        public ViewRun Wait(int frames)
        {
            for (int i = 0; i < frames; i++)
                Step(() => { });
            return this;
        }

        public ViewRun Mouse(string name, int x, int y, MouseButtons button = MouseButtons.None, int delta = 0)
        {
            return Step(() => Raise(Surface, name, x, y, button, delta));
        }

        /// <summary>A mouse event on a control, as the window system raises it.</summary>
        public static void Raise(Control control, string name, int x, int y, MouseButtons button = MouseButtons.None, int delta = 0)
        {
            typeof(Control).GetMethod("On" + name, BindingFlags.NonPublic | BindingFlags.Instance)
                           .Invoke(control, new object[] { new MouseEventArgs(button, 0, x, y, delta) });
        }

        public ViewRun Click(int x, int y)
        {
            return Mouse("MouseMove", x, y).Mouse("MouseDown", x, y, MouseButtons.Left).Mouse("MouseUp", x, y, MouseButtons.Left).Wait(2);
        }

        /// <summary>Clicks toolbar button 1 to 7 of the landscape column.</summary>
        public ViewRun Toolbar(int button)
        {
            return Click(Width - ButtonWidth / 2, ButtonWidth * (button - 1) + ButtonWidth / 2);
        }

        public ViewRun Drag(int fromX, int fromY, int toX, int toY)
        {
            Mouse("MouseMove", fromX, fromY).Mouse("MouseDown", fromX, fromY, MouseButtons.Left);
            for (int k = 1; k <= 4; k++)
                Mouse("MouseMove", fromX + (toX - fromX) * k / 4, fromY + (toY - fromY) * k / 4, MouseButtons.Left);
            return Mouse("MouseUp", toX, toY, MouseButtons.Left).Wait(1);
        }

        /// <summary>Wheel notches at a point: the stand-in touch screen's zoom gesture, ended once the wheel rests.</summary>
        public ViewRun Wheel(int x, int y, int notches)
        {
            for (int i = 0; i < Math.Abs(notches); i++)
                Mouse("MouseWheel", x, y, MouseButtons.None, Math.Sign(notches) * 120).Wait(1);
            return Wait(15);
        }

        /// <summary>Runs the view through the steps, then Close() and DestroyWindow() as the host does.</summary>
        public void Run(Action afterDestroy = null)
        {
            Exception failure = null;
            Image seen = null;
            int next = 0;
            DateTime deadline = DateTime.Now.AddSeconds(60);
            using (var ticker = new Timer { Interval = 5 })
            {
                ticker.Tick += (sender, e) =>
                {
                    if (Surface == null || Surface.Image == seen)
                        return;
                    seen = Surface.Image;
                    try
                    {
                        if (DateTime.Now > deadline)
                            throw new TimeoutException("The view did not get through its steps.");
                        if (next < m_Steps.Count)
                            m_Steps[next++]();
                        else
                            Engine.Close();
                    }
                    catch (Exception ex)
                    {
                        failure = failure ?? ex;
                        Engine.Close();
                    }
                };
                ticker.Start();
                Engine.Run();
            }
            Engine.DestroyWindow();
            if (failure == null && afterDestroy != null)
                afterDestroy();
            Host.Dispose();
            if (failure != null)
                throw new Exception(failure.GetBaseException().Message, failure);
        }

        /// <summary>How many pixels of the frame, within the region, the test holds for.</summary>
        public static int Count(Bitmap frame, Func<Color, bool> test, Rectangle region)
        {
            var data = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var pixels = new int[frame.Width * frame.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            frame.UnlockBits(data);
            int count = 0;
            for (int y = Math.Max(0, region.Top); y < Math.Min(frame.Height, region.Bottom); y++)
                for (int x = Math.Max(0, region.Left); x < Math.Min(frame.Width, region.Right); x++)
                    if (test(Color.FromArgb(pixels[y * frame.Width + x])))
                        count++;
            return count;
        }

        /// <summary>The view's terrain area: left of the toolbar, above the compass.</summary>
        public static readonly Rectangle Terrain = new Rectangle(0, 0, Width - ButtonWidth, Height - 150);
        public static readonly Rectangle Compass = new Rectangle(0, Height - 150, 100, 150);

        public static bool IsWire(Color c) { return c.R < 60 && c.G < 60 && c.B < 60; }
        public static bool IsModel(Color c) { return c.R == 128 && c.G == 128 && c.B == 128; }
        public static bool IsLow(Color c) { return c.R > 200 && c.G < 140 && c.B < 60; }
        public static bool IsHigh(Color c) { return c.B > 200 && c.R < 60 && c.G < 140; }
        public static bool IsGround(Color c) { return !(c.R == 255 && c.G == 255 && c.B == 255); }

        /// <summary>The leftmost and rightmost ground pixel of a row, left of the toolbar.</summary>
        public static Tuple<int, int> Span(Bitmap frame, int y)
        {
            var xs = Enumerable.Range(0, Width - ButtonWidth).Where(x => IsGround(frame.GetPixel(x, y))).ToList();
            return Tuple.Create(xs.First(), xs.Last());
        }

        /// <summary>How wide the ground is along the middle row.</summary>
        public static int Breadth(Bitmap frame)
        {
            Tuple<int, int> span = Span(frame, Height / 2);
            return span.Item2 - span.Item1;
        }
    }
}
