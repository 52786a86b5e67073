using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using PhoneStandIn;
using Xunit;

namespace MyBoy.Tests
{
    public class LayoutPageTests : PhoneTest
    {
        private const string Portrait = "layout/default-portrait.config", Landscape = "layout/default-landscape.config";

        /// <summary>The canvas's pictures as the screen shows them, "x,y wxh" by name; the resize handle is the one named "".</summary>
        private static Dictionary<string, string> Shown()
        {
            return Phone.Get(() => ((Canvas)Phone.Page.Content).Children.OfType<Image>()
                .ToDictionary(i => i.Name ?? "", i => FormattableString.Invariant($"{Canvas.GetLeft(i)},{Canvas.GetTop(i)} {i.Width}x{i.Height}")));
        }

        private static void Drag(double x, double y, double toX, double toY)
        {
            Phone.Touch(TouchAction.Down, x, y);
            Phone.Touch(TouchAction.Move, toX, toY);
            Phone.Touch(TouchAction.Up, toX, toY);
        }

        private string[] Lines(string file)
        {
            return File.ReadAllLines(Path.Combine(Local, file));
        }

        /// <summary>The start button; the app is ended while away.</summary>
        private static void Leave()
        {
            Phone.SendAway();
            Phone.Close();
        }

        [Fact]
        public void MovedResizedAddedAndRemovedControlsAreThereOnTheNextVisit()
        {
            Launch("/LayoutPage.xaml");
            Drag(100, 700, 130, 650);       // dpad from 16,592 by 30,-50: snapped to 32,528; resize handle to its right, above
            Drag(230, 490, 262, 490);       // the handle 32 px right: 224 wide, bottom edge kept
            Phone.Touch(TouchAction.Down, 30, 440);
            Phone.TapButton("remove");      // L
            Leave();
            Launch("/LayoutPage.xaml");
            Phone.TapButton("add");
            Phone.TapItem("A+B");           // alone on this visit; centred, 1.6 times its 64x40 picture
            Leave();

            Launch("/LayoutPage.xaml");

            var shown = Shown();
            Assert.Equal("32,496 224x224", shown["dpad"]);
            Assert.Equal("188,368 102x64", shown["A+B"]);
            Assert.Equal("272,704 179x76", shown["B_A"]);
            Assert.DoesNotContain("L", shown.Keys);
        }

        [Fact]
        public async Task WithNoSavedLayoutEachOrientationGetsItsDefault()
        {
            Write(Local, Portrait, Encoding.ASCII.GetBytes("dpad.bounds=0,0,16,16\n"));    // without the game picture
            Launch();
            await Phone.Get(() => LayoutPage.createDefaultLayoutFiles());                 // as the game page does
            Assert.Equal(new[] { "dpad.bounds=0,0,16,16" }, Lines(Portrait));
            Phone.Close();

            Launch("/LayoutPage.xaml");
            Phone.Rotate(PageOrientation.LandscapeLeft);
            Assert.Equal("32,0 720x480", Shown()["video"]);
            Phone.Close();

            Assert.Equal(new[] { "video.bounds=0,0,480,320", "dpad.bounds=16,592,192,192", "B_A.bounds=272,704,179,76", "L.bounds=16,424,102,64",
                "R.bounds=352,424,102,64", "select_start.bounds=320,576,144,51", "menu.bounds=208,424,51,51" }, Lines(Portrait));
            Assert.Equal(new[] { "video.bounds=32,0,720,480", "dpad.bounds=48,272,192,192", "B_A.bounds=560,384,179,76", "L.bounds=48,0,102,64",
                "R.bounds=640,0,102,64", "select_start.bounds=320,400,144,51", "menu.bounds=368,0,51,51" }, Lines(Landscape));
        }

        [Fact]
        public void ADraggedControlSnapsToTheGridAndStaysOnTheCanvas()
        {
            Launch("/LayoutPage.xaml");
            Phone.Touch(TouchAction.Down, 100, 700);        // dpad, 192x192 at 16,592: the finger 84,108 into it

            Phone.Touch(TouchAction.Move, 107, 631);        // 23,523
            Assert.Equal("16,512 192x192", Shown()["dpad"]);
            Phone.Touch(TouchAction.Move, 50, 50);          // -34,-58
            Assert.Equal("0,0 192x192", Shown()["dpad"]);
            Phone.Touch(TouchAction.Move, 366, 710);        // 282,602: within 8 px of the right and bottom edges
            Assert.Equal("288,608 192x192", Shown()["dpad"]);
        }

        [Fact]
        public void TheResizeHandleSitsOnTheSideWithMoreRoomAndThatSideMoves()
        {
            Write(Local, Portrait, Encoding.ASCII.GetBytes("video.bounds=0,0,480,320\nR.bounds=352,424,102,64\n"));
            Launch("/LayoutPage.xaml");

            Phone.Touch(TouchAction.Down, 400, 440);        // R, 102x64 at 352,424: the handle left of it and above
            Assert.Equal("306,378 46x46", Shown()[""]);
            Drag(310, 380, 278, 380);                       // its left edge to 320; right and bottom edges kept
            Assert.Equal("320,404.25 134x83.75", Shown()["R"]);
            Drag(290, 360, 470, 360);                       // past the right edge: one grid cell
            Assert.Equal("438,478 16x10", Shown()["R"]);

            Phone.Touch(TouchAction.Down, 240, 100);        // video, 480x320 at 0,0: the handle right of it (kept on the canvas) and below
            Assert.Equal("434,320 46x46", Shown()[""]);
            Drag(440, 330, 300, 330);                       // its right edge to 288; left and top edges kept
            Assert.Equal("0,0 288x192", Shown()["video"]);
        }

        [Fact]
        public void LinesThatAreNotAControlsBoundsAreSkipped()
        {
            Write(Local, Portrait, Encoding.ASCII.GetBytes(string.Join("\n",
                "video.bounds=0,0,480,320",
                "dpad.bounds",
                "B_A.bounds=",
                "L.size=16,424,102,64",
                "R.bounds=352,424,102,64,0",
                "select_start.bounds=320,x,144,51",
                "menu.bounds=208,424,51,51",
                "menu.bounds=0,0,32,32")));

            Launch("/LayoutPage.xaml");

            Assert.Equal(new Dictionary<string, string> { { "video", "0,0 480x320" }, { "menu", "208,424 51x51" } }, Shown());
        }
    }
}
