// Stand-in of the native emulator core's Direct3D renderer (not a renderer): it keeps its settings and draws nothing.
using Windows.Foundation;

namespace MyBoyComponent
{
    public class Direct3DBackground
    {
        private readonly Emulator emulator;

        public Direct3DBackground(Emulator emulator)
        {
            this.emulator = emulator;
        }

        public bool StretchToFit { get; set; }

        public bool LinearFiltering { get; set; }

        public string VisualEffect { get; set; }

        public bool VibrateOnKeyPress { get; set; }

        public bool HideKeypadWhileMogaConnected { get; set; }

        public int KeypadTransparency { get; set; }

        public Size WindowBounds { get; set; }

        public Size NativeResolution { get; set; }

        public Size RenderResolution { get; set; }

        /// <summary>The drawing surface's content provider; this one draws nothing.</summary>
        public object CreateContentProvider()
        {
            return new object();
        }
    }
}
