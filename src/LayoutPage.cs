/*
 * A Windows Phone page for arranging on-screen controls, each an Image on `canvas`. Touch moves
 * drag the selected control, snapped to a 16-unit grid. A corner handle resizes it and keeps its
 * bitmap's aspect ratio, and app-bar commands add, remove or reset controls. Mouse down and up
 * pick the control and place the handle, while Touch.FrameReported does the moving, using the
 * shared fields currentControl, dragOffset, resizing and resizeHandleAlign. Each orientation has
 * its own layout, stored as "name.bounds=x,y,w,h" text lines. A layout without a "video" entry is
 * replaced by a computed default, and the `modified` flag limits writes to layouts that actually
 * changed.
 */
using Microsoft.Phone.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System.Threading;
using Rect = Windows.Foundation.Rect;

namespace MyBoy
{
    public partial class LayoutPage : PhoneApplicationPage
    {
        /// <summary>
        /// Controls a user may add besides "video"; each name is also the file stem of its image
        /// under Images/keypad, and AddControl_Click offers only names for which canvas.FindName
        /// returns null.
        /// </summary>
        private static readonly string[] allControlNames = new string[] {
            "dpad",
            "B_A",
            "B_A_turbo",
            "select_start",
            "L",
            "R",
            "A+B",
            "L+R",
            "L+A",
            "L+B",
            "R+A",
            "R+B",
            "load",
            "save",
            "fast_forward",
            "screenshot",
            "menu",
        };

        /// <summary>
        /// Native game-screen size; getDefaultLayout uses only the 3:2 ratio of these two values to
        /// fit the video rectangle.
        /// </summary>
        private const double VIDEO_WIDTH  = 240.0;
        private const double VIDEO_HEIGHT = 160.0;
        /// <summary>
        /// Factor applied to a bitmap's pixel size when a control is added from the dialog, e.g. an
        /// image 112 pixels wide starts 179.2 units wide.
        /// </summary>
        private const double SCALE = 1.6;
        /// <summary>
        /// Step for snapping positions and the smallest width a resize can leave.
        /// </summary>
        private const double GRID_SIZE = 16;

        /// <summary>
        /// Orientation whose layout is on the canvas; OrientationChanged reports only the new one,
        /// so the old one must be kept here to save to the right file.
        /// </summary>
        private PageOrientation lastOrientation;
        /// <summary>
        /// Selected control or null; Touch_FrameReported and RemoveControl_Click act only when it
        /// is set.
        /// </summary>
        private Image currentControl;
        private Rectangle focusRectangle;
        /// <summary>
        /// Touch position minus the pressed image's top-left at press time, so the image follows
        /// the finger without jumping to it.
        /// </summary>
        private System.Windows.Point dragOffset;
        private Image resizeHandle;
        /// <summary>
        /// Bit flags from getResizeHandleAlign: bit 1 places the handle to the right of the
        /// control, bit 2 below it; a clear bit means left or above.
        /// </summary>
        private int resizeHandleAlign;
        /// <summary>
        /// True while the press that started the current gesture was on the resize handle rather
        /// than on a control.
        /// </summary>
        private bool resizing;
        /// <summary>
        /// Set by every layout change; saveControls writes only while this is set, then clears it.
        /// </summary>
        private bool modified;
        /// <summary>
        /// Dialog currently open, kept so an orientation change can dismiss it; the Dismissed
        /// handlers set it back to null.
        /// </summary>
        private CustomMessageBox messageBox;

        /// <summary>
        /// Entry in the "Add control" list, shown through the ControlItemTemplate resource; its
        /// bitmap is created on first read and then reused.
        /// </summary>
        class ControlItem
        {
            private string _name;
            private BitmapImage _bitmap;

            public ControlItem(string name)
            {
                _name = name;
            }

            public string Name
            {
                get
                {
                    return _name;
                }
            }

            public BitmapImage Bitmap
            {
                get
                {
                    if (_bitmap == null)
                    {
                        Uri uri = new Uri(string.Format("Images/keypad/{0}.png", _name), UriKind.Relative);
                        _bitmap = new BitmapImage(uri);
                    }

                    return _bitmap;
                }
            }
        }

