// Stand-in of the phone's page navigation: the frame with its UriMapper and back stack of page instances,
// the pages' navigation overrides, query strings and orientation.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace System.Windows.Navigation
{
    /// <summary>
    /// Pages change through NavigateNow and GoBackNow, which run later on the dispatcher. First the
    /// old page's NavigatingFrom may cancel, then a new page's class is found from its XAML, and
    /// the old page goes onto the back stack as a live instance. Show then sets Content and
    /// orientation, and calls OnNavigatedTo, Navigated and Loaded in that order. Unlike the phone's
    /// frame, this one raises no Navigating event of its own.
    /// </summary>
    public enum NavigationMode { New, Back, Forward, Refresh, Reset }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri, NavigationMode mode)
        {
            Content = content;
            Uri = uri;
            NavigationMode = mode;
        }

        public object Content { get; private set; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
    }

    public class NavigatingCancelEventArgs : CancelEventArgs
    {
        public NavigatingCancelEventArgs(Uri uri, NavigationMode mode, bool isCancelable)
        {
            Uri = uri;
            NavigationMode = mode;
            IsCancelable = isCancelable;
        }

        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
        public bool IsCancelable { get; private set; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        public NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            Uri = uri;
            Exception = exception;
        }

        public Uri Uri { get; private set; }
        public Exception Exception { get; private set; }
        public bool Handled { get; set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public abstract class UriMapperBase
    {
        public abstract Uri MapUri(Uri uri);
    }

    public class JournalEntry
    {
        internal JournalEntry(Uri source, Microsoft.Phone.Controls.PhoneApplicationPage page)
        {
            Source = source;
            Page = page;
        }

        public Uri Source { get; private set; }
        internal Microsoft.Phone.Controls.PhoneApplicationPage Page { get; private set; }
    }

    /// <summary>The query string, unescaped and editable.</summary>
    public class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString)
        {
            QueryString = queryString;
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    public class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool CanGoBack { get { return frame.CanGoBack; } }
        public Uri CurrentSource { get { return frame.CurrentSource; } }
        public IEnumerable<JournalEntry> BackStack { get { return frame.BackStack; } }

        public bool Navigate(Uri source) { return frame.Navigate(source); }
        public void GoBack() { frame.GoBack(); }
        public JournalEntry RemoveBackEntry() { return frame.RemoveBackEntry(); }
    }
}

namespace Microsoft.Phone.Controls
{
    [Flags]
    public enum PageOrientation
    {
        None = 0,
        Portrait = 1,
        Landscape = 2,
        PortraitUp = 5,
        PortraitDown = 9,
        LandscapeLeft = 18,
        LandscapeRight = 34
    }

