// Stand-in of the phone SDK's controls and the phone toolkit (Microsoft.Phone.Controls): Pivot,
// LongListSelector, CustomMessageBox, ListPicker, ContextMenu and the Direct3D background grid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// These controls keep state only, drawing nothing: selection, headers and attached values are
    /// stored. A CustomMessageBox sits in the host's dialog list from Show until Close removes it,
    /// after any Dismissing handler has had its chance to cancel.
    /// </summary>
    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    /// <summary>Raises SelectionChanged when SelectedIndex changes and, once its page is loaded, for the item it shows.</summary>
    public class Pivot : ItemsControl
    {
        private int selectedIndex;

        public object Title { get; set; }

        public event SelectionChangedEventHandler SelectionChanged;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (selectedIndex == value) return;
                var old = SelectedItem;
                selectedIndex = value;
                if (IsLoaded) RaiseSelectionChanged(old);
            }
        }

        public object SelectedItem
        {
            get
            {
                var items = ItemList;
                return selectedIndex >= 0 && selectedIndex < items.Count ? items[selectedIndex] : null;
            }
        }

        internal override void OnLoaded()
        {
            RaiseSelectionChanged(null);
        }

        private void RaiseSelectionChanged(object old)
        {
            var added = SelectedItem;
            if (SelectionChanged != null)
                SelectionChanged(this, new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, added == null ? new object[0] : new[] { added }) { OriginalSource = this });
        }
    }

    public class LongListSelector : Selector
    {
    }

    /// <summary>Selects its first item until told otherwise, as the toolkit's does.</summary>
    public class ListPicker : Selector
    {
        public object Header { get; set; }

        public ListPicker()
        {
            Items.CollectionChanged += (s, e) => SelectFirst();
        }

        internal override void OnItemsChanged()
        {
            base.OnItemsChanged();
            SelectFirst();
        }

        private void SelectFirst()
        {
            if (SelectedItem == null && ItemList.Count > 0) SelectedIndex = 0;
        }
    }

    public class MenuItem : ButtonBase
    {
        public object Header { get; set; }
    }

    [ContentProperty("Items")]
    public class ContextMenu : ItemsControl
    {
    }

    public static class ContextMenuService
    {
        public static void SetContextMenu(DependencyObject element, ContextMenu value)
        {
            element.SetAttached("ContextMenuService.ContextMenu", value);
            // The menu's items take the element's DataContext.
            value.Parent = element;
            value.DataContextChanged();
        }

        public static ContextMenu GetContextMenu(DependencyObject element)
        {
            return (ContextMenu)element.GetAttached("ContextMenuService.ContextMenu");
        }
    }

    public static class TiltEffect
    {
        public static void SetIsTiltEnabled(DependencyObject element, bool value)
        {
            element.SetAttached("TiltEffect.IsTiltEnabled", value);
        }
    }

    public enum CustomMessageBoxResult { LeftButton, RightButton, None }

    public class DismissedEventArgs : EventArgs
    {
        public DismissedEventArgs(CustomMessageBoxResult result) { Result = result; }
        public CustomMessageBoxResult Result { get; private set; }
    }

    public class DismissingEventArgs : System.ComponentModel.CancelEventArgs
    {
        public DismissingEventArgs(CustomMessageBoxResult result) { Result = result; }
        public CustomMessageBoxResult Result { get; private set; }
    }

    /// <summary>
    /// Shown until the phone's user presses a button (the host's Answer) or code calls Dismiss(), which gives
    /// None. Dismissing can cancel.
    /// </summary>
    public class CustomMessageBox : ContentControl
    {
        public CustomMessageBox()
        {
            IsLeftButtonEnabled = true;
            IsRightButtonEnabled = true;
        }

        public string Caption { get; set; }
        public string Message { get; set; }
        public object LeftButtonContent { get; set; }
        public object RightButtonContent { get; set; }
        public bool IsLeftButtonEnabled { get; set; }
        public bool IsRightButtonEnabled { get; set; }

        public event EventHandler<DismissingEventArgs> Dismissing;
        public event EventHandler<DismissedEventArgs> Dismissed;

        public void Show()
        {
            PhoneStandIn.Phone.ShowDialog(this);
        }

        public void Dismiss()
        {
            Close(CustomMessageBoxResult.None);
        }

        /// <summary>Closes with the result unless Dismissing cancels; true when closed.</summary>
        internal bool Close(CustomMessageBoxResult result)
        {
            if (!PhoneStandIn.Phone.Dialogs.Contains(this)) return false;
            var dismissing = new DismissingEventArgs(result);
            if (Dismissing != null) Dismissing(this, dismissing);
            if (dismissing.Cancel) return false;
            PhoneStandIn.Phone.Dialogs.Remove(this);
            if (Dismissed != null) Dismissed(this, new DismissedEventArgs(result));
            return true;
        }
    }

    /// <summary>The Direct3D surface behind the page: it keeps what it is given and draws nothing.</summary>
    public class DrawingSurfaceBackgroundGrid : Grid
    {
        internal object ContentProvider { get; private set; }
        internal object ManipulationHandler { get; private set; }

        public void SetBackgroundContentProvider(object contentProvider)
        {
            ContentProvider = contentProvider;
        }

        public void SetBackgroundManipulationHandler(object manipulationHandler)
        {
            ManipulationHandler = manipulationHandler;
        }
    }
}
