// Stand-in of Silverlight's touch and mouse input: the host's touches arrive as these events.
namespace System.Windows.Input
{
    /// <summary>
    /// Host touches arrive through Touch.Report. Unlike Silverlight's, these frame arguments carry
    /// only the primary point and have no GetTouchPoints, and a TouchPoint has no Size or
    /// TouchDevice.
    /// </summary>
    public class MouseButtonEventArgs : RoutedEventArgs
    {
        private readonly Point position;

        internal MouseButtonEventArgs(object originalSource, Point position)
        {
            OriginalSource = originalSource;
            this.position = position;
        }

        /// <summary>The touch relative to the element's top-left corner.</summary>
        public Point GetPosition(UIElement relativeTo)
        {
            var origin = PhoneStandIn.Phone.PositionOf(relativeTo);
            return new Point(position.X - origin.X, position.Y - origin.Y);
        }
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public enum TouchAction { Down = 1, Move = 2, Up = 3 }

    public class TouchPoint
    {
        internal TouchPoint(TouchAction action, Point position)
        {
            Action = action;
            Position = position;
        }

        public TouchAction Action { get; private set; }
        public Point Position { get; private set; }
    }

    public class TouchFrameEventArgs : EventArgs
    {
        private readonly TouchAction action;
        private readonly Point position;

        internal TouchFrameEventArgs(TouchAction action, Point position)
        {
            this.action = action;
            this.position = position;
        }

        public TouchPoint GetPrimaryTouchPoint(UIElement relativeTo)
        {
            var origin = relativeTo == null ? new Point() : PhoneStandIn.Phone.PositionOf(relativeTo);
            return new TouchPoint(action, new Point(position.X - origin.X, position.Y - origin.Y));
        }
    }

    public delegate void TouchFrameEventHandler(object sender, TouchFrameEventArgs e);

    public static class Touch
    {
        public static event TouchFrameEventHandler FrameReported;

        internal static void Report(TouchAction action, Point position)
        {
            if (FrameReported != null) FrameReported(null, new TouchFrameEventArgs(action, position));
        }
    }
}
