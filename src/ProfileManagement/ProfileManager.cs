using SimTargetManagement.Core;

namespace ProfileManagement.Core
{
    /// <summary>
    /// Where the device profiles live.
    /// </summary>
    public class ProfileManager
    {
        private static string _profileLibraryDirectory = Settings.GetProfilesDefaultDirectory();

        /// <summary>
        ///     Get/Set the profile library folder.
        /// </summary>
        public static string ProfileLibraryDirectory
        {
            get { return _profileLibraryDirectory; }
            set { _profileLibraryDirectory = value; }
        }
    }
}
