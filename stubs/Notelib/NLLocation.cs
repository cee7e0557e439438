// Replacement for the maker's library Brimeto.Notelib: locations, extents and grid orientation.
using System;

namespace Brimeto.Notelib
{
    public class NLLocation
    {
        public double x;
        public double y;
        public double z;

        public NLLocation(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public NLLocation(double x, double y)
            : this(x, y, 0d)
        {
        }

        /// <summary>
        /// The inverse from this location to another: the plane distance, the coordinate differences
        /// (to minus this) and the azimuth, in radians clockwise from the +y axis, from 0 to 2 pi.
        /// </summary>
        public void Inverse(NLLocation to, out double distance, out double deltaX, out double deltaY, out double azimuth)
        {
            deltaX = to.x - x;
            deltaY = to.y - y;
            distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            azimuth = Math.Atan2(deltaX, deltaY);
            if (azimuth < 0d)
                azimuth += 2d * Math.PI;
        }
    }

    public class NLExtents
    {
        public NLExtents(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; private set; }
        public double Top { get; private set; }
        public double Right { get; private set; }
        public double Bottom { get; private set; }

        public double Width
        {
            get { return Math.Abs(Right - Left); }
        }

        public double Height
        {
            get { return Math.Abs(Top - Bottom); }
        }
    }
}

namespace Brimeto.Notelib.Units
{
    public enum GridCoordinate
    {
        Northing,
        Southing
    }
}
