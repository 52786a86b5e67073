// Stand-in of Silverlight for Windows Phone: the base classes of the UI (System.Windows).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    public class DependencyObject
    {
        private readonly Dictionary<string, object> attached = new Dictionary<string, object>();

        public Dispatcher Dispatcher
        {
            get { return Dispatcher.Current; }
        }

        internal object GetAttached(string key)
        {
            object value;
            return attached.TryGetValue(key, out value) ? value : null;
        }

        internal void SetAttached(string key, object value)
        {
            attached[key] = value;
        }
    }

    public enum Visibility { Visible, Collapsed }
    public enum TextWrapping { NoWrap, Wrap }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class UIElement : DependencyObject
    {
        public UIElement()
        {
            IsHitTestVisible = true;
            Opacity = 1;
        }

        public Visibility Visibility { get; set; }
        public bool IsHitTestVisible { get; set; }
        public double Opacity { get; set; }

        public event Input.MouseButtonEventHandler MouseLeftButtonDown;
        public event Input.MouseButtonEventHandler MouseLeftButtonUp;

        internal void RaiseMouse(bool down, Input.MouseButtonEventArgs e)
        {
            var handler = down ? MouseLeftButtonDown : MouseLeftButtonUp;
            if (handler != null) handler(this, e);
        }
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;
        private bool hasDataContext;
        private readonly List<BindingExpression> bindings = new List<BindingExpression>();

        public FrameworkElement()
        {
            Width = double.NaN;
            Height = double.NaN;
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;
            Resources = new ResourceDictionary();
        }

        public string Name { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double MinHeight { get; set; }
        public double MaxWidth { get; set; }
        public double MaxHeight { get; set; }
        public Thickness Margin { get; set; }
        public Style Style { get; set; }
        public ResourceDictionary Resources { get; set; }
        public DependencyObject Parent { get; internal set; }

        public event RoutedEventHandler Loaded;

        internal bool IsLoaded { get; private set; }

        /// <summary>A name scope of its own: a page's markup or a template's content.</summary>
        internal Dictionary<string, object> NameScope { get; set; }

        /// <summary>With no Width, an element takes its parent's size.</summary>
        public virtual double ActualWidth
        {
            get
            {
                if (!double.IsNaN(Width)) return Width;
                var parent = Parent as FrameworkElement;
                return parent != null ? parent.ActualWidth : 0;
            }
        }

        public virtual double ActualHeight
        {
            get
            {
                if (!double.IsNaN(Height)) return Height;
                var parent = Parent as FrameworkElement;
                return parent != null ? parent.ActualHeight : 0;
            }
        }

        public object DataContext
        {
            get
            {
                if (hasDataContext) return dataContext;
                var parent = Parent as FrameworkElement;
                return parent != null ? parent.DataContext : null;
            }
            set
            {
                dataContext = value;
                hasDataContext = true;
                DataContextChanged();
            }
        }

        /// <summary>The elements this one holds: its content, children, generated items.</summary>
        internal virtual IEnumerable<FrameworkElement> ChildElements
        {
            get { return Enumerable.Empty<FrameworkElement>(); }
        }

        internal void AddBinding(BindingExpression binding)
        {
            bindings.Add(binding);
            binding.Update();
        }

        internal void DataContextChanged()
        {
            foreach (var binding in bindings)
                binding.Update();
            foreach (var child in ChildElements.ToList())
                child.DataContextChanged();
        }

        /// <summary>Called by a property that the user changes (a check box's IsChecked), for TwoWay bindings.</summary>
        internal void TargetChanged(string property)
        {
            foreach (var binding in bindings)
                binding.WriteBack(property);
        }

        internal void Adopt(FrameworkElement child)
        {
            if (child == null) return;
            child.Parent = this;
            if (IsLoaded) child.RaiseLoaded();
            child.DataContextChanged();
        }

        internal void RaiseLoaded()
        {
            if (IsLoaded) return;
            IsLoaded = true;
            if (Loaded != null) Loaded(this, new RoutedEventArgs { OriginalSource = this });
            OnLoaded();
            foreach (var child in ChildElements.ToList())
                child.RaiseLoaded();
        }

        internal virtual void OnLoaded()
        {
        }

        public object FindName(string name)
        {
            FrameworkElement scope = this;
            while (scope.NameScope == null && scope.Parent is FrameworkElement)
                scope = (FrameworkElement)scope.Parent;
            object found;
            if (scope.NameScope != null && scope.NameScope.TryGetValue(name, out found))
                return found;
            // Elements added from code are found by their Name too.
            return FindInTree(scope, name);
        }

        private static FrameworkElement FindInTree(FrameworkElement element, string name)
        {
            foreach (var child in element.ChildElements)
            {
                if (child.NameScope != null) continue;
                if (child.Name == name) return child;
                var found = FindInTree(child, name);
                if (found != null) return found;
            }
            return null;
        }

        internal object FindResource(string key)
        {
            for (DependencyObject e = this; e != null; e = (e as FrameworkElement) != null ? ((FrameworkElement)e).Parent : null)
            {
                var fe = e as FrameworkElement;
                if (fe != null && fe.Resources.Contains(key)) return fe.Resources[key];
            }
            var app = Application.Current;
            return app != null && app.Resources.Contains(key) ? app.Resources[key] : null;
        }
    }

    public struct Thickness
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        public static Thickness Parse(string text)
        {
            var v = text.Split(',').Select(s => double.Parse(s.Trim(), Globalization.CultureInfo.InvariantCulture)).ToArray();
            if (v.Length == 1) return new Thickness(v[0]);
            if (v.Length == 2) return new Thickness(v[0], v[1], v[0], v[1]);
            return new Thickness(v[0], v[1], v[2], v[3]);
        }
    }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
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

    /// <summary>
    /// Empty: this stub has no Setters or TargetType, so a Style set on an element changes none of
    /// its properties, unlike Silverlight.
    /// </summary>
    public class Style
    {
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        public bool Contains(object key)
        {
            return ContainsKey(key);
        }
    }

    /// <summary>Markup kept as it is; LoadContent builds a fresh tree from it each time.</summary>
    public class DataTemplate
    {
        internal Func<FrameworkElement> Build { get; set; }

        public DependencyObject LoadContent()
        {
            return Build();
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    [ContentProperty("ApplicationLifetimeObjects")]
    public class Application
    {
        public Application()
        {
            Current = this;
            Resources = new ResourceDictionary();
            ApplicationLifetimeObjects = new List<object>();
            Host = new SilverlightHost();
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; set; }
        public IList ApplicationLifetimeObjects { get; private set; }
        public SilverlightHost Host { get; private set; }
        public UIElement RootVisual { get; set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>Ends the app at once, as on the phone: no Closing event.</summary>
        public void Terminate()
        {
            PhoneStandIn.Phone.End(null);
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.LoadComponent(component, resourceLocator);
        }

        /// <summary>Raises UnhandledException; true when a handler marked it handled.</summary>
        internal bool RaiseUnhandledException(Exception ex)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(ex, false);
            if (UnhandledException != null) UnhandledException(this, args);
            return args.Handled;
        }
    }

    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None, OK, Cancel, Yes, No }

    /// <summary>Prints caption and text and waits for the phone's user: the host's answer given ahead, else OK.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return PhoneStandIn.Phone.ShowMessageBox(messageBoxText, caption, button);
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public SilverlightHost()
        {
            Content = new Content();
            Settings = new Settings();
        }

        public Content Content { get; private set; }
        public Settings Settings { get; private set; }
    }

    /// <summary>The screen: 480 x 800 at scale 100, always given in portrait.</summary>
    public class Content
    {
        public double ActualWidth { get { return 480; } }
        public double ActualHeight { get { return 800; } }
        public int ScaleFactor { get { return 100; } }
    }

    public class Settings
    {
        /// <summary>
        /// Only stored: unlike on the phone, no frame rate counter appears.
        /// </summary>
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
        public XamlParseException(string message, Exception inner) : base(message, inner) { }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public IO.Stream Stream { get; set; }
    }
}

namespace System.Windows.Documents
{
    public class Run
    {
        public string Text { get; set; }
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>
    /// Empty: Silverlight's Storyboard has Children, Begin and Stop, but this stub has none of
    /// them, so nothing animates.
    /// </summary>
    public class Storyboard
    {
    }
}
