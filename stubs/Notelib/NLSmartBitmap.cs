// Replacement for the maker's library Brimeto.Notelib: pictures with the strings to be written on them,
// and their drawing with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Brimeto.Notelib
{
    public class NLSmartBitmap : IDisposable
    {
        public NLSmartBitmap(Image image, string name)
            : this(image, name, null)
        {
        }

        public NLSmartBitmap(Image image, string name, NLSmartBitmapStringInfo[] strings)
        {
            InternalImage = image;
            Name = name;
            Strings = strings ?? new NLSmartBitmapStringInfo[0];
        }

        public Image InternalImage { get; private set; }
        public string Name { get; private set; }
        public NLSmartBitmapStringInfo[] Strings { get; private set; }

        public int Width
        {
            get { return InternalImage.Width; }
        }

        public int Height
        {
            get { return InternalImage.Height; }
        }

        public void Dispose()
        {
            InternalImage.Dispose();
        }
    }

    public class NLSmartBitmapStringInfo
    {
        public NLSmartBitmapStringInfo(string text, Rectangle rectangle, StringAlignment alignmentType, StringAlignment lineAlignmentType, float fontSize)
            : this(text, rectangle, alignmentType, lineAlignmentType, fontSize, null)
        {
        }

        public NLSmartBitmapStringInfo(string text, Rectangle rectangle, StringAlignment alignmentType, StringAlignment lineAlignmentType, float fontSize, Color? textColor)
        {
            Text = text;
            Rectangle = rectangle;
            AlignmentType = alignmentType;
            LineAlignmentType = lineAlignmentType;
            FontSize = fontSize;
            TextColor = textColor;
        }

        public string Text { get; private set; }
        public Rectangle Rectangle { get; private set; }
        public StringAlignment AlignmentType { get; private set; }
        public StringAlignment LineAlignmentType { get; private set; }
        public float FontSize { get; private set; }

        /// <summary>The string's own colour, or null to take the colour it is drawn with.</summary>
        public Color? TextColor { get; private set; }

        public NLSmartBitmapStringInfo ScaleRect(double scale)
        {
            var scaled = new Rectangle((int)(Rectangle.X * scale), (int)(Rectangle.Y * scale), (int)(Rectangle.Width * scale), (int)(Rectangle.Height * scale));
            return new NLSmartBitmapStringInfo(Text, scaled, AlignmentType, LineAlignmentType, FontSize, TextColor);
        }
    }

    public static class SmartBitmapUtils
    {
        public static NLSmartBitmap ResizeBitmap(NLSmartBitmap bitmap, int width, int height, bool keepAspectRatio, bool center, Color backgroundColor)
        {
            return ResizeBitmap(bitmap, width, height, keepAspectRatio, center, backgroundColor, bitmap.Strings, false);
        }

        /// <summary>The picture fitted into width x height on the background colour, carrying the given strings.</summary>
        public static NLSmartBitmap ResizeBitmap(NLSmartBitmap bitmap, int width, int height, bool keepAspectRatio, bool center, Color backgroundColor, NLSmartBitmapStringInfo[] strings, bool addStroke)
        {
            float scaleX = (float)width / bitmap.Width;
            float scaleY = (float)height / bitmap.Height;
            if (keepAspectRatio)
                scaleX = scaleY = Math.Min(scaleX, scaleY);
            float pictureWidth = bitmap.Width * scaleX;
            float pictureHeight = bitmap.Height * scaleY;
            var result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(result))
            {
                graphics.Clear(backgroundColor);
                graphics.DrawImage(bitmap.InternalImage,
                                   center ? (width - pictureWidth) / 2f : 0f, center ? (height - pictureHeight) / 2f : 0f,
                                   pictureWidth, pictureHeight);
                if (addStroke)
                    graphics.DrawRectangle(Pens.Gray, 0, 0, width - 1, height - 1);
            }
            return new NLSmartBitmap(result, bitmap.Name, strings);
        }

        /// <summary>The button as pressed: its background colour turned into the pressed colour.</summary>
        public static NLSmartBitmap CreatePressedButtonImage(NLSmartBitmap image, Color pressedColor, Color backgroundColor)
        {
            var result = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(result))
            using (var attributes = new ImageAttributes())
            {
                attributes.SetRemapTable(new[] { new ColorMap { OldColor = backgroundColor, NewColor = pressedColor } });
                graphics.DrawImage(image.InternalImage, new Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
            }
            return new NLSmartBitmap(result, image.Name, image.Strings);
        }

        /// <summary>A copy of the picture with each of its strings written in its rectangle, at its size, in its own colour or the given one.</summary>
        public static NLSmartBitmap GenerateBitmapWithTexts(NLSmartBitmap bitmap, Font font, Color color)
        {
            var result = new Bitmap(bitmap.InternalImage);
            using (var graphics = Graphics.FromImage(result))
            {
                foreach (NLSmartBitmapStringInfo info in bitmap.Strings)
                {
                    using (var stringFont = new Font(font.FontFamily, info.FontSize, font.Style))
                    using (var brush = new SolidBrush(info.TextColor ?? color))
                    using (var format = new StringFormat { Alignment = info.AlignmentType, LineAlignment = info.LineAlignmentType })
                        graphics.DrawString(info.Text, stringFont, brush, info.Rectangle, format);
                }
            }
            return new NLSmartBitmap(result, bitmap.Name, bitmap.Strings);
        }
    }
}
