using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security;
using System.Diagnostics;
using ProfileManagement.Core;

namespace SimTargetManagement.Core
{
    /// <summary>
    ///     Manages a set of <see cref="SimTarget" /> objects.
    /// </summary>
    /// <remarks>
    ///     Any calls returning an array of <see cref="SimTarget" /> objects may be quite expensive to call, and should be
    ///     called relatively infrequently when possible.
    /// </remarks>
    public class SimTargetManager
    {
        
        /// <summary>
        /// Default repository under the common application data folder; LoadSettings may replace it
        /// with the path from the settings file, so reads made before LoadSettings see this
        /// default.
        /// </summary>
        private static string
            _targetsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Talvavan\\Brew MP\\Target Manager\\Targets");

        /// <summary>
        ///     Maximum path defined by windows.h
        /// </summary>
        private static readonly int MAX_PATH = 260;

        /// <summary>
        ///     Maximum length of a target name
        /// </summary>
        private static readonly int MAX_TARGET_NAME_LENGTH = 64;

        /// <summary>
        ///     Get/Set the <see cref="SimTarget" /> objects directory.
        /// </summary>
        public static string TargetsDirectory
        {
            get { return _targetsDirectory; }
            set { _targetsDirectory = value; }
        }

        private static Settings _settings;
        /// <summary>
        ///     Get/Set the simulator default settings
        /// </summary>
        public static Settings Settings
        {
            get { return _settings; }
            set { _settings = value; }
        }

        /// <summary>
        ///     Load simulator default settings from ....\Qualcomm\Brew MP\Target Manager\Targets\Settings.xml.
        /// </summary>
        public static void LoadSettings()
        {
            // Load runs before the existence check, so every branch below has a Settings object to
            // read from or save.
            Settings = Settings.Load();
            
            if (Settings.IsSettingsFileExists())
            {
                //- load Profiles and Targets according to XML file
                ProfileManager.ProfileLibraryDirectory = Settings.ProfilesRepositoryPath;
                // When the settings file exists, both repository paths are taken from it and the
                // current values are overwritten.
                TargetsDirectory = Settings.TargetsRepositoryPath;
            }
            else
            { 
                //- backwards compatability mode
                if (Directory.Exists(_targetsDirectory))
                {
                    //- populate the new XML file with existing Profiles and Targets directories
                    Settings.ProfilesRepositoryPath = ProfileManager.ProfileLibraryDirectory;
                    // There is no settings file, but the default repository exists: the current
                    // directories are kept and recorded, so existing targets stay visible.
                    Settings.TargetsRepositoryPath = TargetsDirectory;
                }
                else
                {
                    //- create empty XML file with default directories for Profiles and Targets
                    ProfileManager.ProfileLibraryDirectory = Settings.ProfilesRepositoryPath;
                    // There is no settings file and no default repository: the paths carried by
                    // the loaded Settings object are adopted.
                    TargetsDirectory = Settings.TargetsRepositoryPath;
                }
                // Saved only when no settings file existed, so later loads take the first branch.
                Settings.Save();
            }


        }

        /// <summary>
        ///     Retrieves all <see cref="SimTarget" /> objects in the default repository.
        /// </summary>
        /// <returns>An array of all valid <see cref="SimTarget" /> objects found in the repository.</returns>
        public static SimTarget[] GetTargets()
        {
            return GetTargets(TargetsDirectory);
        }

        /// <summary>
        ///     Retrieves all <see cref="SimTarget" /> objects in a specified repository.
        /// </summary>
        /// <param name="path">The path of the repository from which to get <see cref="SimTarget" /> objects.</param>
        /// <returns>An array of all valid <see cref="SimTarget" /> objects found in the repository.</returns>
        private static SimTarget[] GetTargets(string path)
        {
            // Returns an empty array, never null, when the directory is missing or holds no
            // loadable target.
            var simTargets = new List<SimTarget>();
            if (Directory.Exists(path))
            {
                string[] directories = Directory.GetDirectories(path);
                foreach (var target in directories)
                {
                    try
                    {
                        // Every subdirectory is opened in full, which is what makes this call
                        // expensive. A subdirectory that fails with ApplicationException is logged
                        // and skipped; any other exception reaches the caller.
                        simTargets.Add(SimTarget.Open(Path.Combine(path, target)));
                    }
                    catch (ApplicationException ex)
                    {
                        Debug.WriteLine(string.Format("Unable to load target '{0}' - {1}", target, ex.Message));
                    }
                }
            }
            return simTargets.ToArray();
        }