    public enum SupportedPageOrientation
    {
        Portrait = 1,
        Landscape = 2,
        PortraitOrLandscape = 3
    }

    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation)
        {
            Orientation = orientation;
        }

        public PageOrientation Orientation { get; private set; }
    }

    public class PhoneApplicationPage : UserControl
    {
        private SupportedPageOrientation supportedOrientations = SupportedPageOrientation.Portrait;

        public PhoneApplicationPage()
        {
            State = new Dictionary<string, object>();
            Orientation = PageOrientation.PortraitUp;
        }

        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        public ApplicationBar ApplicationBar { get; set; }
        /// <summary>
        /// State here is a plain dictionary, usable at any time and never saved. On the phone it
        /// may be used only between OnNavigatedTo and OnNavigatedFrom, throwing otherwise, and it
        /// survives the app being tombstoned.
        /// </summary>
        public IDictionary<string, object> State { get; private set; }
        public PageOrientation Orientation { get; set; }

        /// <summary>Allowing no more the orientation shown turns the page to one allowed.</summary>
        public SupportedPageOrientation SupportedOrientations
        {
            get { return supportedOrientations; }
            set
            {
                supportedOrientations = value;
                if (IsLoaded) PhoneStandIn.Phone.ApplyOrientation(this);
            }
        }

        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        /// <summary>A page takes its orientation's size.</summary>
        public override double ActualWidth
        {
            // The size is fixed at 480 by 800, whatever the screen and whether a system tray or
            // application bar takes room, whereas the phone's page reports its laid-out size.
            get { return (Orientation & PageOrientation.Portrait) != 0 ? 480 : 800; }
        }

        public override double ActualHeight
        {
            get { return (Orientation & PageOrientation.Portrait) != 0 ? 800 : 480; }
        }

        internal bool Allows(PageOrientation orientation)
        {
            return ((int)supportedOrientations & (int)orientation & 3) != 0;
        }

        /// <summary>A page still at its markup's bare Portrait or Landscape takes the phone's exact one without a change.</summary>
        internal void Rotate(PageOrientation orientation)
        {
            if (Orientation == orientation) return;
            bool same = Orientation == (orientation & (PageOrientation.Portrait | PageOrientation.Landscape));
            Orientation = orientation;
            if (!same) OnOrientationChanged(new OrientationChangedEventArgs(orientation));
        }

        protected virtual void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            if (OrientationChanged != null) OrientationChanged(this, e);
        }

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }
        protected virtual void OnBackKeyPress(CancelEventArgs e) { }

        internal void NavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void NavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
        internal void NavigatingFrom(NavigatingCancelEventArgs e) { OnNavigatingFrom(e); }
        internal void BackKeyPress(CancelEventArgs e) { OnBackKeyPress(e); }
    }

    /// <summary>
    /// The frame: Navigate and GoBack run on the UI thread after the caller returns, as on the phone.
    /// A page URI's XAML names its class.
    /// </summary>
    public class PhoneApplicationFrame : ContentControl
    {
        private readonly List<JournalEntry> backStack = new List<JournalEntry>();

        public UriMapperBase UriMapper { get; set; }
        public Uri CurrentSource { get; private set; }

        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;

        internal PhoneApplicationPage CurrentPage
        {
            get { return Content as PhoneApplicationPage; }
        }

        public bool CanGoBack
        {
            get { return backStack.Count > 0; }
        }

        /// <summary>The most recent entry first; a copy, so it may be walked while entries are removed.</summary>
        public IEnumerable<JournalEntry> BackStack
        {
            get { return backStack.AsEnumerable().Reverse().ToList(); }
        }

        public JournalEntry RemoveBackEntry()
        {
            if (backStack.Count == 0) return null;
            var entry = backStack[backStack.Count - 1];
            backStack.RemoveAt(backStack.Count - 1);
            return entry;
        }

        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() => NavigateNow(source));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack) throw new InvalidOperationException("Cannot go back");
            Dispatcher.BeginInvoke(GoBackNow);
        }

        internal void NavigateNow(Uri source)
        {
            var old = CurrentPage;
            if (old != null)
            {
                var navigating = new NavigatingCancelEventArgs(source, NavigationMode.New, true);
                old.NavigatingFrom(navigating);
                if (navigating.Cancel) return;
            }

            Uri mapped = UriMapper != null ? UriMapper.MapUri(source) : source;
            string text = mapped.OriginalString;
            int hash = text.IndexOf('#');
            if (hash >= 0) text = text.Substring(0, hash);
            int q = text.IndexOf('?');
            string path = q < 0 ? text : text.Substring(0, q);
            PhoneApplicationPage page;
            try
            {
                page = (PhoneApplicationPage)Activator.CreateInstance(XamlLoader.ClassOf(path));
            }
            catch (Exception ex)
            {
                var failed = new NavigationFailedEventArgs(source, ex);
                if (NavigationFailed != null) NavigationFailed(this, failed);
                if (failed.Handled) return;
                throw ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            }
            page.NavigationContext = new NavigationContext(ParseQuery(q < 0 ? "" : text.Substring(q + 1)));
            page.NavigationService = new NavigationService(this);

            if (old != null)
            {
                old.NavigatedFrom(new NavigationEventArgs(page, source, NavigationMode.New));
                backStack.Add(new JournalEntry(CurrentSource, old));
            }
            Show(page, source, NavigationMode.New);
        }

        internal void GoBackNow()
        {
            var old = CurrentPage;
            var entry = backStack[backStack.Count - 1];
            var navigating = new NavigatingCancelEventArgs(entry.Source, NavigationMode.Back, true);
            old.NavigatingFrom(navigating);
            if (navigating.Cancel) return;
            backStack.RemoveAt(backStack.Count - 1);
            old.NavigatedFrom(new NavigationEventArgs(entry.Page, entry.Source, NavigationMode.Back));
            Show(entry.Page, entry.Source, NavigationMode.Back);
        }

        private void Show(PhoneApplicationPage page, Uri source, NavigationMode mode)
        {
            CurrentSource = source;
            Content = page;
            PhoneStandIn.Phone.ApplyOrientation(page);
            var e = new NavigationEventArgs(page, source, mode);
            page.NavigatedTo(e);
            if (Navigated != null) Navigated(this, e);
            page.RaiseLoaded();
        }

        private static IDictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>();
            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                result[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value);
            }
            return result;
        }
    }
}
