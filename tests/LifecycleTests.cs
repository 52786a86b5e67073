/*
 * Checks app-wide behaviour outside the emulator: the about and review menu items, the trial's ads
 * and buy button, the game controller's life across suspend and close, and how unhandled UI-thread
 * exceptions are treated. Each test starts the app with Launch and reads state through Phone.Get.
 * Exceptions are raised with Dispatcher.BeginInvoke, and the test then checks whether the app kept
 * running or recorded the exception in Phone.Crash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AdMediator.WindowsPhone8;
using Microsoft.Phone.Shell;
using Moga.Windows.Phone;
using PhoneStandIn;
using Windows.ApplicationModel.Store;
using Xunit;

namespace MyBoy.Tests
{
    public class LifecycleTests : PhoneTest
    {
        [Fact]
        public void AboutShowsTheManifestsVersion()
        {
            Launch();
            Phone.TapMenuItem("about");

            var manifest = XElement.Load(Path.Combine(AppContext.BaseDirectory, "WMAppManifest.xml"));
            Assert.IsType<AboutPage>(Phone.Page);
            // The version shown must equal the App element's Version attribute in the
            // WMAppManifest.xml copied beside the tests.
            Assert.Equal((string)manifest.Element("App").Attribute("Version"),
                Phone.Get(() => ((TextBlock)Phone.Page.FindName("Version")).Text));
        }

        [Fact]
        public void ReviewShowsTheStoresReviewTask()
        {
            Launch();
            Phone.TapMenuItem("review");

            // One tap shows the store's review task once.
            Assert.Equal(1, Phone.ReviewsShown);
        }

        private static bool AdsShown()
        {
            return Phone.Get(() =>
            {
                var ads = (AdMediatorControl)Phone.Page.FindName("AdMediator");
                // Ads count as shown only when the control is both visible and running.
                return ads.Visibility == Visibility.Visible && ads.IsRunning;
            });
        }

        private static List<string> Buttons()
        {
            return Phone.Get(() => Phone.Page.ApplicationBar.Buttons.Cast<ApplicationBarIconButton>().Select(b => b.Text).ToList());
        }

        [Fact]
        public void TrialShowsAdsAndABuyButtonUntilTheLicenseIsFull()
        {
            Launch();
            Assert.True(AdsShown());
            Assert.Contains("buy", Buttons());

            // the store answers unpaid: still a trial
            Phone.TapButton("buy");
            Assert.True(AdsShown());
            Assert.Contains("buy", Buttons());

            // Switching to the full license updates the open page at once: ads stop and the buy
            // button goes, without a new launch.
            Phone.Get(() => { CurrentApp.MakeFullForTest(); return 0; });
            Assert.False(AdsShown());
            Assert.DoesNotContain("buy", Buttons());
        }

        [Fact]
        public void TheControllerIsSuspendedWhileAwayAndClosedWithTheAppWhichStopsListeningToSettings()
        {
            Launch();
            var app = (App)Phone.App;
            Phone.Get(() => AppSettings.Instance.UseMogaController = true);
            // Turning the setting on creates the controller, kept here to check after the app
            // drops it.
            var controller = app.MogaController;

            Phone.SendAway();
            Assert.Equal(ControllerManager.ControllerState.Suspended, controller.State);
            Phone.ComeBack();
            Assert.Equal(ControllerManager.ControllerState.Connected, controller.State);

            Phone.Close();
            Assert.Equal(ControllerManager.ControllerState.Closed, controller.State);
            // Closing the app closes the controller and clears the app's reference.
            Assert.Null(app.MogaController);
            AppSettings.Instance.UseMogaController = false;
            AppSettings.Instance.UseMogaController = true;
            // Toggling the setting after close creates no controller, so the app no longer reacts
            // to setting changes.
            Assert.Null(app.MogaController);
        }

        private static void RaiseOnUiThread(Exception ex)
        {
            // The throw runs in work queued on the page's dispatcher, not in the test's call, so
            // it reaches the app as an unhandled UI-thread exception.
            Phone.Get(() => { Phone.Page.Dispatcher.BeginInvoke(() => { throw ex; }); return 0; });
        }

        [Fact]
        public void AdComponentsExceptionsAreMarkedHandledAndAnyOtherEndsTheApp()
        {
            Launch();
            // Mixes exception types with messages naming ad components, in different letter cases
            // for the same name.
            var handled = new Exception[]
            {
                new XmlException("Inneractive ad failed"), new NullReferenceException("in inneractive"),
                new NullReferenceException("Soma"),
                new IOException("Google ads"), new NullReferenceException("google"),
                new ObjectDisposedException("MobFox"),
                new NullReferenceException("Microsoft.Advertising"), new XamlParseException("microsoft.advertising.mobile")
            };
            foreach (var ex in handled)
            {
                RaiseOnUiThread(ex);
                Assert.True(Phone.IsRunning, ex.ToString());
            }

            // a name its rule knows with a type it does not take, and no name at all
            foreach (var ex in new Exception[] { new XmlException("Soma"), new NullReferenceException("in the game") })
            {
                // Each case relaunches, because the previous one ended the app.
                Launch();
                RaiseOnUiThread(ex);
                Assert.False(Phone.IsRunning);
                // The app ends and Phone.Crash holds the very exception thrown.
                Assert.Same(ex, Phone.Crash);
            }
        }
    }
}