        /// <summary>
        /// loadControls(PageOrientation) is async, so the focus rectangle and handle below are
        /// built before the layout file has been read.
        /// </summary>
        public LayoutPage()
        {
            InitializeComponent();

            lastOrientation = this.Orientation;
            loadControls(this.Orientation);

            // One rectangle reused for every selection; IsHitTestVisible false lets presses reach
            // the control underneath it.
            focusRectangle = new Rectangle()
            {
                IsHitTestVisible = false,
                StrokeThickness = 2,
                Stroke = new SolidColorBrush(Color.FromArgb(0xff, 0x00, 0xff, 0x00))
            };

            BitmapImage bitmap = new BitmapImage(new Uri("Images/resize.png", UriKind.Relative));
            // Stretch.None draws the handle bitmap at its own size inside the 46x46 box that
            // resize and placement math relies on.
            resizeHandle = new Image()
            {
                Source = bitmap,
                Width = 46,
                Height = 46,
                Stretch = Stretch.None
            };
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Removing before adding keeps the handler attached only once if the page is navigated
            // to again.
            Touch.FrameReported -= Touch_FrameReported;
            Touch.FrameReported += Touch_FrameReported;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            Touch.FrameReported -= Touch_FrameReported;

            // Leaving the page writes the current orientation's layout if anything changed.
            saveControls(this.Orientation);
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // The back key only toggles the app bar; leaving the page goes through Close_Click.
            e.Cancel = true;

            ApplicationBar.IsVisible = !ApplicationBar.IsVisible;
        }

        /// <summary>
        /// Closes any open dialog, saves the layout of the orientation being left, then loads the
        /// new orientation's layout onto a cleared canvas.
        /// </summary>
        private void LayoutPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            if (messageBox != null)
            {
                messageBox.Dismiss();
                messageBox = null;
            }

            saveControls(lastOrientation);

            lastOrientation = e.Orientation;
            loadControls(e.Orientation);
        }

        /// <summary>
        /// A press on an Image records the drag offset; a press on the handle starts a resize and
        /// keeps the selection, and any other press goes to setFocus, so a press whose source is
        /// not an Image clears the selection.
        /// </summary>
        private void canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Image image = e.OriginalSource as Image;

            // record drag offset
            if (image != null)
            {
                var mouse = e.GetPosition(canvas);
                dragOffset.X = mouse.X - Canvas.GetLeft(image);
                dragOffset.Y = mouse.Y - Canvas.GetTop(image);
            }

