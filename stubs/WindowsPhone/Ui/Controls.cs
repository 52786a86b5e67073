// Stand-in of Silverlight's controls (System.Windows.Controls): the panels, text, check boxes, lists and images
// the app's pages use. They keep their state; nothing is drawn.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    /// <summary>
    /// Keeps control state without layout or drawing. Panels, content controls and items controls
    /// report the elements they hold through ChildElements and hand each new one to Adopt, which
    /// sets Parent and passes on Loaded and DataContext. A tap runs OnTap and then raises Click.
    /// Toggle buttons and selectors raise their change events, and toggles and text boxes trigger
    /// TwoWay write-back.
    /// </summary>
    public class UIElementCollection : Collection<UIElement>
    {
        private readonly FrameworkElement owner;

        internal UIElementCollection(FrameworkElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            // Silverlight throws when the element already has a parent, but this stub simply
            // re-parents it, and the old parent's collection still holds it.
            base.InsertItem(index, item);
            owner.Adopt(item as FrameworkElement);
        }

        protected override void RemoveItem(int index)
        {
            var element = this[index] as FrameworkElement;
            base.RemoveItem(index);
            if (element != null && !Contains(element)) element.Parent = null;
        }

        protected override void ClearItems()
        {
            foreach (var element in this.OfType<FrameworkElement>()) element.Parent = null;
            base.ClearItems();
        }
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; private set; }
        public Brush Background { get; set; }

        internal override IEnumerable<FrameworkElement> ChildElements
        {
            get { return Children.OfType<FrameworkElement>(); }
        }
    }

    public struct GridLength
    {
        public double Value { get; private set; }
        public bool IsAuto { get; private set; }
        public bool IsStar { get; private set; }

        public static GridLength Parse(string text)
        {
            if (text == "Auto") return new GridLength { IsAuto = true };
            if (text.EndsWith("*"))
                return new GridLength { IsStar = true, Value = text == "*" ? 1 : double.Parse(text.TrimEnd('*'), Globalization.CultureInfo.InvariantCulture) };
            return new GridLength { Value = double.Parse(text, Globalization.CultureInfo.InvariantCulture) };
        }
    }

    public class RowDefinition
    {
        public GridLength Height { get; set; }
    }

    /// <summary>
    /// Rows only: unlike Silverlight's Grid, this stub has no ColumnDefinitions, Grid.Column or
    /// spans.
    /// </summary>
    public class Grid : Panel
    {
        public Grid()
        {
            RowDefinitions = new List<RowDefinition>();
        }

        public List<RowDefinition> RowDefinitions { get; private set; }

        public static void SetRow(UIElement element, int value) { element.SetAttached("Grid.Row", value); }
        public static int GetRow(UIElement element) { return (int?)element.GetAttached("Grid.Row") ?? 0; }
    }

    public enum Orientation { Vertical, Horizontal }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    /// <summary>Children sit at their Left and Top.</summary>
    public class Canvas : Panel
    {
        public static void SetLeft(UIElement element, double value) { element.SetAttached("Canvas.Left", value); }
        public static double GetLeft(UIElement element) { return (double?)element.GetAttached("Canvas.Left") ?? 0; }
        public static void SetTop(UIElement element, double value) { element.SetAttached("Canvas.Top", value); }
        public static double GetTop(UIElement element) { return (double?)element.GetAttached("Canvas.Top") ?? 0; }
    }

    public class Control : FrameworkElement
    {
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; }
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }
        public bool IsEnabled { get; set; } = true;
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get { return content; }
            set { content = value; Adopt(value as FrameworkElement); }
        }

        internal override IEnumerable<FrameworkElement> ChildElements
        {
            get { return content is FrameworkElement ? new[] { (FrameworkElement)content } : Enumerable.Empty<FrameworkElement>(); }
        }
    }

    public class UserControl : ContentControl
    {
    }

    [ContentProperty("Text")]
    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; }
        public Brush Foreground { get; set; }
    }

    public class TextBox : Control
    {
        private string text = "";

        public string Text
        {
            get { return text; }
            set { text = value ?? ""; TargetChanged("Text"); }
        }

        public bool AcceptsReturn { get; set; }
        public TextWrapping TextWrapping { get; set; }
    }

    public class CheckBox : ToggleButton
    {
    }

    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        /// <summary>
        /// Silverlight also unchecks the other radio buttons in the same GroupName, or under the
        /// same parent, but this stub leaves them checked.
        /// </summary>
        internal override void OnTap()
        {
            IsChecked = true;
        }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    /// <summary>Items from ItemsSource (followed as it changes) or from Items; each shown through ItemTemplate.</summary>
    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        private IEnumerable itemsSource;
        private DataTemplate itemTemplate;
        private readonly List<KeyValuePair<object, FrameworkElement>> containers = new List<KeyValuePair<object, FrameworkElement>>();

        public ItemsControl()
        {
            Items = new ObservableCollection<object>();
            // While ItemsSource is set, changes to Items are ignored here, where Silverlight
            // throws. Unlike Silverlight, removing the selected item from Items never clears the
            // selection.
            Items.CollectionChanged += (s, e) => { if (itemsSource == null) Regenerate(); };
        }

        public ObservableCollection<object> Items { get; private set; }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                var old = itemsSource as INotifyCollectionChanged;
                if (old != null) old.CollectionChanged -= SourceChanged;
                itemsSource = value;
                var now = itemsSource as INotifyCollectionChanged;
                if (now != null) now.CollectionChanged += SourceChanged;
                Regenerate();
            }
        }

        public DataTemplate ItemTemplate
        {
            get { return itemTemplate; }
            set { itemTemplate = value; Regenerate(); }
        }

        internal IList<object> ItemList
        {
            get { return itemsSource != null ? itemsSource.Cast<object>().ToList() : Items.ToList(); }
        }

        /// <summary>Each item with the element that shows it.</summary>
        internal IList<KeyValuePair<object, FrameworkElement>> Containers
        {
            get { return containers; }
        }

        internal override IEnumerable<FrameworkElement> ChildElements
        {
            get { return containers.Select(c => c.Value); }
        }

        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Regenerate();
            OnItemsChanged();
        }

        internal virtual void OnItemsChanged()
        {
        }

        private void Regenerate()
        {
            foreach (var container in containers) container.Value.Parent = null;
            containers.Clear();
            foreach (var item in ItemList)
            {
                FrameworkElement element = item as FrameworkElement;
                if (element == null)
                {
                    element = itemTemplate != null ? (FrameworkElement)itemTemplate.LoadContent() : new TextBlock { Text = item == null ? "" : item.ToString() };
                    element.DataContext = item;
                }
                containers.Add(new KeyValuePair<object, FrameworkElement>(item, element));
                Adopt(element);
            }
        }
    }

    public class ListBox : Selector
    {
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>The user's tap.</summary>
        internal virtual void OnTap()
        {
        }

        internal void Tap()
        {
            OnTap();
            if (Click != null) Click(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public class ToggleButton : ButtonBase
    {
        private bool? isChecked = false;

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                TargetChanged("IsChecked");
                // A null IsChecked raises Unchecked here, whereas Silverlight raises
                // Indeterminate, which this stub lacks.
                var handler = value == true ? Checked : Unchecked;
                if (handler != null) handler(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        internal override void OnTap()
        {
            IsChecked = IsChecked != true;
        }
    }

    public class Selector : ItemsControl
    {
        private object selectedItem;

        public event SelectionChangedEventHandler SelectionChanged;

        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                if (Equals(selectedItem, value)) return;
                var old = selectedItem;
                selectedItem = value;
                RaiseSelectionChanged(old, value);
            }
        }

        public int SelectedIndex
        {
            get { return selectedItem == null ? -1 : ItemList.IndexOf(selectedItem); }
            set { SelectedItem = value >= 0 && value < ItemList.Count ? ItemList[value] : null; }
        }

        internal void RaiseSelectionChanged(object removed, object added)
        {
            if (SelectionChanged != null)
                SelectionChanged(this, new SelectionChangedEventArgs(
                    removed == null ? new object[0] : new[] { removed }, added == null ? new object[0] : new[] { added }) { OriginalSource = this });
        }

        internal override void OnItemsChanged()
        {
            if (selectedItem != null && !ItemList.Contains(selectedItem)) SelectedItem = null;
        }
    }
}
