// Stand-in of Silverlight's media classes: brushes, colours, shapes and bitmaps. Bitmaps are decoded and
// encoded for real (JPEG and PNG); nothing is drawn.
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace System.Windows.Media
{
    /// <summary>
    /// Bitmaps are decoded here only to learn their size, so no decoded pixels are kept. In
    /// Silverlight, by contrast, a WriteableBitmap given a source holds its picture.
    /// </summary>
    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    public class Brush
    {
        /// <summary>A named colour or #AARRGGBB, as markup writes it.</summary>
        public static Brush Parse(string text)
        {
            // Of the named colours, only Transparent is known here, and any other name throws
            // FormatException, whereas Silverlight markup accepts the standard named colours.
            if (text == "Transparent") return new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            if (text.StartsWith("#"))
            {
                uint v = Convert.ToUInt32(text.Substring(1), 16);
                if (text.Length == 7) v |= 0xff000000;
                return new SolidColorBrush(Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v));
            }
            throw new FormatException("Unknown colour " + text);
        }
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public class FontFamily
    {
        public FontFamily(string source) { Source = source; }
        public string Source { get; private set; }
    }

    public class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }

        /// <summary>Decodes a PNG or JPEG picture; its size becomes the bitmap's.</summary>
        public virtual void SetSource(Stream streamSource)
        {
            var image = ImageResult.FromStream(streamSource, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            PixelWidth = image.Width;
            PixelHeight = image.Height;
        }
    }

    public class BitmapImage : BitmapSource
    {
        public BitmapImage() { }

        /// <summary>A relative URI names a picture in the app's folder; one that isn't there stays empty.</summary>
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
            // The picture is decoded at once and an absolute URI is never fetched, whereas
            // Silverlight's BitmapImage loads in the background and raises ImageOpened or
            // ImageFailed.
            string path = Path.Combine(PhoneStandIn.PhoneFolders.AppFolder, uriSource.OriginalString.TrimStart('/'));
            if (!uriSource.IsAbsoluteUri && File.Exists(path))
            {
                using (var stream = File.OpenRead(path)) SetSource(stream);
            }
        }

        public Uri UriSource { get; set; }
        public int DecodePixelWidth { get; set; }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        /// <summary>ARGB pixels, row by row.</summary>
        public int[] Pixels { get; private set; }
    }

    public static class Extensions
    {
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            var rgb = new byte[targetWidth * targetHeight * 3];
            for (int y = 0; y < targetHeight; y++)
            {
                for (int x = 0; x < targetWidth; x++)
                {
                    int p = bitmap.Pixels[(y * bitmap.PixelHeight / targetHeight) * bitmap.PixelWidth + x * bitmap.PixelWidth / targetWidth];
                    int i = (y * targetWidth + x) * 3;
                    rgb[i] = (byte)(p >> 16);
                    rgb[i + 1] = (byte)(p >> 8);
                    rgb[i + 2] = (byte)p;
                }
            }
            new ImageWriter().WriteJpg(rgb, targetWidth, targetHeight, StbImageWriteSharp.ColorComponents.RedGreenBlue, targetStream, quality);
        }
    }
}

namespace System.Windows.Shapes
{
    public class Shape : FrameworkElement
    {
        public Media.Brush Stroke { get; set; }
        public Media.Brush Fill { get; set; }
        public double StrokeThickness { get; set; }
    }

    public class Rectangle : Shape
    {
    }
}
