// Stand-ins for the host application's framework types (Brimeto.SCS900.Framework.Application and .Data):
// plain types with the members the view and the example host use.
using System.Collections.Generic;
using Brimeto.Notelib;

namespace Brimeto.SCS900.Framework.Application
{
    /// <summary>The host application; the view only tells by it whether it is hosted.</summary>
    public interface IApplication
    {
    }

    /// <summary>The host's logger, handed through the view to its parts.</summary>
    public interface IApplicationLogger
    {
    }
}

namespace Brimeto.SCS900.Framework.Data
{
    public interface IDesignSurface
    {
        /// <summary>The vertices, numbered from 1, and the triangles as triples of those numbers.</summary>
        void GetTriangles(out Dictionary<uint, NLLocation> vertices, out List<ushort> indices, out NLExtents extents);

        void GetMinMaxElev(out double minElev, out double maxElev);
    }

    public enum View3D_MapObjectTypes
    {
        Ruler,
        Mark,
        FireHydrant,
        Manhole
    }

    public class View3D_MapObject
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float Width3D { get; set; }
        public View3D_MapObjectTypes ObjectType { get; set; }
    }
}
