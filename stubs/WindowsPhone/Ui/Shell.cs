// Stand-in of the phone shell (Microsoft.Phone.Shell): the application bar, system tray, tiles and the
// application's lifetime service; kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Markup;

namespace Microsoft.Phone.Shell
{
    [ContentProperty("Buttons")]
    public class ApplicationBar
    {
        public ApplicationBar()
        {
            Buttons = new ArrayList();
            MenuItems = new ArrayList();
            IsVisible = true;
            IsMenuEnabled = true;
            Opacity = 1;
        }

        public bool IsVisible { get; set; }
        public bool IsMenuEnabled { get; set; }
        public double Opacity { get; set; }
        public IList Buttons { get; private set; }
        public IList MenuItems { get; private set; }
    }

    public class ApplicationBarMenuItem
    {
        public ApplicationBarMenuItem()
        {
            IsEnabled = true;
        }

        public string Text { get; set; }
        public bool IsEnabled { get; set; }
        public event EventHandler Click;

        internal void Tap()
        {
            if (Click != null) Click(this, EventArgs.Empty);
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public Uri IconUri { get; set; }
    }

    public class ProgressIndicator
    {
        public bool IsVisible { get; set; }
        public bool IsIndeterminate { get; set; }
        public string Text { get; set; }
        public double Value { get; set; }
    }

    /// <summary>Per page; the static properties act on the page shown.</summary>
    public static class SystemTray
    {
        public static void SetIsVisible(DependencyObject element, bool value) { element.SetAttached("SystemTray.IsVisible", value); }
        public static bool GetIsVisible(DependencyObject element) { return (bool?)element.GetAttached("SystemTray.IsVisible") ?? false; }
        public static void SetProgressIndicator(DependencyObject element, ProgressIndicator value) { element.SetAttached("SystemTray.ProgressIndicator", value); }
        public static ProgressIndicator GetProgressIndicator(DependencyObject element) { return (ProgressIndicator)element.GetAttached("SystemTray.ProgressIndicator"); }

        public static bool IsVisible
        {
            get { return GetIsVisible(PhoneStandIn.Phone.Page); }
            set { SetIsVisible(PhoneStandIn.Phone.Page, value); }
        }

        public static ProgressIndicator ProgressIndicator
        {
            get { return GetProgressIndicator(PhoneStandIn.Phone.Page); }
            set { SetProgressIndicator(PhoneStandIn.Phone.Page, value); }
        }
    }

    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class FlipTileData : ShellTileData
    {
        public Uri BackgroundImage { get; set; }
        public Uri SmallBackgroundImage { get; set; }
        public Uri WideBackgroundImage { get; set; }
    }

    /// <summary>The start screen's tiles of the app, in memory: the app's own first.</summary>
    public class ShellTile
    {
        private static readonly List<ShellTile> tiles = new List<ShellTile>();

        private ShellTile(Uri navigationUri, ShellTileData data)
        {
            NavigationUri = navigationUri;
            Data = data;
        }

        public Uri NavigationUri { get; private set; }
        internal ShellTileData Data { get; private set; }

        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { return new[] { new ShellTile(new Uri("/", UriKind.Relative), null) }.Concat(tiles).ToList(); }
        }

        /// <summary>
        /// The stub ignores supportsWideTile and only stores initialData; on the phone this flag
        /// decides whether the tile can be resized to wide.
        /// </summary>
        public static void Create(Uri navigationUri, ShellTileData initialData, bool supportsWideTile)
        {
            if (tiles.Any(t => t.NavigationUri.Equals(navigationUri)))
                throw new InvalidOperationException("Tiles can only be created once for the same URI");
            tiles.Add(new ShellTile(navigationUri, initialData));
        }

        public void Delete()
        {
            tiles.Remove(this);
        }

        internal static void Reset()
        {
            tiles.Clear();
        }
    }

    public enum IdleDetectionMode { Enabled, Disabled }

