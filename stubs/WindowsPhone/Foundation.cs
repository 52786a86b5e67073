// Stand-in of Windows.Foundation's Rect and Size.
namespace Windows.Foundation
{
    public struct Size
    {
        /// <summary>
        /// This stub keeps a negative width or height, while the platform's Size rejects one with
        /// an exception.
        /// </summary>
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Left { get { return X; } }
        public double Top { get { return Y; } }
        public double Right { get { return X + Width; } }
        public double Bottom { get { return Y + Height; } }
    }
}
