using System;
using Windows.ApplicationModel.Store;

namespace SdkHelper
{
    /// <summary>
    /// The app's license as the store reports it: a trial until the full version is bought.
    /// </summary>
    public static class TrialExperienceHelper
    {
        public delegate void LicenseChangedEventHandler();

        /// <summary>
        /// Raised after the store reports a change of the license.
        /// </summary>
        public static event LicenseChangedEventHandler LicenseChanged;

        static TrialExperienceHelper()
        {
            CurrentApp.LicenseInformation.LicenseChanged += () =>
            {
                if (LicenseChanged != null)
                    LicenseChanged();
            };
        }

        public static bool IsFull
        {
            get
            {
                var license = CurrentApp.LicenseInformation;
                return license.IsActive && !license.IsTrial;
            }
        }

        /// <summary>
        /// Asks the store to buy the full version; a completed purchase changes the license and raises
        /// LicenseChanged, anything else leaves it as it was.
        /// </summary>
        public static async void Buy()
        {
            try
            {
                await CurrentApp.RequestAppPurchaseAsync(false);
            }
            catch (Exception)
            {
            }
        }
    }
}