    public class LaunchingEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }

    public class ActivatedEventArgs : EventArgs
    {
        public ActivatedEventArgs(bool isApplicationInstancePreserved) { IsApplicationInstancePreserved = isApplicationInstancePreserved; }
        public bool IsApplicationInstancePreserved { get; private set; }
    }

    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        internal void RaiseLaunching() { if (Launching != null) Launching(this, new LaunchingEventArgs()); }
        internal void RaiseClosing() { if (Closing != null) Closing(this, new ClosingEventArgs()); }
        /// <summary>
        /// IsApplicationInstancePreserved is always true here, so every activation looks like a
        /// return from dormancy; on the phone it is false after the app was tombstoned.
        /// </summary>
        internal void RaiseActivated() { if (Activated != null) Activated(this, new ActivatedEventArgs(true)); }
        internal void RaiseDeactivated() { if (Deactivated != null) Deactivated(this, new DeactivatedEventArgs()); }
    }
}

namespace Microsoft.Phone.Tasks
{
    /// <summary>The store's review page: the stand-in records that it was shown.</summary>
    public class MarketplaceReviewTask
    {
        public void Show()
        {
            PhoneStandIn.Phone.Print("[store] review page shown");
            PhoneStandIn.Phone.ReviewsShown++;
        }
    }
}

namespace Microsoft.Phone.Info
{
    /// <summary>The stand-in phone knows no physical resolution.</summary>
    public static class DeviceExtendedProperties
    {
        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            // Every name gives false here, while the phone answers known names such as DeviceName.
            propertyValue = null;
            return false;
        }
    }
}

namespace Microsoft.Devices
{
    /// <summary>The camera button: a device, so the host raises its events.</summary>
    public static class CameraButtons
    {
        public static event EventHandler ShutterKeyPressed;
        public static event EventHandler ShutterKeyHalfPressed;
        public static event EventHandler ShutterKeyReleased;

        internal static void Raise(PhoneStandIn.CameraButtonAction action)
        {
            var handler = action == PhoneStandIn.CameraButtonAction.HalfPress ? ShutterKeyHalfPressed
                : action == PhoneStandIn.CameraButtonAction.Press ? ShutterKeyPressed : ShutterKeyReleased;
            if (handler != null) handler(null, EventArgs.Empty);
        }
    }
}

namespace Microsoft.AdMediator.WindowsPhone8
{
    /// <summary>The ad control: shows no ads; it keeps whether it is running.</summary>
    public class AdMediatorControl : FrameworkElement
    {
        public AdMediatorControl()
        {
            IsRunning = true;
        }

        public string Id { get; set; }
        public bool IsRunning { get; private set; }

        public void Disable() { IsRunning = false; }
        public void Resume() { IsRunning = true; }
    }
}

namespace Windows.ApplicationModel.Store
{
    public delegate void LicenseChangedEventHandler();

    /// <summary>The license is a trial; only a test's own call makes it full.</summary>
    public class LicenseInformation
    {
        internal LicenseInformation()
        {
            IsActive = true;
            IsTrial = true;
        }

        public bool IsActive { get; private set; }
        public bool IsTrial { get; private set; }

        public event LicenseChangedEventHandler LicenseChanged;

        internal void Set(bool trial)
        {
            if (IsTrial == trial) return;
            IsTrial = trial;
            if (LicenseChanged != null) LicenseChanged();
        }
    }

    /// <summary>The store: a purchase answers unpaid and leaves the license as it is.</summary>
    public static class CurrentApp
    {
        private static readonly LicenseInformation license = new LicenseInformation();

        public static LicenseInformation LicenseInformation
        {
            get { return license; }
        }

        /// <summary>
        /// includeReceipt is ignored and an empty string comes back with no purchase UI; the store
        /// shows its purchase dialog and returns a receipt when one is asked for.
        /// </summary>
        public static async global::System.Threading.Tasks.Task<string> RequestAppPurchaseAsync(bool includeReceipt)
        {
            PhoneStandIn.Phone.Print("[store] purchase asked: not paid");
            return "";
        }

        /// <summary>For the tests alone.</summary>
        internal static void MakeFullForTest()
        {
            license.Set(false);
        }

        internal static void Reset()
        {
            license.Set(true);
        }
    }
}

namespace Windows.Graphics.Display
{
    public static class DisplayProperties
    {
        /// <summary>
        /// Fixed at 96 here; the real property reports the device's logical DPI.
        /// </summary>
        public static float LogicalDpi { get { return 96; } }
    }
}

namespace Windows.System.Threading
{
    /// <summary>
    /// Empty here; the real class makes timers through its static CreateTimer and
    /// CreatePeriodicTimer methods.
    /// </summary>
    public static class ThreadPoolTimer
    {
    }
}
