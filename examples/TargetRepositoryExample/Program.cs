/*
 * Command-line example that points the platform, profile and target folders under the program's
 * own folder, then either deletes the named target or creates one from ExamplePhone.xml, lists
 * every target with its platform references and looks the new one up by name. It returns 0 on
 * success. It returns 2 for a missing name, an unknown target to delete or any
 * ApplicationException. Exceptions of other types leave Main.
 */
using System;
using System.IO;
using System.Linq;
using PlatformManagement.Core;
using ProfileManagement.Core;
using SimTargetManagement.Core;

namespace TargetRepositoryExample
{
    /// <summary>
    /// Creates a target from the sample profile, lists the repository and finds the target again;
    /// with --delete after the name, deletes that target instead.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: TargetRepositoryExample <target name> [--delete]");
                return 2;
            }
            string name = args[0];

            // The three folders are assigned after LoadSettings, so the values set here are the
            // ones used by the calls below.
            SimTargetManager.LoadSettings();
            string output = AppDomain.CurrentDomain.BaseDirectory;
            PlatformManager.PlatformsDirectory = Path.Combine(output, "data", "Platforms");
            ProfileManager.ProfileLibraryDirectory = Path.Combine(output, "data", "Profiles");
            SimTargetManager.TargetsDirectory = Path.Combine(output, "Targets");

            try
            {
                // Only an exact second argument "--delete" selects deletion; any other extra
                // argument is ignored and a target is created.
                if (args.Length > 1 && args[1] == "--delete")
                {
                    SimTarget doomed = SimTargetManager.GetTarget(name);
                    if (doomed == null)
                    {
                        Console.Error.WriteLine("No target \"{0}\".", name);
                        return 2;
                    }
                    doomed.Delete();
                    Console.WriteLine("Deleted target \"{0}\".", name);
                    return 0;
                }

                SimTargetManager.ValidateTargetName(name);
                // The profile path depends on ProfileLibraryDirectory, so this must follow the
                // assignment above.
                DeviceProfile profile = DeviceProfile.Open(Path.Combine(ProfileManager.ProfileLibraryDirectory, "ExamplePhone.xml"));
                SimTarget created = SimTargetManager.CreateTarget(profile, name);
                Console.WriteLine("Created target \"{0}\" in {1}", created.Name, created.DirectoryPath);

                Console.WriteLine("Targets in {0}:", SimTargetManager.TargetsDirectory);
                foreach (SimTarget target in SimTargetManager.GetTargets())
                {
                    Console.WriteLine("  {0}: {1}", target.Name,
                        string.Join(", ", target.PlatformReferences.Select(p => string.Format("{0} {1} (revision {2})", p.Name, p.Version, p.Revision))));
                }

                // The target is looked up again by name through the repository rather than reusing
                // the object CreateTarget returned.
                SimTarget found = SimTargetManager.GetTarget(name);
                Console.WriteLine("Found \"{0}\" again in {1}", found.Name, found.DirectoryPath);
                return 0;
            }
            catch (ApplicationException ex)
            {
                // Only ApplicationException is turned into exit code 2 here; any other exception
                // type propagates out of Main.
                Console.Error.WriteLine("Refused: {0}", ex.Message);
                return 2;
            }
        }
    }
}