        /// <summary>
        ///     Retrieves the first <see cref="SimTarget" /> object in the default repository specified by a given name.
        /// </summary>
        /// <param name="targetName">The name of the <see cref="SimTarget" /> to retrieve.</param>
        /// <returns>
        ///     The first <see cref="SimTarget" /> object in the default repository with the specified name, or null if not
        ///     found.
        /// </returns>
        public static SimTarget GetTarget(string targetName)
        {
            // Names are compared with ==, so matching is ordinal and case-sensitive; the first
            // match in the order GetDirectories returns wins.
            SimTarget result = null;
            //- First, look for a named target in the Targets repository directory.
            SimTarget[] targets = GetTargets();
            foreach (SimTarget target in targets)
            {
                if (target.Name == targetName)
                {
                    result = target;
                    break;
                }
            }
            //- If the targetName did not match any targets in the Targets repository, look for a local 
            //- target based on the current directory and targetName passed in.
            //- Note: We do not check if the passed in targetName IS valid first because that is a slow operation.
            if (result == null)
            {
                string localTarget; 
                // A rooted name is opened as given. A relative one is resolved against the current
                // working directory, e.g. "MyTarget" with working directory C:\work opens
                // C:\work\MyTarget.
                if (Path.IsPathRooted(targetName))
                {
                    localTarget = targetName;
                }
                else
                {
                    localTarget = Path.Combine(Directory.GetCurrentDirectory(), targetName);
                }
                if (Directory.Exists(localTarget))
                {
                    try
                    {
                        result = SimTarget.Open(localTarget);
                    }
                    catch (ApplicationException ex)
                    {
                        Debug.WriteLine(string.Format("Unable to load target '{0}' - {1}", localTarget, ex.Message));
                    }
                }
            }
            // Null when neither the repository nor the local path yields a target.
            return result;
        }

        /// <summary>
        ///     Checks whether the given name is a valid target name, we use the file system apis to verify 
        ///     an invalid targetname is not given to the target directory during target creation.
        /// </summary>
        /// <returns>
        ///     void.
        /// </returns>
        public static void ValidateTargetName(string name)
        {
            // We check trimmed empty name first as in the case of an empty string or all whitespace string
            // GetInvalidPathChars doesn't return anything for us to detect
            if (String.IsNullOrEmpty(name.Trim())) throw new ApplicationException("Target name cannot be empty.");
            
            // Characters are checked on the untrimmed name, while the dot rule below trims first,
            // so " .x" fails the dot rule.
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            foreach(char c in invalidFileNameChars)
            {
                // Throws on the first invalid character found, in the order
                // GetInvalidFileNameChars returns them.
                if (name.Contains(c)) throw new ApplicationException(c + " " + " is an invalid character.");
            }

            if (name.Trim().StartsWith(".") || name.Trim().EndsWith(".")) throw new ApplicationException ("Target name can not begin or end with '.' ");
            // Counts untrimmed characters and uses >=, so at most 63 are accepted; a 64-character
            // name is rejected.
            if (name.Length >= MAX_TARGET_NAME_LENGTH) throw new ApplicationException("Target name must be shorter than 64 characters in length.");
            
        }

        /// <summary>
        ///     Creates a new <see cref="SimTarget" /> with a given <see cref="DeviceProfile" />, name, and path.
        /// </summary>
        /// <param name="profile">A <see cref="DeviceProfile" /> to use to create the <see cref="SimTarget" />.</param>
        /// <param name="name">The name of the new <see cref="SimTarget" />.</param>
        /// <returns>A new <see cref="SimTarget" />.</returns>
        /// <remarks>
        ///     The path of the new <see cref="SimTarget" /> will be set to the default repository + <paramref name="name" />.
        /// </remarks>
        public static SimTarget CreateTarget(DeviceProfile profile, string name)
        {
            // If target already exists, throw exception.
            if (GetTarget(name) != null)
            {
                // GetTarget also opens a same-named directory under the current working directory,
                // so such a local target counts as existing too.
                throw new ApplicationException(string.Format("Target \"{0}\" already exists.", name));
            }
            
            DirectoryInfo di;
            try
            {
                // Check if name gets a valid directory.
                di = new DirectoryInfo(Path.Combine(TargetsDirectory, name));
            }
            catch (ArgumentException exception)
            {
                // DirectoryInfo rejects invalid path characters with ArgumentException; it is
                // rethrown naming "name" as the failing argument.
                throw new ArgumentException("name must not have invalid path characters", "name", exception);
            }
            string path = di.FullName;

            // Make sure we are going to create a new directory.
            int i = 1;
            // A directory that exists but did not open as a target gets a numeric suffix:
            // Targets\Foo, then Foo(1), Foo(2). Each suffix is built on the original path, not the
            // previous candidate.
            while (di.Exists)
            {
                di = new DirectoryInfo(string.Format("{0}({1})", path, i));
                i++;
            }

            // The target keeps the requested name even when its directory carries a suffix.
            SimTarget result = SimTarget.Create(di.FullName, profile, name);

            return result;
        }

