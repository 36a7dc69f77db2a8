/*
 * Builds a throwaway on-disk repository for the tests. The constructor makes a uniquely named root
 * under the temp folder, lays down one platform and points the three static library folder
 * settings at it, so each test that builds one works in its own folders. AddPlatform adds more
 * platform folders, Profile rewrites the single phone.xml profile and opens it, and Create makes a
 * target from that profile. Dispose removes the whole root. The assembly attribute turns off
 * parallel test runs because those folder settings are shared static state.
 */
using System;
using System.IO;
using PlatformManagement.Core;
using ProfileManagement.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SimTargetManagement.Core.Tests
{
    /// <summary>
    /// A repository in a temp folder, set as the library's platforms, profiles and targets
    /// folders: platform "Phone 1.0" (platform.xml, sim.dll, system/config.txt) and a profile for it.
    /// </summary>
    sealed class Repository : IDisposable
    {
        public readonly string Root;
        public readonly string Platforms;
        public readonly string Profiles;
        public readonly string Targets;

        public Repository()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each instance gets its own
            // root folder.
            Root = Path.Combine(Path.GetTempPath(), "stm-" + Guid.NewGuid().ToString("N"));
            Platforms = Path.Combine(Root, "Platforms");
            Profiles = Path.Combine(Root, "Profiles");
            Targets = Path.Combine(Root, "Targets");
            // Platforms is not created here: AddPlatform's CreateDirectory of the nested system
            // folder creates it along with its parents.
            Directory.CreateDirectory(Profiles);
            Directory.CreateDirectory(Targets);
            AddPlatform("Phone", "Phone 1.0");
            // These settings are set only after the platform exists, and on every construction, so
            // they name the most recently built repository.
            PlatformManager.PlatformsDirectory = Platforms;
            ProfileManager.ProfileLibraryDirectory = Profiles;
            SimTargetManager.TargetsDirectory = Targets;
        }

        public void AddPlatform(string folder, string name)
        {
            string directory = Path.Combine(Platforms, folder);
            Directory.CreateDirectory(Path.Combine(directory, "system"));
            File.WriteAllText(Path.Combine(directory, "platform.xml"),
                string.Format("<Platform Name=\"{0}\" Version=\"1.0\" Revision=\"7\" />", name));
            File.WriteAllText(Path.Combine(directory, "sim.dll"), "binary");
            File.WriteAllText(Path.Combine(directory, "system", "config.txt"), "config");
        }

        public DeviceProfile Profile(string platformName = "Phone 1.0", string file = "system/config.txt")
        {
            // The file name never changes, so each call overwrites the profile written by the
            // previous call before opening it.
            string path = Path.Combine(Profiles, "phone.xml");
            File.WriteAllText(path, string.Format(
                "<DeviceProfile><Platform>{0}</Platform><TargetDll>sim.dll</TargetDll><File>{1}</File><Screen>240x320</Screen></DeviceProfile>",
                platformName, file));
            return DeviceProfile.Open(path);
        }

        public SimTarget Create(string name)
        {
            return SimTargetManager.CreateTarget(Profile(), name);
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
