// The host's part, and nothing more: a form with a panel that the 3D view is set into, the surfaces
// read from Wavefront OBJ files and the map objects from a text file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Brimeto.Notelib;
using Brimeto.Notelib.Units;
using Brimeto.SCS900.Framework.Application;
using Brimeto.SCS900.Framework.Data;

namespace Brimeto.SCS900.Monogame3D.Example
{
    /// <summary>A surface from Wavefront OBJ lines: `v x y z` are the vertices, numbered from 1, `f a b c` the triangles.</summary>
    public class ObjSurface : IDesignSurface
    {
        /// <summary>
        /// Vertices are keyed 1, 2, 3 and so on in the order their lines appear, which matches OBJ
        /// numbering, so a face's numbers can be used as keys without shifting.
        /// </summary>
        private readonly Dictionary<uint, NLLocation> m_Vertices = new Dictionary<uint, NLLocation>();
        private readonly List<ushort> m_Indices = new List<ushort>();

        public ObjSurface(IEnumerable<string> lines)
        {
            // Splitting drops empty entries, so repeated or leading spaces do not shift the
            // fields. Any line that is not exactly four fields starting with `v` or `f` is
            // skipped, such as comments, `vn` lines and four-corner faces.
            foreach (string[] parts in lines.Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)))
            {
                if (parts.Length == 4 && parts[0] == "v")
                    m_Vertices.Add((uint)m_Vertices.Count + 1, new NLLocation(Number(parts[1]), Number(parts[2]), Number(parts[3])));
                else if (parts.Length == 4 && parts[0] == "f")
                    m_Indices.AddRange(parts.Skip(1).Select(part => ushort.Parse(part.Split('/')[0], CultureInfo.InvariantCulture)));
            }
        }

        public void GetTriangles(out Dictionary<uint, NLLocation> vertices, out List<ushort> indices, out NLExtents extents)
        {
            vertices = m_Vertices;
            indices = m_Indices;
            // Extents are left = min x, top = max y, right = max x, bottom = min y. For example,
            // vertices spanning x 0..10 and y 5..20 give (0, 20, 10, 5). With no vertices, Min
            // throws InvalidOperationException.
            extents = new NLExtents(m_Vertices.Values.Min(v => v.x), m_Vertices.Values.Max(v => v.y),
                                    m_Vertices.Values.Max(v => v.x), m_Vertices.Values.Min(v => v.y));
        }

        public void GetMinMaxElev(out double minElev, out double maxElev)
        {
            // The elevation range is the lowest and highest vertex z.
            minElev = m_Vertices.Values.Min(v => v.z);
            maxElev = m_Vertices.Values.Max(v => v.z);
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse as one and a half on every machine, including
        /// those whose locale uses a decimal comma.
        /// </summary>
        internal static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }

    public class HostApplication : IApplication
    {
    }

    public class HostLogger : IApplicationLogger
    {
    }

    public static class Program
    {
        public const int ButtonWidth = 64;

        /// <summary>Map objects, one a line: `TYPE x y z width`.</summary>
        public static List<View3D_MapObject> ReadMapObjects(IEnumerable<string> lines)
        {
            // Only lines of exactly five fields are kept. Enum.Parse is case-sensitive and throws
            // on an unknown type name. For example, `Manhole 10 20 3.5 2` gives a Manhole at (10,
            // 20, 3.5) with Width3D 2. Values are parsed as double and then narrowed to float.
            return lines.Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        .Where(parts => parts.Length == 5)
                        .Select(parts => new View3D_MapObject
                        {
                            ObjectType = (View3D_MapObjectTypes)Enum.Parse(typeof(View3D_MapObjectTypes), parts[0]),
                            X = (float)ObjSurface.Number(parts[1]),
                            Y = (float)ObjSurface.Number(parts[2]),
                            Z = (float)ObjSurface.Number(parts[3]),
                            Width3D = (float)ObjSurface.Number(parts[4])
                        }).ToList();
        }

        /// <summary>Usage: measured.obj|- design.obj|- second.obj|- [objects.txt] [--size WxH] [--southing]</summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // The defaults are an 800 x 600 view and Northing, unless `--southing` or `--size`
            // appears.
            int width = 800, height = 600;
            var grid = GridCoordinate.Northing;
            var files = new List<string>();
            // Options may come anywhere among the file names. Every other argument is positional,
            // and its place decides its role.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--southing")
                    grid = GridCoordinate.Southing;
                else if (args[i] == "--size")
                {
                    // `--size` consumes the next argument, for example `1024x768` gives 1024 and
                    // 768. The `++i` keeps that argument from also being taken as a file.
                    string[] size = args[++i].Split('x');
                    width = int.Parse(size[0]);
                    height = int.Parse(size[1]);
                }
                else
                    files.Add(args[i]);
            }
            // The three surface slots are required, though each may be `-`. Exit code 2 follows
            // the usage message.
            if (files.Count < 3)
            {
                Console.Error.WriteLine("usage: measured.obj|- design.obj|- second.obj|- [objects.txt] [--size WxH] [--southing]");
                Environment.Exit(2);
            }
            // A `-` in a slot hands the engine null for that surface instead of reading a file.
            Func<string, IDesignSurface> surface = path => path == "-" ? null : new ObjSurface(File.ReadAllLines(path));
            // A fourth positional argument names the map objects file; without one the list is
            // empty.
            List<View3D_MapObject> mapObjects = files.Count > 3 ? ReadMapObjects(File.ReadAllLines(files[3])) : new List<View3D_MapObject>();

            var form = new Form { Text = "3D view", ClientSize = new System.Drawing.Size(width, height) };
            var panel = new Panel { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            // Showing the form before the engine is built puts the form and its panel on screen
            // before they are handed over.
            form.Show();

            // The surfaces are passed in the order measured, design, second. The view is placed at
            // the panel's origin, at the form's client size.
            var engine = new GameEngine(new HostApplication(), new HostLogger(), surface(files[0]), surface(files[1]), surface(files[2]),
                                        grid, mapObjects, panel, 0, 0, width, height, ButtonWidth, false);
            // Activating the form asks the engine to keep its window on top, and closing the form
            // closes the engine.
            form.Activated += (sender, e) => engine.EnsureWindowOnTop();
            form.FormClosing += (sender, e) => engine.Close();
            engine.Run();
            // This runs once Run has returned.
            engine.DestroyWindow();
        }
    }
}