        /// <summary>
        /// Unlike the two-argument overload, this does no duplicate check, name validation or
        /// suffixing. A relative path is resolved against the current working directory.
        /// </summary>
        public static SimTarget CreateTarget(DeviceProfile profile, string name, string path)
        {
            string fullpath = path;

            if (!Path.IsPathRooted(path))
            {
                fullpath = Path.Combine(Directory.GetCurrentDirectory(), path);
            }

            SimTarget result = SimTarget.Create(fullpath, profile, name);

            return result;
        }

        public static ITargetRepositoryMonitor GetRepositoryMonitor()
        {
            // Each call creates a new monitor for the value TargetsDirectory has at that moment.
            return new TargetRepositoryMonitor(TargetsDirectory);
        }
        /// <summary>
        ///     Update the target status
        /// </summary>
        /// <returns>
        ///     void.
        /// </returns>
        public static void UpdateTargetsStatus(SimTarget[] targets)
        {
            //First set status to disconnected
            foreach (var target in targets)
            {
                // Every target is first marked not connected; only a match below raises it to
                // TargetNotInitialized, so a target with no running executor ends up disconnected.
                if (target.SimTargetStatus != TargetStatus.TargetNotConnected)
                    target.SimTargetStatus = TargetStatus.TargetNotConnected;
            }

            //Enumerate all executor instances and see if any of them are connected to one of the given targets
            var processes = System.Diagnostics.Process.GetProcessesByName("SimTargetExecutor");
            // A process counts for a target when its main executable equals the target's executor
            // path and it has loaded the target's DLL, both compared case-insensitively.
            foreach (var process in processes)
            {
                // Reading MainModule or Modules throws for processes that have exited or cannot be
                // inspected. Such a process is skipped, including any targets not yet checked
                // against it.
                try
                {
                    foreach (var target in targets)
                    {
                        var executorPath = target.TargetExecutorPath;
                        if (string.Compare(process.MainModule.FileName, executorPath, true) == 0)
                        {
                            foreach (System.Diagnostics.ProcessModule module in process.Modules)
                            {
                                if (string.Compare(module.FileName, target.DeviceProfile.TargetDllPath, true) == 0)
                                {
                                    target.SimTargetStatus = TargetStatus.TargetNotInitialized;
                                }
                            }
                        }
                    }
                }
                catch (NotSupportedException)
                {
                }
                catch(InvalidOperationException)
                {
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            }
        }

        public static bool GetSimulatorTargetNames(ref List<string> appRelatedToTarget, string target)
        {
            // Only processes started from the same directory as this executable are considered;
            // both paths are lowercased before comparing.
            string path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            bool found = false;
            //Enumerate all executor instances and see if any of them are connected to one of the given targets
            var processes = Process.GetProcesses();
            foreach (var process in processes)
            {
                try
                {
                    if (!string.IsNullOrEmpty(process.MainModule.FileName) &&
                        Path.GetDirectoryName(process.MainModule.FileName).ToLower() == path.ToLower())
                    {
                        string targetNames = process.MainWindowTitle;
                        // The text after the first '-' in the window title, without leading
                        // spaces, is taken as the target names: "Simulator - MyTarget" gives
                        // "MyTarget". A title with no '-' is rejected by the check below.
                        int indexOfDash = targetNames.IndexOf('-');
                        targetNames = targetNames.Substring(indexOfDash + 1).TrimStart(new Char[] { ' ' });
                        if (indexOfDash > -1 && targetNames.Length > 0) //Some more target names follow
                        {
                            // A null or empty target matches every such process; otherwise the
                            // names must start with target, compared case-sensitively.
                            if (string.IsNullOrEmpty(target) || targetNames.StartsWith(target))
                            {
                                // Each entry is process id, tab, executable file name, tab, full
                                // window title. Entries are appended, so the caller's list must be
                                // non-null.
                                appRelatedToTarget.Add(process.Id.ToString() + "\t" +
                                    Path.GetFileName(process.MainModule.FileName)+ "\t" +
                                    process.MainWindowTitle);
                                found = true;
                            }
                        }
                    }
                }
                catch (NotSupportedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            }

            // True when this call added at least one entry.
            return found;
        }
    }
}