            resizing = (image == resizeHandle);
            if (!resizing)
            {
                setFocus(image);
            }
        }

        private void canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // During a drag the handle keeps its side; on release its side is recomputed because
            // the control may have crossed the canvas centre.
            if (currentControl == null)
            {
                return;
            }

            resizeHandleAlign = getResizeHandleAlign(currentControl);
            updateResizeHandlePosition(currentControl, resizeHandleAlign);
        }

        /// <summary>
        /// All moving and resizing happens here. Only Move actions of the primary touch point are
        /// used, and x, y is where the pressed image's top-left would land.
        /// </summary>
        private void Touch_FrameReported(object sender, TouchFrameEventArgs e)
        {
            if (currentControl == null)
            {
                return;
            }

            TouchPoint point = e.GetPrimaryTouchPoint(canvas);
            if (point.Action != TouchAction.Move)
            {
                return;
            }

            double x = point.Position.X - dragOffset.X;
            double y = point.Position.Y - dragOffset.Y;

            if (!resizing)
            {
                // input image
                if (x < 0)
                {
                    x = 0;
                }
                else if (x >= canvas.ActualWidth - currentControl.Width - 8)
                {
                    x = canvas.ActualWidth - currentControl.Width;
                }
                else
                {
                    // Positions inside the canvas snap to multiples of GRID_SIZE through
                    // alignToGrid.
                    x = alignToGrid(x);
                }
                if (y < 0)
                {
                    y = 0;
                }
                else if (y >= canvas.ActualHeight - currentControl.Height - 8)
                {
                    y = canvas.ActualHeight - currentControl.Height;
                }
                else
                {
                    y = alignToGrid(y);
                }

                // update layout
                if (Canvas.GetLeft(currentControl) != x || Canvas.GetTop(currentControl) != y)
                {
                    Canvas.SetLeft(currentControl, x);
                    Canvas.SetTop(currentControl, y);

                    updateFocusRectangle(currentControl);
                    modified = true;
                }
            }
            else
            {
                // Resizing moves only the edge on the handle's side; the opposite edge stays where
                // it is.
                double left = Canvas.GetLeft(currentControl);
                double right = left + currentControl.Width;

                // With the handle on the left, x is the handle's left, so x plus its width is the
                // handle's right edge, which lines up with the control's left edge; the result
                // stays at least one grid step left of `right`.
                if ((resizeHandleAlign & 1) == 0) // the resize handle appears on left side of currentControl
                {
                    left = alignToGrid(x + resizeHandle.Width);
                    if (left >= right)
                    {
                        left = right - GRID_SIZE;
                    }
                }
                else
                {
                    // With the handle on the right, the handle's left x lines up with the
                    // control's right edge, kept at least one grid step past `left`.
                    right = alignToGrid(x);
                    if (right <= left)
                    {
                        right = left + GRID_SIZE;
                    }
                }

                // keep ratio of source image
                BitmapImage bitmap = currentControl.Source as BitmapImage;
                // Height follows the bitmap ratio; e.g. a 120x48 bitmap at width 192 gets height
                // 76.8. A height over the canvas height is clamped and the width recomputed from
                // it, with `left` unchanged.
                double width = right - left;
                double height = width * bitmap.PixelHeight / bitmap.PixelWidth;

                if (height > canvas.ActualHeight)
                {
                    height = canvas.ActualHeight;
                    width = height * bitmap.PixelWidth / bitmap.PixelHeight;
                }

                // update layout
                if (currentControl.Width != width || currentControl.Height != height)
                {
                    Canvas.SetLeft(currentControl, left);
                    // With the handle above, the bottom edge stays put, so top moves by the change
                    // in height; below, the top stays and the bottom moves.
                    if ((resizeHandleAlign & 2) == 0)   // the resize handle appears on the top of currentControl
                    {
                        Canvas.SetTop(currentControl, Canvas.GetTop(currentControl) + currentControl.Height - height);
                    }
                    currentControl.Width = width;
                    currentControl.Height = height;

                    updateFocusRectangle(currentControl);
                    modified = true;
                }
            }

            updateResizeHandlePosition(currentControl, resizeHandleAlign);
        }

        #region

        /// <summary>
        /// Deselects the previous control by removing its focus rectangle and handle. It then
        /// re-adds the new control at the end of Children so it draws above the others, except
        /// "video", which keeps its place. Focus rectangle and handle are added last so the handle
        /// draws on top and receives presses.
        /// </summary>
        private void setFocus(Image control)
        {
            if (currentControl != null)
            {
                canvas.Children.Remove(focusRectangle);
                canvas.Children.Remove(resizeHandle);
            }

            currentControl = control;
            if (currentControl == null)
            {
                return;
            }

            if (currentControl.Name != "video")
            {
                // in case that image appears under or above 'video'
                canvas.Children.Remove(currentControl);
                canvas.Children.Add(currentControl);
            }

            updateFocusRectangle(currentControl);
            canvas.Children.Add(focusRectangle);

            resizeHandleAlign = getResizeHandleAlign(currentControl);
            updateResizeHandlePosition(currentControl, resizeHandleAlign);
            canvas.Children.Add(resizeHandle);
        }

        /// <summary>
        /// Puts the handle on the side with more room. left + right &lt;= width means the control's
        /// centre is in the left half, so bit 1 puts the handle on the right. Example: canvas 480
        /// and a control spanning 0..192 gives 192 &lt;= 480, so the handle goes right.
        /// </summary>
        private int getResizeHandleAlign(Image relativeTo)
        {
            double left = Canvas.GetLeft(relativeTo);
            double top = Canvas.GetTop(relativeTo);
            double right = left + relativeTo.Width;
            double bottom = top + relativeTo.Height;

            int result = 0;
            if (left + right <= canvas.ActualWidth)
            {
                result |= 1;
            }
            if (top + bottom <= canvas.ActualHeight)
            {
                result |= 2;
            }
            return result;
        }

        /// <summary>
        /// Places the handle just outside the corner chosen by align, clamped inside the canvas;
        /// align 3 puts it at the control's bottom-right corner.
        /// </summary>
        private void updateResizeHandlePosition(Image relativeTo, int align)
        {
            double x;
            if ((align & 1) == 0)
            {
                x = Canvas.GetLeft(relativeTo) - resizeHandle.Width;
                if (x < 0)
                {
                    x = 0;
                }
            }
            else
            {
                x = Canvas.GetLeft(relativeTo) + relativeTo.Width;
                if (x > canvas.ActualWidth - resizeHandle.Width)
                {
                    x = canvas.ActualWidth - resizeHandle.Width;
                }
            }

            double y;
            if ((align & 2) == 0)
            {
                y = Canvas.GetTop(relativeTo) - resizeHandle.Height;
                if (y < 0)
                {
                    y = 0;
                }
            }
            else
            {
                y = Canvas.GetTop(relativeTo) + relativeTo.Height;
                if (y > canvas.ActualHeight - resizeHandle.Height)
                {
                    y = canvas.ActualHeight - resizeHandle.Height;
                }
            }

            Canvas.SetLeft(resizeHandle, x);
            Canvas.SetTop(resizeHandle, y);
        }

        /// <summary>
        /// Copies the selected control's position and size onto the focus rectangle.
        /// </summary>
        private void updateFocusRectangle(Image relativeTo)
        {
            Canvas.SetLeft(focusRectangle, Canvas.GetLeft(currentControl));
            Canvas.SetTop(focusRectangle, Canvas.GetTop(currentControl));
            focusRectangle.Width = currentControl.Width;
            focusRectangle.Height = currentControl.Height;
        }
        #endregion

        #region 
        private void Close_Click(object sender, EventArgs e)
        {
            // Going back raises OnNavigatedFrom, which saves the layout.
            this.NavigationService.GoBack();
        }

        /// <summary>
        /// After confirmation, replaces the canvas with the default layout for the current
        /// orientation and marks it modified so the default is written on the next save.
        /// </summary>
        private void Reset_Click(object sender, EventArgs e)
        {
            ApplicationBar.IsVisible = false;

            messageBox = new CustomMessageBox()
            {
                Caption = "Reset layout",
                Message = "Are you sure to reset layout to default?",
                LeftButtonContent = "reset",
                RightButtonContent = "cancel"
            };

            messageBox.Dismissed += (s1, e1) =>
            {
                if (e1.Result == CustomMessageBoxResult.LeftButton)
                {
                    loadControls(LayoutPage.getDefaultLayout(this.Orientation));
                    modified = true;
                }

                messageBox = null;
            };
            messageBox.Show();
        }

        /// <summary>
        /// Offers every control not yet on the canvas; picking one places it at SCALE times its
        /// pixel size, centred and not snapped, selects it and closes the dialog, whose Dismissed
        /// handler then clears messageBox.
        /// </summary>
        private void AddControl_Click(object sender, EventArgs e)
        {
            ApplicationBar.IsVisible = false;

            List<ControlItem> keys = new List<ControlItem>();
            foreach (string name in allControlNames)
            {
                if (canvas.FindName(name) == null)
                {
                    keys.Add(new ControlItem(name));
                }
            }

            ListBox listbox = new ListBox()
            {
                MaxHeight = 420,
                ItemTemplate = (DataTemplate)this.Resources["ControlItemTemplate"],
                ItemsSource = keys
            };
            TiltEffect.SetIsTiltEnabled(listbox, true);

            listbox.SelectionChanged += (s1, e1) =>
            {
                ControlItem item = (s1 as ListBox).SelectedItem as ControlItem;
                
                Rect bounds = new Rect();
                bounds.Width = item.Bitmap.PixelWidth * SCALE;
                bounds.Height = item.Bitmap.PixelHeight * SCALE;
                bounds.X = (canvas.ActualWidth - bounds.Width) * 0.5;
                bounds.Y = (canvas.ActualHeight - bounds.Height) * 0.5;

                setFocus(createControl(item.Name, bounds));
                modified = true;
                messageBox.Dismiss();
            };

            messageBox = new CustomMessageBox()
            {
                Caption = "Add control",
                Content = listbox,
                MaxWidth = 480
            };

            messageBox.Dismissed += (s1, e1) =>
            {
                messageBox = null;
            };
            messageBox.Show();
        }

        /// <summary>
        /// "video" cannot be removed; removing any other selected control also takes away its focus
        /// rectangle and handle and leaves nothing selected.
        /// </summary>
        private void RemoveControl_Click(object sender, EventArgs e)
        {
            if (currentControl == null || currentControl.Name == "video")
            {
                return;
            }

            canvas.Children.Remove(currentControl);
            canvas.Children.Remove(focusRectangle);
            canvas.Children.Remove(resizeHandle);

            currentControl = null;
            modified = true;

            ApplicationBar.IsVisible = false;
        }

        /// <summary>
        /// Collects only Images with a Name, i.e. the controls, since the resize handle has no Name
        /// and the focus rectangle is not an Image; sizes come from ActualWidth and ActualHeight.
        /// </summary>
        private Dictionary<string, Rect> getControls()
        {
            Dictionary<string, Rect> controls = new Dictionary<string, Rect>();

            foreach (UIElement element in canvas.Children)
            {
                Image control = element as Image;
                if (control != null && !string.IsNullOrEmpty(control.Name))
                {
                    Rect bounds = new Rect();
                    bounds.X = Canvas.GetLeft(control);
                    bounds.Y = Canvas.GetTop(control);
                    bounds.Width = control.ActualWidth;
                    bounds.Height = control.ActualHeight;

                    controls.Add(control.Name, bounds);
                }
            }

            return controls;
        }

        private void saveControls(PageOrientation orientation)
        {
            if (modified)
            {
                saveLayout(getControls(), orientation);
                modified = false;
            }
        }

        /// <summary>
        /// Clearing Children also drops the focus rectangle and handle, so currentControl is reset
        /// to match; names createControl cannot build are skipped.
        /// </summary>
        private void loadControls(Dictionary<string, Rect> controls)
        {
            currentControl = null;
            canvas.Children.Clear();

            foreach (KeyValuePair<string, Rect> pair in controls)
            {
                Image control = createControl(pair.Key, pair.Value);
                if (control != null)
                {
                    canvas.Children.Add(control);
                }
            }
        }

        /// <summary>
        /// A missing or empty file yields an empty dictionary, so any layout without "video" is
        /// replaced by the default and marked modified, so the default is saved later.
        /// </summary>
        private async void loadControls(PageOrientation orientation)
        {
            Dictionary<string, Rect> controls = await LayoutPage.loadLayout(orientation);
            if (!controls.ContainsKey("video"))
            {
                controls = LayoutPage.getDefaultLayout(orientation);
                modified = true;
            }
            loadControls(controls);
        }

        /// <summary>
        /// The name becomes the Image's Name and picks its bitmap; any exception is swallowed and
        /// null is returned, which callers must check.
        /// </summary>
        private static Image createControl(string name, Rect bounds)
        {
            string uriString = string.Format("Images/keypad/{0}.png", name);
            Image control = null;
            try
            {
                Uri uri = new Uri(uriString, UriKind.Relative);
                BitmapImage bitmap = new BitmapImage(uri);
                control = new Image()
                {
                    Name = name,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    Source = bitmap,
                    Stretch = Stretch.Fill
                };
                Canvas.SetLeft(control, bounds.Left);
                Canvas.SetTop(control, bounds.Top);
            }
            catch (Exception)
            {
            }

            return control;
        }
        #endregion

        #region Save/Load layout
        /// <summary>
        /// Every portrait value shares one file and every other orientation shares the landscape
        /// file.
        /// </summary>
        private static string getLayoutFileName(PageOrientation orientation)
        {
            if ((orientation & PageOrientation.Portrait) != PageOrientation.None)
            {
                return "default-portrait.config";
            }

            return "default-landscape.config";
        }

        /// <summary>
        /// FileMode.Create overwrites the file with one line per control, coordinates truncated to
        /// int, e.g. "dpad.bounds=16,592,192,192"; any exception while writing is ignored.
        /// </summary>
        private static void saveLayout(Dictionary<string, Rect> controls, PageOrientation orientation)
        {
            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                string fileName = "/layout/" + getLayoutFileName(orientation);

                try
                {
                    using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, FileMode.Create, storage))
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        foreach (KeyValuePair<string, Rect> pair in controls)
                        {
                            Rect bounds = pair.Value;
                            writer.WriteLine(string.Format("{0}.bounds={1},{2},{3},{4}", pair.Key, (int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height));
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// GetFileAsync throws when the file is absent, and any exception there leads to writing
        /// the default layout for that orientation.
        /// </summary>
        private static async Task createDefaultLayoutFile(StorageFolder folder, PageOrientation orientation)
        {
            try
            {
                await folder.GetFileAsync(getLayoutFileName(orientation));
            }
            catch (Exception)
            {
                saveLayout(getDefaultLayout(orientation), orientation);
            }
        }

        /// <summary>
        /// Creates the "layout" folder if needed, then makes sure the portrait and the landscape
        /// file each exist.
        /// </summary>
        public static async Task createDefaultLayoutFiles()
        {
            StorageFolder folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("layout", CreationCollisionOption.OpenIfExists);
            await createDefaultLayoutFile(folder, PageOrientation.Portrait);
            await createDefaultLayoutFile(folder, PageOrientation.Landscape);
        }

        /// <summary>
        /// Parses "name.bounds=x,y,w,h" lines. Lines without '=', ending in '=', without the
        /// ".bounds" suffix or without exactly four parts are skipped. A part that is not an
        /// integer, or a name already read, raises an exception inside the inner try, so that line
        /// is dropped. A missing file gives an empty dictionary.
        /// </summary>
        private static async Task<Dictionary<string, Rect>> loadLayout(PageOrientation orientation)
        {
            StorageFolder folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("layout", CreationCollisionOption.OpenIfExists);
            string fileName = getLayoutFileName(orientation);

            Dictionary<string, Rect> controls = new Dictionary<string, Rect>();

            try
            {
                StorageFile file = await folder.GetFileAsync(fileName);
                using (IRandomAccessStreamWithContentType stream = await file.OpenReadAsync())
                using (StreamReader reader = new StreamReader(stream.AsStreamForRead()))
                {
                    string text;
                    // Rect is a struct, so each Add stores a copy and reusing one variable is
                    // harmless.
                    Rect bounds = new Rect();
                    while ((text = await reader.ReadLineAsync()) != null)
                    {
                        int equalsIndex = text.IndexOf('=');
                        if (equalsIndex < 0 || equalsIndex >= text.Length - 1)
                        {
                            continue;
                        }

                        string name = text.Substring(0, equalsIndex).Trim();
                        string value = text.Substring(equalsIndex + 1).Trim();
                        if (!name.EndsWith(".bounds"))
                        {
                            continue;
                        }

                        string[] parts = value.Split(',');
                        if (parts.Length != 4)
                        {
                            continue;
                        }

                        try
                        {
                            bounds.X = Convert.ToInt32(parts[0]);
                            bounds.Y = Convert.ToInt32(parts[1]);
                            bounds.Width = Convert.ToInt32(parts[2]);
                            bounds.Height = Convert.ToInt32(parts[3]);

                            // Removes the 7-character ".bounds" suffix, leaving the control name.
                            name = name.Substring(0, name.Length - 7);
                            controls.Add(name, bounds);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // do nothing
            }

            return controls;
        }
        #endregion

        /// <summary>
        /// Floors (x + 0.5) / 16, so values within half a unit below a multiple go up to it and
        /// others go down: 31.6 gives 32, 31 gives 16.
        /// </summary>
        private static double alignToGrid(double x)
        {
            return System.Math.Floor((x + 0.5) / GRID_SIZE) * GRID_SIZE;
        }

        #region Default layout
        /// <summary>
        /// In landscape the host's height is taken as the page width and its width as the page
        /// height; only these seven controls are placed, and the rest must be added by hand.
        /// </summary>
        private static Dictionary<string, Rect> getDefaultLayout(PageOrientation orientation)
        {
            double width, height;
            if ((orientation & PageOrientation.Portrait) != PageOrientation.None)
            {
                width = Application.Current.Host.Content.ActualWidth;
                height = Application.Current.Host.Content.ActualHeight;
            }
            else
            {
                width = Application.Current.Host.Content.ActualHeight;
                height = Application.Current.Host.Content.ActualWidth;
            }

            #region game screen
            // The video fills the full height at 3:2 unless that is too wide, then it fills the
            // width. A 480x800 page gives width 1200 > 480, so 480x320 at X 0. An 800x480 page
            // gives 720x480 at X alignToGrid(40) = 32.
            Rect video = new Rect();
            video.Height = height;
            video.Width = height * VIDEO_WIDTH / VIDEO_HEIGHT;
            if (video.Width > width)
            {
                video.Width = width;
                video.Height = width * VIDEO_HEIGHT / VIDEO_WIDTH;
            }
            video.X = alignToGrid((width - video.Width) * 0.5);
            video.Y = 0;
            #endregion

            #region keypad
            System.Windows.Rect keypad = getKeypadBounds(orientation);

            // dpad
            Rect dpad = new Rect();
            // The dpad sits in the keypad's bottom-left corner; B_A goes bottom-right and L
            // top-left.
            dpad.Width = dpad.Height = 192;
            dpad.X = keypad.X;
            dpad.Y = alignToGrid(keypad.Bottom - dpad.Height);

            // B_A
            Rect B_A = new Rect();
            B_A.Width = 179.2;
            B_A.Height = 76.8;
            B_A.X = alignToGrid(keypad.Right - B_A.Width);
            B_A.Y = alignToGrid(keypad.Bottom - B_A.Height);

            // L
            Rect L = new Rect();
            L.Width = 102.4;
            L.Height = 64;
            L.X = keypad.X;
            L.Y = keypad.Y;

            // R 
            Rect R = L;
            R.X = alignToGrid(keypad.Right - R.Width);

            // select/start
            Rect select_start = new Rect();
            select_start.Width = 144;
            select_start.Height = 51.2;
            select_start.X = alignToGrid(keypad.X + (keypad.Width - select_start.Width) * 0.5);
            select_start.Y = alignToGrid(keypad.Bottom - select_start.Height);
            // If the centred select/start would overlap the dpad, it moves to the keypad's right
            // edge and is centred vertically.
            if (select_start.X < dpad.Right)
            {
                select_start.X = alignToGrid(keypad.Right - select_start.Width);
                select_start.Y = alignToGrid(keypad.Y + (keypad.Height - select_start.Height) * 0.5);
            }

            // menu
            Rect menu = new Rect();
            menu.Width = menu.Height = 51.2;
            menu.X = alignToGrid(keypad.X + (keypad.Width - menu.Width) * 0.5);
            menu.Y = keypad.Y;
            #endregion

            // store result
            Dictionary<string, Rect> controls = new Dictionary<string, Rect>();
            controls.Add("video", video);
            controls.Add("dpad", dpad);
            controls.Add("B_A", B_A);
            controls.Add("L", L);
            controls.Add("R", R);
            controls.Add("select_start", select_start);
            controls.Add("menu", menu);

            return controls;
        }

        /// <summary>
        /// Keypad area in page coordinates. In portrait it is a strip along the bottom, inset by
        /// one grid step; e.g. host 480x800 gives left 16, top 424, width 448, height 360. In
        /// landscape it spans the full height minus a bottom margin.
        /// </summary>
        private static System.Windows.Rect getKeypadBounds(PageOrientation orientation)
        {
            double hostWidth = Application.Current.Host.Content.ActualWidth;
            double hostHeight = Application.Current.Host.Content.ActualHeight;

            double left, top, right, bottom;
            if ((orientation & PageOrientation.Portrait) != PageOrientation.None)
            {
                left = GRID_SIZE;
                right = hostWidth - GRID_SIZE;
                top = hostHeight - 376;
                bottom = hostHeight - GRID_SIZE;
            }
            else
            {
                left = 768 - 720;
                right = hostHeight - 48;
                top = 0;
                bottom = hostWidth - GRID_SIZE;
            }

            return new System.Windows.Rect(left, top, right - left, bottom - top);
        }
        #endregion

    }
}
