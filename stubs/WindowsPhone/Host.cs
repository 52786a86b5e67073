// Stand-in of the phone's user and OS: launches the app, does what a user does on the screen (taps, typing,
// dialogs, touches, rotation, the back and camera buttons, sending the app away and back) and prints what the
// screen shows. PhoneHost and the tests both drive the app through these members alone.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace PhoneStandIn
{
    public enum CameraButtonAction { HalfPress, Press, Release }

    public static class Phone
    {
        private static readonly Queue<MessageBoxResult> messageBoxAnswers = new Queue<MessageBoxResult>();
        private static PageOrientation deviceOrientation = PageOrientation.PortraitUp;

        /// <summary>Where what the screen shows is printed.</summary>
        public static TextWriter Output { get; set; } = Console.Out;

        /// <summary>Each message box and dialog shown, as "caption: text".</summary>
        public static List<string> Messages { get; } = new List<string>();

        public static List<CustomMessageBox> Dialogs { get; } = new List<CustomMessageBox>();
        public static Application App { get; private set; }
        public static bool IsRunning { get; private set; }

        /// <summary>The exception that ended the app, if one did.</summary>
        public static Exception Crash { get; private set; }

        public static int ReviewsShown { get; internal set; }

        public static PhoneApplicationFrame Frame
        {
            get { return App == null ? null : App.RootVisual as PhoneApplicationFrame; }
        }

        public static PhoneApplicationPage Page
        {
            get { return Frame == null ? null : Frame.CurrentPage; }
        }

        public static CustomMessageBox Dialog
        {
            get { return Dialogs.LastOrDefault(); }
        }

        public static void Print(string text)
        {
            Output.WriteLine(text);
        }

        /// <summary>
        /// Starts the app anew on the folders PhoneFolders names: creates it on the UI thread, raises Launching and
        /// navigates to the URI (a tile's or a file's) or the manifest's default page, then waits until idle.
        /// </summary>
        public static void Launch(Func<Application> createApp, string uri = null)
        {
            Microsoft.Phone.Shell.ShellTile.Reset();
            Windows.ApplicationModel.Store.CurrentApp.Reset();
            IsolatedStorageSettings.ApplicationSettings.Reload();
            Messages.Clear();
            Dialogs.Clear();
            messageBoxAnswers.Clear();
            ReviewsShown = 0;
            Crash = null;
            deviceOrientation = PageOrientation.PortraitUp;
            UiThread.Unhandled = OnUnhandled;
            UiThread.Start();
            IsRunning = true;
            Exception error = null;
            UiThread.Run(() =>
            {
                try
                {
                    App = createApp();
                }
                catch (Exception ex)
                {
                    error = ex;
                    return;
                }
                PhoneApplicationService.Current.RaiseLaunching();
                Frame.NavigateNow(new Uri(uri ?? DefaultPage(), UriKind.Relative));
            });
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        private static string DefaultPage()
        {
            var manifest = XElement.Load(Path.Combine(PhoneFolders.AppFolder, "WMAppManifest.xml"));
            return "/" + (string)manifest.Descendants("DefaultTask").First().Attribute("NavigationPage");
        }

        private static void OnUnhandled(Exception ex)
        {
            if (App != null && IsRunning && App.RaiseUnhandledException(ex))
            {
                Print("[phone] unhandled exception marked handled: " + ex.GetType().Name + ": " + ex.Message);
                return;
            }
            End(ex);
        }

        /// <summary>The app ends: Terminate(), an unhandled exception, or closing.</summary>
        internal static void End(Exception ex)
        {
            if (!IsRunning) return;
            IsRunning = false;
            Crash = ex;
            Dialogs.Clear();
            Print(ex == null ? "[phone] the app has ended" : "[phone] the app has ended on an unhandled exception: " + ex);
            UiThread.Clear();
        }

        /// <summary>Runs the action on the UI thread and waits until idle; for reading the app's state.</summary>
        public static T Get<T>(Func<T> read)
        {
            T result = default(T);
            Exception error = null;
            UiThread.Run(() =>
            {
                try { result = read(); }
                catch (Exception ex) { error = ex; }
            });
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        /// <summary>Finds what the user acts on (a mistake there is the caller's), then acts as the user (a fault there is the app's).</summary>
        private static void Act(Func<Action> find)
        {
            if (!IsRunning) throw new InvalidOperationException("The app is not running");
            Exception error = null;
            UiThread.Run(() =>
            {
                Action act;
                try { act = find(); }
                catch (Exception ex) { error = ex; return; }
                act();
            });
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Waits until the UI thread is idle.</summary>
        public static void WaitIdle()
        {
            UiThread.WaitIdle();
        }

        // ----- the screen -----

        private static IEnumerable<FrameworkElement> Tree(FrameworkElement root)
        {
            if (root == null || root.Visibility == Visibility.Collapsed) yield break;
            yield return root;
            var pivot = root as Pivot;
            var children = pivot != null ? new[] { pivot.SelectedItem as FrameworkElement } : root.ChildElements;
            foreach (var child in children)
                foreach (var e in Tree(child))
                    yield return e;
        }

        /// <summary>What the user can reach: the topmost dialog, else the page.</summary>
        private static IEnumerable<FrameworkElement> Screen
        {
            get { return Dialog != null ? Tree(Dialog) : Tree(Page); }
        }

        private static string TextOf(FrameworkElement element)
        {
            foreach (var e in Tree(element))
            {
                if (e is TextBlock && !string.IsNullOrEmpty(((TextBlock)e).Text)) return ((TextBlock)e).Text;
                if (e is ContentControl && ((ContentControl)e).Content is string) return (string)((ContentControl)e).Content;
            }
            return null;
        }

        /// <summary>The list item (its shown element) whose text is the given text.</summary>
        private static KeyValuePair<ItemsControl, KeyValuePair<object, FrameworkElement>> FindItem(string text)
        {
            foreach (var list in Screen.OfType<ItemsControl>().Where(l => !(l is Pivot)))
                foreach (var container in list.Containers)
                    if (TextOf(container.Value) == text)
                        return new KeyValuePair<ItemsControl, KeyValuePair<object, FrameworkElement>>(list, container);
            throw new InvalidOperationException("No list item \"" + text + "\" on the screen");
        }

        private static T FindNamed<T>(string name) where T : FrameworkElement
        {
            var found = Screen.OfType<T>().FirstOrDefault(e => e.Name == name);
            if (found == null) throw new InvalidOperationException("No " + typeof(T).Name + " named " + name + " on the screen");
            return found;
        }

        /// <summary>The texts a list on the page or a dialog shows, one an item; no name: the screen's first list.</summary>
        public static IList<string> Items(string listName = null)
        {
            return Get(() =>
            {
                var list = (listName == null ? Screen : Tree(Page).Concat(Dialogs.SelectMany(Tree))).OfType<ItemsControl>()
                    .FirstOrDefault(l => !(l is Pivot) && (listName == null || l.Name == listName));
                if (list == null) throw new InvalidOperationException("No list named " + listName + " on the screen");
                return list.Containers.Select(c => TextOf(c.Value)).ToList();
            });
        }

        public static string Describe()
        {
            var text = new StringBuilder();
            var page = Page;
            if (page == null) return "(no page)";
            text.AppendLine("== " + page.GetType().Name + " (" + page.Orientation + ") ==");
            if (SystemTray.GetProgressIndicator(page) != null && SystemTray.GetProgressIndicator(page).IsVisible)
                text.AppendLine("[progress] " + SystemTray.GetProgressIndicator(page).Text);
            Describe(page, text, "");
            var bar = page.ApplicationBar;
            if (bar != null && bar.IsVisible)
            {
                text.AppendLine("app bar: " + string.Join(" ", bar.Buttons.Cast<ApplicationBarIconButton>().Select(b => "[" + b.Text + (b.IsEnabled ? "" : " (off)") + "]")));
                if (bar.IsMenuEnabled)
                    text.AppendLine("menu: " + string.Join(", ", bar.MenuItems.Cast<ApplicationBarMenuItem>().Select(m => m.Text + (m.IsEnabled ? "" : " (off)"))));
            }
            foreach (var dialog in Dialogs) text.Append(DescribeDialog(dialog));
            return text.ToString().TrimEnd();
        }

        private static void Describe(FrameworkElement element, StringBuilder text, string indent)
        {
            if (element == null || element.Visibility == Visibility.Collapsed) return;
            var list = element as ItemsControl;
            if (element is Pivot)
            {
                var pivot = (Pivot)element;
                text.AppendLine(indent + "tabs: " + string.Join(" | ", pivot.ItemList.Select((p, i) => (i == pivot.SelectedIndex ? "*" : "") + ((PivotItem)p).Header)));
                Describe(pivot.SelectedItem as FrameworkElement, text, indent);
                return;
            }
            if (element is ListPicker)
            {
                text.AppendLine(indent + ((ListPicker)element).Header + ": " + ((ListPicker)element).SelectedItem);
                return;
            }
            if (list != null)
            {
                text.AppendLine(indent + "list " + element.Name + ": " + (list.Containers.Count == 0 ? "(empty)" : ""));
                foreach (var container in list.Containers)
                {
                    var toggle = Tree(container.Value).OfType<ToggleButton>().FirstOrDefault();
                    text.AppendLine(indent + "  - " + (toggle != null ? (toggle.IsChecked == true ? "[x] " : "[ ] ") : "") + TextOf(container.Value));
                }
                return;
            }
            if (element is TextBlock && !string.IsNullOrEmpty(((TextBlock)element).Text)) text.AppendLine(indent + ((TextBlock)element).Text);
            else if (element is TextBox) text.AppendLine(indent + "[" + element.Name + ": " + ((TextBox)element).Text + "]");
            else if (element is ToggleButton) text.AppendLine(indent + (((ToggleButton)element).IsChecked == true ? "[x] " : "[ ] ") + ((ToggleButton)element).Content);
            else if (element is Image && !string.IsNullOrEmpty(element.Name)) text.AppendLine(indent + "(" + element.Name + ")");
            foreach (var child in element.ChildElements) Describe(child, text, indent);
        }

        private static string DescribeDialog(CustomMessageBox dialog)
        {
            var text = new StringBuilder();
            text.AppendLine("+-- " + dialog.Caption + " --");
            if (!string.IsNullOrEmpty(dialog.Message)) text.AppendLine("| " + dialog.Message);
            var content = new StringBuilder();
            Describe(dialog.Content as FrameworkElement, content, "| ");
            text.Append(content);
            var buttons = new[] { dialog.IsLeftButtonEnabled ? dialog.LeftButtonContent : null, dialog.IsRightButtonEnabled ? dialog.RightButtonContent : null }.Where(b => b != null);
            text.AppendLine("| " + string.Join(" ", buttons.Select(b => "[" + b + "]")));
            return text.ToString();
        }

        internal static MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton button)
        {
            // A real message box waits for the user's tap, but here the answer comes at once from
            // the queue that AnswerMessageBoxes fills, and it is OK when the queue is empty.
            var answer = messageBoxAnswers.Count > 0 ? messageBoxAnswers.Dequeue() : MessageBoxResult.OK;
            Messages.Add(caption + ": " + text);
            Print("[message box] " + caption + ": " + text + (button == MessageBoxButton.OKCancel ? " [ok] [cancel]" : " [ok]") + " -> " + answer);
            return answer;
        }

        internal static void ShowDialog(CustomMessageBox dialog)
        {
            Dialogs.Add(dialog);
            Messages.Add(dialog.Caption + ": " + dialog.Message);
            Print(DescribeDialog(dialog).TrimEnd());
        }

        internal static Point PositionOf(UIElement element)
        {
            double x = 0, y = 0;
            // Only Canvas.Left and Canvas.Top of elements inside a Canvas add up. Layout by other
            // panels, margins and transforms, which place elements on a real screen, count as zero
            // here, so an element outside any Canvas sits at 0,0.
            for (var e = element as FrameworkElement; e != null; e = e.Parent as FrameworkElement)
            {
                if (e.Parent is Canvas)
                {
                    x += Canvas.GetLeft(e);
                    y += Canvas.GetTop(e);
                }
            }
            return new Point(x, y);
        }

        /// <summary>Shows the page in the phone's orientation where it allows it, else in one it allows.</summary>
        internal static void ApplyOrientation(PhoneApplicationPage page)
        {
            if (page.Allows(deviceOrientation)) page.Rotate(deviceOrientation);
            else if (!page.Allows(page.Orientation)) page.Rotate(page.Allows(PageOrientation.PortraitUp) ? PageOrientation.PortraitUp : PageOrientation.LandscapeLeft);
        }

        // ----- what the user does -----

        /// <summary>Answers the next message boxes ahead, in order; one not answered ahead says OK.</summary>
        public static void AnswerMessageBoxes(params MessageBoxResult[] answers)
        {
            foreach (var answer in answers) messageBoxAnswers.Enqueue(answer);
        }

        /// <summary>Presses a button of the dialog shown.</summary>
        public static void Answer(CustomMessageBoxResult result)
        {
            Act(() =>
            {
                var dialog = Dialog;
                if (dialog == null) throw new InvalidOperationException("No dialog is shown");
                if (result == CustomMessageBoxResult.LeftButton && (!dialog.IsLeftButtonEnabled || dialog.LeftButtonContent == null)
                    || result == CustomMessageBoxResult.RightButton && (!dialog.IsRightButtonEnabled || dialog.RightButtonContent == null))
                    throw new InvalidOperationException("That button isn't there");
                return () => dialog.Close(result);
            });
        }

        public static void TapButton(string text)
        {
            Act(() =>
            {
                var bar = Page.ApplicationBar;
                if (Dialog != null || bar == null || !bar.IsVisible) throw new InvalidOperationException("No app bar is shown");
                var button = bar.Buttons.Cast<ApplicationBarIconButton>().FirstOrDefault(b => b.Text == text);
                if (button == null || !button.IsEnabled) throw new InvalidOperationException("No button \"" + text + "\" to tap");
                return button.Tap;
            });
        }

        public static void TapMenuItem(string text)
        {
            Act(() =>
            {
                var bar = Page.ApplicationBar;
                if (Dialog != null || bar == null || !bar.IsVisible || !bar.IsMenuEnabled) throw new InvalidOperationException("No app bar menu is shown");
                var item = bar.MenuItems.Cast<ApplicationBarMenuItem>().FirstOrDefault(b => b.Text == text);
                if (item == null || !item.IsEnabled) throw new InvalidOperationException("No menu item \"" + text + "\" to tap");
                return item.Tap;
            });
        }

        /// <summary>Taps a list item by its text: it becomes the list's selection.</summary>
        public static void TapItem(string text)
        {
            Act(() =>
            {
                var found = FindItem(text);
                var selector = found.Key as Selector;
                if (selector == null) throw new InvalidOperationException("That list takes no taps");
                return () => selector.SelectedItem = found.Value.Key;
            });
        }

        /// <summary>Holds a list item and taps an entry of its context menu.</summary>
        public static void TapContextMenu(string itemText, string header)
        {
            Act(() =>
            {
                var found = FindItem(itemText);
                var menu = Tree(found.Value.Value).Select(ContextMenuService.GetContextMenu).FirstOrDefault(m => m != null);
                var entry = menu == null ? null : menu.Containers.Select(c => c.Value).OfType<MenuItem>().FirstOrDefault(m => (string)m.Header == header);
                if (entry == null) throw new InvalidOperationException("No context menu entry \"" + header + "\" on " + itemText);
                return entry.Tap;
            });
        }

        /// <summary>Taps a check box, radio button or button by its name or its text.</summary>
        public static void Tap(string nameOrText)
        {
            Act(() =>
            {
                var button = Screen.OfType<ButtonBase>().FirstOrDefault(b => b.Name == nameOrText || b.Content as string == nameOrText);
                if (button == null) throw new InvalidOperationException("Nothing named \"" + nameOrText + "\" to tap");
                return button.Tap;
            });
        }

        public static void Type(string textBoxName, string text)
        {
            Act(() =>
            {
                var box = FindNamed<TextBox>(textBoxName);
                // The whole text replaces the box's content in one assignment, while typing on a
                // real phone changes it one key at a time.
                return () => box.Text = text;
            });
        }

        public static void Pick(string listPickerName, string item)
        {
            Act(() =>
            {
                var picker = FindNamed<ListPicker>(listPickerName);
                var value = picker.ItemList.FirstOrDefault(i => i.ToString() == item);
                if (value == null) throw new InvalidOperationException(listPickerName + " has no \"" + item + "\"");
                // The selection is set directly, with no step in which the picker's list is opened
                // as a real ListPicker does on a tap.
                return () => picker.SelectedItem = value;
            });
        }

        /// <summary>Swipes the pivot on the screen to the tab with that header.</summary>
        public static void ShowTab(string header)
        {
            Act(() =>
            {
                var pivot = Screen.OfType<Pivot>().First();
                int index = pivot.ItemList.Cast<PivotItem>().ToList().FindIndex(p => (string)p.Header == header);
                if (index < 0) throw new InvalidOperationException("No tab " + header);
                return () => pivot.SelectedIndex = index;
            });
        }

        /// <summary>A finger on the screen at page coordinates: down, move or up.</summary>
        public static void Touch(TouchAction action, double x, double y)
        {
            Act(() =>
            {
                var point = new Point(x, y);
                var hit = Tree(Page).Where(e => e.IsHitTestVisible && Contains(e, point)).LastOrDefault();
                return () =>
                {
                    if (action != TouchAction.Move)
                    {
                        var args = new MouseButtonEventArgs(hit, point);
                        for (var e = hit; e != null; e = e.Parent as FrameworkElement) e.RaiseMouse(action == TouchAction.Down, args);
                    }
                    System.Windows.Input.Touch.Report(action, point);
                };
            });
        }

        private static bool Contains(FrameworkElement element, Point point)
        {
            var origin = PositionOf(element);
            return point.X >= origin.X && point.Y >= origin.Y && point.X < origin.X + element.ActualWidth && point.Y < origin.Y + element.ActualHeight;
        }

        /// <summary>Turns the phone; the page follows where its SupportedOrientations allow.</summary>
        public static void Rotate(PageOrientation orientation)
        {
            Act(() => () =>
            {
                deviceOrientation = orientation;
                if (Page.Allows(orientation)) Page.Rotate(orientation);
            });
        }

        /// <summary>The back key: closes a dialog, else the page handles it; not cancelled, back, or the app closes.</summary>
        public static void Back()
        {
            Act(() => () =>
            {
                if (Dialog != null)
                {
                    Dialog.Close(CustomMessageBoxResult.None);
                    return;
                }
                var args = new CancelEventArgs();
                Page.BackKeyPress(args);
                if (args.Cancel) return;
                if (Frame.CanGoBack) Frame.GoBackNow();
                else Exit();
            });
        }

        public static void CameraButton(CameraButtonAction action)
        {
            Act(() => () => Microsoft.Devices.CameraButtons.Raise(action));
        }

        /// <summary>Sends the app away (the start button): the page is left and Deactivated raised.</summary>
        public static void SendAway()
        {
            Act(() => () =>
            {
                Page.NavigatingFrom(new NavigatingCancelEventArgs(new Uri("app://external/"), NavigationMode.New, false));
                Page.NavigatedFrom(new NavigationEventArgs(null, new Uri("app://external/"), NavigationMode.New));
                PhoneApplicationService.Current.RaiseDeactivated();
            });
        }

        /// <summary>Brings the app back as it was left.</summary>
        public static void ComeBack()
        {
            Act(() => () =>
            {
                // The app always comes back with the same app and page objects, as from dormancy;
                // a real phone may have ended the process meanwhile and then rebuilds them.
                PhoneApplicationService.Current.RaiseActivated();
                Page.NavigatedTo(new NavigationEventArgs(Page, Frame.CurrentSource, NavigationMode.Back));
            });
        }

        /// <summary>Closes the app as the phone does when the user leaves it with back.</summary>
        public static void Close()
        {
            if (!IsRunning) return;
            Act(() => Exit);
        }

        private static void Exit()
        {
            Page.NavigatingFrom(new NavigatingCancelEventArgs(new Uri("app://external/"), NavigationMode.Back, false));
            Page.NavigatedFrom(new NavigationEventArgs(null, new Uri("app://external/"), NavigationMode.Back));
            PhoneApplicationService.Current.RaiseClosing();
            End(null);
        }
    }
}
