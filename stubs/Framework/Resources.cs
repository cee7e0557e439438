// Stand-ins for the host application's resources (Brimeto.SCS900.Resources): its texts, and plain
// placeholder art for the surface menu's buttons, a new picture at each read as a resource class gives.
using System.Drawing;
using Brimeto.Notelib;

namespace Brimeto.SCS900.Resources
{
    public static class SCS900Strings
    {
        public static string Item_DesignSurface
        {
            get { return "Design surface"; }
        }

        public static string Menu_SecondSurface
        {
            get { return "Second surface"; }
        }
    }

    public static class SCS900Bitmaps
    {
        private const int ButtonWidth = 180;
        private const int ButtonHeight = 48;
        private const string MeasuredSurfaceLabel = "Measured surface";

        public static NLSmartBitmap View3DSurfaceSelectionChecked
        {
            get { return SurfaceButton(Color.FromArgb(0, 90, 160), null); }
        }

        public static NLSmartBitmap View3DSurfaceSelectionUnchecked
        {
            get { return SurfaceButton(Color.FromArgb(96, 96, 96), null); }
        }

        public static NLSmartBitmap View3DSurfaceSelectionGrayout
        {
            get { return SurfaceButton(Color.FromArgb(208, 208, 208), Color.FromArgb(150, 150, 150)); }
        }

        /// <summary>A plain button of the given fill, holding the measured surface's label.</summary>
        private static NLSmartBitmap SurfaceButton(Color fill, Color? textColor)
        {
            var image = new Bitmap(ButtonWidth, ButtonHeight);
            using (var graphics = Graphics.FromImage(image))
                graphics.Clear(fill);
            var label = new NLSmartBitmapStringInfo(MeasuredSurfaceLabel, new Rectangle(0, 0, ButtonWidth, ButtonHeight),
                                                    StringAlignment.Center, StringAlignment.Center, 11f, textColor);
            return new NLSmartBitmap(image, "View3DSurfaceSelection", new[] { label });
        }
    }
}
