using Microsoft.AdMediator.WindowsPhone8;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using MyBoy.Resources;
using System;
using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;
using Moga.Windows.Phone;
using System.IO;
using System.Xml;

namespace MyBoy
{
    public partial class App : Application
    {
        /// <summary>
        /// Provides easy access to the root frame of the Phone Application.
        /// </summary>
        /// <returns>The root frame of the Phone Application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }
        public ControllerManager MogaController;

        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            // Global handler for uncaught exceptions.
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();
            // The controller is created only when the setting is on; otherwise MogaController
            // stays null and every lifetime handler must null-check it.
            if (appSettings.UseMogaController)
            {
                MogaController = new ControllerManager();
                MogaController.Connect();
            }
            // Subscribed after the initial connect so later changes to the setting toggle the
            // controller while the app runs; removed again on closing.
            appSettings.SettingChanged += OnSettingChanged;

            // Show graphics profiling information while debugging.
            if (Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Application.Current.Host.Settings.EnableFrameRateCounter = true;

                // Prevent the screen from turning off while under the debugger by disabling
                // the application's idle detection.
                // Caution:- Use this under debug mode only. Application that disables user idle detection will continue to run
                // and consume battery power when the user is not using the phone.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
        }

        AppSettings appSettings = AppSettings.Instance;
        void OnSettingChanged(String key)
        {
            // Only the controller setting matters here; other keys are ignored.
            if (key == AppSettings.KEY_USE_MOGA_CONTROLLER)
            {
                // Turning the setting on replaces MogaController with a new connected instance
                // without closing any existing one.
                if (appSettings.UseMogaController)
                {
                    MogaController = new ControllerManager();
                    MogaController.Connect();
                }
                else if (MogaController != null)
                {
                    MogaController.Close();
                    MogaController = null;
                }
            }
        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // Null when the setting is off or after closing.
            if (MogaController != null)
                MogaController.Resuming();
            
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // Memory is shrunk before the controller is suspended on every move to the background.
            EmulatorPage.ShrinkMemory();
            
            if (MogaController != null)
                MogaController.Suspending();
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            // Closing releases the controller and unsubscribes from settings so no handler runs
            // against a closed instance.
            if (MogaController != null)
            {
                MogaController.Close();
                MogaController = null;
            }
            appSettings.SettingChanged -= OnSettingChanged;
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (e != null)
            {
                var ex = e.ExceptionObject;

                // Unhandled exceptions whose text names a known ad component are marked handled so
                // the app keeps running; each rule matches only the listed exception types plus
                // that name, compared in upper case.
                if (((ex is XmlException) || (ex is NullReferenceException)) 
                    && ex.ToString().ToUpper().Contains("INNERACTIVE"))
                {
                    e.Handled = true;
                    return;
                }

                if ((ex is NullReferenceException)
                    && ex.ToString().ToUpper().Contains("SOMA"))
                {
                    e.Handled = true;
                    return;
                }

                if (((ex is System.IO.IOException) || (ex is NullReferenceException))
                    && ex.ToString().ToUpper().Contains("GOOGLE"))
                {
                    e.Handled = true;
                    return;
                }

                if ((ex is ObjectDisposedException)
                    && ex.ToString().ToUpper().Contains("MOBFOX"))
                {
                    e.Handled = true;
                    return;
                }

                if (((ex is NullReferenceException) || (ex is System.Windows.Markup.XamlParseException))
                    && ex.ToString().ToUpper().Contains("MICROSOFT.ADVERTISING"))
                {
                    e.Handled = true;
                    return;
                }
            }

            // Reached for every exception no rule above swallowed; with no debugger attached it
            // stays unhandled.
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            // Guards against building a second frame if this method is called again.
            if (phoneApplicationInitialized)
                return;

            // Create the frame and set it as RootVisual.
            RootFrame = new PhoneApplicationFrame();
            RootVisual = RootFrame;

            // Handle navigation failures
            RootFrame.UriMapper = new GBAUriMapper();
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;
            // Watches every navigation so a reset can be followed by a back stack cleanup.
            RootFrame.Navigated += CheckForResetNavigation;

            // Ensure we don't initialize again
            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        private void CheckForResetNavigation(object sender, NavigationEventArgs e)
        {
            // If the app has received a 'reset' navigation, then we need to check
            // on the next navigation to see if the page stack should be reset
            if (e.NavigationMode == NavigationMode.Reset)
                RootFrame.Navigated += ClearBackStackAfterReset;
        }

        /// <summary>
        /// Attached for a single navigation after a reset and removes itself first, so it runs once
        /// per reset.
        /// </summary>
        private void ClearBackStackAfterReset(object sender, NavigationEventArgs e)
        {
            // Unregister the event so it doesn't get called again
            RootFrame.Navigated -= ClearBackStackAfterReset;

            // Only clear the stack for 'new' (forward) navigations
            if (e.NavigationMode != NavigationMode.New)
                return;

            // For UI consistency, clear the entire page stack
            while (RootFrame.RemoveBackEntry() != null)
            {
                // RemoveBackEntry returns null once the stack is empty, which ends the loop.
                ; // do nothing
            }
        }

        public static CustomMessageBox CreateBuyFullDialog()
        {
            return CreateBuyFullDialog(AppResources.BuyFullText);
        }


        /// <summary>
        /// Builds a prompt to buy the full version; the caller shows it.
        /// </summary>
        public static CustomMessageBox CreateBuyFullDialog(String message)
        {
            CustomMessageBox messageBox = new CustomMessageBox()
            {
                Caption = "Feature locked",
                Message = message,
                LeftButtonContent = "buy",
                RightButtonContent = "cancel"
            };

            messageBox.Dismissed += (s, e) =>
            {
                // Only the left "buy" button starts the purchase; cancel or any other dismissal
                // does nothing.
                switch (e.Result)
                {
                    case CustomMessageBoxResult.LeftButton:
                        SdkHelper.TrialExperienceHelper.Buy();
                        break;
                    default:
                        break;
                }
            };

            return messageBox;
        }
        #endregion
    }
}
