using MyBoy.Resources;

namespace MyBoy
{
	/// <summary>
	/// Provides access to string resources.
	/// </summary>
	public class LocalizedStrings
	{
        /// <summary>
        /// Static field, so every LocalizedStrings instance returns the same AppResources object.
        /// </summary>
        private static AppResources _localizedResources = new AppResources();

        public AppResources LocalizedResources { get { return _localizedResources; } }
    }
}
