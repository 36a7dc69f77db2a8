/*
 * Manages a simulation target kept as a directory. It creates the target from a device profile and
 * the installed platforms, reopens it from its XML metadata, deletes it, and starts, finds,
 * connects to and stops the executor process that loads the target DLL. Create and Open build
 * instances, Save writes the metadata that Open reads back, and the DEBUG and TRACE defines keep
 * the Debug.WriteLine calls compiled in. The running process is found by scanning executor
 * processes for one that loaded the profile's DLL, and the result is cached in _process. A URL
 * read from a ConnectInfo<pid>.txt file in the target directory is used to get a
 * TargetControllerProxy. Status events, plugin property updates and program or applet commands all
 * pass through that proxy.
 */
#define DEBUG
#define TRACE

using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using ProfileManagement.Core;

namespace SimTargetManagement.Core
{
    /// <summary>
    /// Instances come only from Create or Open because the constructor is private. Those two
    /// methods fill the path and profile fields, and later members rely on them being set.
    /// </summary>
    public class SimTarget : INotifyPropertyChanged
    {
        #region Public Events
        /// <summary>
        /// Raised first by Delete. A handler can set Cancel, and Delete then throws an exception
        /// with the handler's Message before anything is touched.
        /// </summary>
        public event DeletingTargetEventHandler DeletingTarget;
        /// <summary>
        /// Carries progress and failure text from process lookup, start, connect, shutdown and
        /// applet argument checks.
        /// </summary>
        public event GenericMessageEventHandler StatusUpdated;
        /// <summary>
        /// Raised when the connected controller reports a status, and by OnTargetExited with
        /// TargetNotConnected when the tracked process exits.
        /// </summary>
        public event TargetStatusEventHandler TargetStatusUpdated;
        /// <summary>
        /// Relays plugin property updates from the controller while ConnectToRunningTarget's
        /// subscription is active.
        /// </summary>
        public event PluginPropertyUpdateEventHandler PluginPropertyUpdateReceived;
        /// <summary>
        /// Only the SimTargetStatus setter raises this. Code that writes _status directly does not
        /// notify.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Private Members
        /// <summary>
        /// Filled by Create from the copied platforms or by Open from PlatformsUsed/Platform nodes,
        /// and written back by Save.
        /// </summary>
        List<PlatformReference> _platformReferences = new List<PlatformReference>();
        /// <summary>
        /// Last known status. The SimTargetStatus getter refreshes it from the controller, and
        /// exit, disconnect and status events overwrite it.
        /// </summary>
        TargetStatus _status = TargetStatus.TargetNotConnected;
        /// <summary>
        /// No code in this class assigns this, so every program and applet call passes proxy id 0
        /// to InvokeProxy.
        /// </summary>
        uint _targetProxyId = 0;
        /// <summary>
        /// Filled on first read of SimPluginProxyMap, keyed by the numeric plugin ids the
        /// controller reports.
        /// </summary>
        Dictionary<uint, SimPluginProxy> _simPluginProxyMap = new Dictionary<uint, SimPluginProxy>();
        #endregion

        #region Private Fields
        /// <summary>
        /// Open refuses any directory path that ends with this suffix.
        /// </summary>
        private const string _deleteSuffix = ".delete";
        private string _name;
        private string _targetDirectory;
        /// <summary>
        /// The three relative paths below are joined with _targetDirectory by the path properties
        /// and stored as written in the metadata file.
        /// </summary>
        private string _targetInfoRelativePath;
        private string _targetDllRelativePath;
        private string _fsRootRelativePath;
        private DeviceProfile _deviceProfile;
        /// <summary>
        /// Fixed folder where StoreTargetInfo writes a &lt;pid&gt;.xml file that names the target
        /// running in that process.
        /// </summary>
        private const string _targetInfoRepository = @"C:\Brew MP\Targets";
        /// <summary>
        /// Cached executor process found by GetProcess. OnTargetExited, WaitforShutDown and Kill
        /// reset it to null so that the next lookup scans again.
        /// </summary>
        private Process _process = null;
        /// <summary>
        /// Process id string remembered by StoreTargetInfo or RemoveTargetInfo, so that the
        /// repository file can still be found after the process is gone.
        /// </summary>
        private string _cachedProcessId = string.Empty;
        #endregion

        #region Public Properties
        /// <summary>
        /// This is the display name that your end users know the target by.
        /// </summary>
        public string Name { get { return _name; } }

        public string DirectoryPath { get { return _targetDirectory; } }

        /// <summary>
        /// For a target created with name "Phone" this gives "&lt;dir&gt;\Phone.target.xml". Open
        /// keeps whatever metadata file name it actually found.
        /// </summary>
        public string TargetInfoPath { get { return Path.Combine(_targetDirectory, _targetInfoRelativePath); } }

        /// <summary>
        /// The executor is expected next to this assembly's file. GetProcess compares this path
        /// with each candidate's main module without regard to case.
        /// </summary>
        public string TargetExecutorPath
        {
            get
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                FileInfo executingAssemblyFileInfo = new FileInfo(executingAssembly.Location);
                return Path.Combine(executingAssemblyFileInfo.Directory.FullName, "SimTargetExecutor.exe");
            }
        }

        public string FSRoot { get { return Path.Combine(_targetDirectory, _fsRootRelativePath); } }

        /// <summary>
        /// This is used to detect whether the Target has been launched - no need to use process (which may
        /// also be returned as exited from OnTargetExited).
        /// </summary>
        public int ProcessId
        {
            // Reading this can scan running processes and raise StatusUpdated. The result is -1
            // when no matching process is found, and Delete treats any value of 0 or more as
            // running.
            get
            {
                Process p = GetProcess();
                if (p != null)
                {
                    return p.Id;
                }
                else
                    return -1;
            }
        }

        public DeviceProfile DeviceProfile
        {
            get
            {
                return _deviceProfile;
            }
        }

        public PlatformReference[] PlatformReferences
        {
            get
            {
                // Returns a new array, so callers cannot change the stored list through it.
                return _platformReferences.ToArray();
            }
        }

        public ITargetController TargetController
        {
            // Null whenever no connection is held, for example before ConnectToRunningTarget
            // succeeds or after exit, disconnect status or WaitforShutDown.
            get { return _targetController; }
        }

        public TargetStatus SimTargetStatus
        {
            get 
            {
                // When connected, each read asks the controller over its connection. Otherwise the
                // cached value is returned as is.
                if (_targetController != null)
                    _status = _targetController.GetTargetStatus();
                return _status ; 
            }
            set 
            {
                // The setter raises PropertyChanged even when the value has not changed.
                _status = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SimTargetStatus"));
            }
        }

        /// <summary>
        /// Start sets this to true both when it launches the process and when it finds one already
        /// running. Its timeout path leaves the value unchanged.
        /// </summary>
        bool _launchedTarget = false;
        public bool LaunchedByMe
        {
            get { return _launchedTarget; }
        }

        #endregion

        /// <summary>
        /// Its not really necessary to have the platform *directory* as a key in this dictionary.
        /// However at the cost of another name -> dir lookup,
        /// it means that callers to CopyPlatformFiles need no variation in their parameters, since
        /// that is already returning directory.
        /// </summary>
        private static Dictionary<string,string> CreatePlatformDictionary(IEnumerable<PlatformManagement.Core.Platform> platforms)
        {
            // Names are keys without regard to case, so a later platform named "plata" overwrites
            // an earlier "PlatA", and the last directory wins.
            Dictionary<string, string> platformDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (PlatformManagement.Core.Platform platform in platforms)
            {
                platformDictionary[platform.Name] = platform.DirectoryPath;
            }

            return platformDictionary;
        }

        #region Static Methods

        /// <summary>
        /// The order matters. Platforms are checked first, then the directory must be empty, then
        /// missing sources are checked, and only then is anything created on disk. After that the
        /// profile is copied, the platform files are copied (deleting the target if this fails),
        /// references are recorded and the metadata is saved.
        /// </summary>
        public static SimTarget Create(string targetDirectory, DeviceProfile profile, string name)
        {
            // Make sure that the platforms we're going to copy into the target are present
            PlatformManagement.Core.Platform[] platforms = PlatformManagement.Core.PlatformManager.GetPlatforms();

            // Counts platforms whose name equals the profile's platform name exactly, with case
            // counted. More than one match means duplicate installs.
            int exactMatch = 0;
            List<string> availablePlatforms = new List<string>();
            bool platformNameIsPattern = false;
            // A '*' anywhere in the name turns on the pattern search below.
            if (profile.PlatformName.Contains("*"))
                platformNameIsPattern = true;

            foreach (PlatformManagement.Core.Platform platform in platforms)
            {
                if (profile.PlatformName == platform.Name)
                {
                    exactMatch++;
                }
                if (platformNameIsPattern)
                {

                    // Drops the last character, which is the '*' in a pattern such as "1.0*". Any
                    // platform whose name contains the rest anywhere, such as "1.0.2" or "SDK
                    // 1.0", is collected as a candidate.
                    if (platform.Name.Contains(profile.PlatformName.Substring(0, profile.PlatformName.Length - 1)))//Remove '*' for search
                    {
                        availablePlatforms.Add(platform.Name);
                    }
                }
            }

            if (exactMatch > 1)
            {
                // Thrown before the directory is examined, so nothing is created on disk.
                throw new ApplicationException(string.Format("The simulation target could not be created. Duplicate versions of Brew MP Platform {0} were found. Please uninstall duplicates in SDK Manager and try again.", profile.PlatformName));
            }

            else if ((exactMatch == 0) && platformNameIsPattern)
            {
                // Only a pattern with no exact match throws here, listing the candidates. A plain
                // name with no match goes on to the missing-source check below.
                MissingPlatformException me = new MissingPlatformException("Can't find exact match of the platform.");
                foreach (var availablePlatform in availablePlatforms)
                {
                    me.AvailablePlatforms.Add(availablePlatform);
                }
                throw me;
            }
            

            // If target directory doesn't exist then create it
            DirectoryInfo targetParentDirectory = new DirectoryInfo(targetDirectory);
            // If directory exists then it must be empty
            if (targetParentDirectory.Exists)
            {
                // An existing directory is accepted only if it has no files and no subdirectories.
                // A directory that does not exist is created later.
                FileInfo[] files = targetParentDirectory.GetFiles();
                DirectoryInfo[] dirs = targetParentDirectory.GetDirectories();
                if (files.Length > 0 || dirs.Length > 0)
                {
                    throw new ApplicationException(string.Format("Target directory \"{0}\" is not empty. Please specify a new target location.", targetParentDirectory.FullName));
                }
            }

            // And repeat any analysis we've already done on behalf of the caller (and the UI)
            Dictionary<string, string> platformMap = CreatePlatformDictionary(platforms);
            // Both collections are passed by ref to IdentifyMissingSources, which fills them from
            // the platform map.
            List<string> missingPlatforms=new List<string>();
            Dictionary<string,List<string>> missingFiles= new Dictionary<string,List<string>>();

            profile.IdentifyMissingSources(platformMap, ref missingPlatforms, ref missingFiles);
            if (missingPlatforms.Count > 0 || missingFiles.Count > 0)
            {
                MissingSourcesException mse = new MissingSourcesException("Missing sources!");
                if (missingPlatforms.Count > 0)
                {
                    mse.MissingPlatforms.AddRange(missingPlatforms);
                }

                if (missingFiles.Count > 0)
                {
                    foreach (string platform in missingFiles.Keys)
                    {
                        foreach (string file in missingFiles[platform])
                        {
                            // Each entry is formatted as "platform\file", for example
                            // "PlatA\lib\x.dll".
                            mse.MissingFiles.Add(string.Format("{0}\\{1}", platform, file));
                        }
                    }
                }

                // Thrown before the directory is created, so a failed check leaves nothing behind.
                throw mse;
            }
            // Creating the directory is the first change made on disk, and it comes only after
            // every check has passed.
            targetParentDirectory.Create();


            // Instantiate the target object
            SimTarget t = new SimTarget();
            t._name = name;
            // Stores the full path, whereas Open keeps the path exactly as its caller gave it.
            t._targetDirectory = targetParentDirectory.FullName;
            // Metadata and DLL file names follow the display name, for example "Phone.target.xml"
            // and "Phone.dll". The fs root is always the "fs" subfolder.
            t._targetInfoRelativePath = string.Format("{0}.target.xml", name);
            t._targetDllRelativePath = string.Format("{0}.dll", name);
            t._fsRootRelativePath = "fs";

            // Copy the profile into the target and update our copy's path - 
            t._deviceProfile = profile.Copy(targetDirectory);

            // Copy the referenced platform files into the location on the fs: drive
            string[] platformNames=null;
            // However, if there is an exception in the copying, then remove the incomplete target.
            try { platformNames = profile.CopyPlatformFiles(platformMap, targetDirectory, Path.Combine(targetDirectory, t._fsRootRelativePath)); }
            catch (Exception ex) { t.Delete(); throw ex; }
            
            // Ok, now with that, record the platforms
            foreach (string pname in platformNames)
            {
                // Each copied platform name is matched to the first installed platform with
                // exactly that name, and its version and revision are recorded. A name with no
                // match is skipped.
                foreach (PlatformManagement.Core.Platform platform in platforms)
                {
                    if (platform.Name == pname)
                    {
                        PlatformReference reference = new PlatformReference();
                        reference.Name = platform.Name;
                        reference.Version = platform.Version;
                        reference.Revision = platform.Revision;
                        t._platformReferences.Add(reference);
                        break;
                    }
                }
            }

            // Save a serial representation of the target
            t.Save();

            // The returned target is not running and has no controller. Start or Connect must be
            // called before any IPC method works.
            return t;
        }

        /// <summary>
        /// Rebuilds a target from its directory by reading the metadata file. It does not check
        /// that the DLL or fs root exist.
        /// </summary>
        public static SimTarget Open(string directoryPath)
        {
            DirectoryInfo d = new DirectoryInfo(directoryPath);
            if (!d.Exists)
            {
                throw new ApplicationException(string.Format("Target directory for target \"{0}\" does not exist.", d.Name));
            }

            // Paths that end with the delete suffix are refused even though the directory exists.
            if (directoryPath.EndsWith(_deleteSuffix))
            {
                throw new ApplicationException(string.Format("Unable to load target \"{0}\" - it is being deleted.", d.Name));
            }

            FileInfo targetInfo = null;
            // The first *.target.xml file found is used. Failing that, the name falls back to
            // "<folder>.xml", so folder "Phone" gives "Phone.xml".
            string[] fileNames = Directory.GetFiles(directoryPath, "*.target.xml");
            if (fileNames.Length > 0)
                targetInfo = new FileInfo(fileNames[0]);
            else
                targetInfo = new FileInfo(Path.Combine(directoryPath, string.Format("{0}.xml", d.Name)));

            if (!targetInfo.Exists)
            {
                throw new ApplicationException(string.Format("Target file for target \"{0}\" does not exist.", d.Name));
            }
            
            XmlDocument doc = new XmlDocument();
            // A null resolver stops the loader from fetching external DTDs or entities that the
            // file refers to.
            doc.XmlResolver = null;
            try 
            { 
                doc.Load(targetInfo.FullName); 
            }
            catch 
            {
                // Any load failure becomes this message, and the original exception is not
                // attached.
                throw new ApplicationException(string.Format("Error loading {0}.", targetInfo.FullName));
            }

            // TargetDll, FSRoot and DeviceProfile are required. Name and PlatformsUsed are
            // optional.
            XmlNode targetDllNode = doc.DocumentElement.SelectSingleNode("TargetDll");
            XmlNode fsRootNode = doc.DocumentElement.SelectSingleNode("FSRoot");
            XmlNode profileNode = doc.DocumentElement.SelectSingleNode("DeviceProfile");

            if (targetDllNode == null)
            {
                throw new ApplicationException("Target meta data is missing specification of target binary");
            }

            if (fsRootNode == null)
            {
                throw new ApplicationException("Target meta data is missing specification of \"fs:/\" path");
            }

            if (profileNode == null)
            {
                throw new ApplicationException("Target meta data is missing device profile meta data");
            }

            SimTarget target = new SimTarget();
 
            XmlNode nameNode = doc.DocumentElement.SelectSingleNode("Name");
            if (nameNode != null)
            {
                // The Name element wins over the folder name. Without it, the folder name becomes
                // the display name.
                target._name = nameNode.InnerText;
                System.Diagnostics.Debug.WriteLine(string.Format("Opening target with Name node = \"{0}\"", nameNode.InnerText));
            }
            else
            {
                // no name node - go with the folder syntax
                target._name = d.Name;
            }
            // The file name actually found is kept, so a later Save rewrites that same file.
            target._targetInfoRelativePath = targetInfo.Name;
            target._targetDirectory = directoryPath;
            target._targetDllRelativePath = targetDllNode.InnerText;
            target._fsRootRelativePath = fsRootNode.InnerText;

            // The DeviceProfile element holds a path relative to the target directory, the same
            // form Save writes.
            target._deviceProfile = DeviceProfile.Open(Path.Combine(directoryPath, profileNode.InnerText));

            foreach (XmlNode platformNode in doc.DocumentElement.SelectNodes("PlatformsUsed/Platform"))
            {
                // Each child element is parsed by PlatformReference.FromXml, in document order.
                target._platformReferences.Add(PlatformReference.FromXml(platformNode));
            }

            return target;
        }

        /// <summary>
        /// Order of steps: the event may cancel, a running target blocks the delete, then the
        /// directory is removed. A failure schedules deferred removal and still throws.
        /// </summary>
        public void Delete()
        {
            DeletingTargetEventArgs eventArgs = new DeletingTargetEventArgs();
            OnDeletingTarget(eventArgs);

            if (eventArgs.Cancel)
            {
                throw new ApplicationException(eventArgs.Message);
            }

            DirectoryInfo d = new DirectoryInfo(_targetDirectory);

            // Reading ProcessId scans for the executor process, so a running target is detected
            // even if this instance never started it.
            if (ProcessId >= 0)
            {
                throw new ApplicationException("Target is currently running.");
            }

            /* delete the folder _targetDirectory */
            try
            {
                Common.FileSystemUtilities.FileSystem.DeleteDirectory(_targetDirectory);
            }
            catch (Exception ex)
            {
                // The delete is scheduled before the exception is thrown, and the original error
                // is kept as the inner exception.
                SimTargetDeferDelete.DeferDelete(_targetDirectory);
                throw new ApplicationException(
                    string.Format("Unable to delete target directory \"{0}\", scheduling for delete after next reboot.", _targetDirectory), ex);
            }
        }
        #endregion

        #region Process Management
        /// <summary>
        /// Tries up to 20 times, with an inner loop of up to 20 reads at 2 ms sleeps, because
        /// reading MainModule of a process that is just starting or exiting can fail. It returns
        /// null if no name was ever read. An exception from the outer MainModule check is not
        /// caught here.
        /// </summary>
        private string GetProcessMainModuleName(Process process)
        {
            string modulename = null;
            for (int i = 0; i < 20; i++)
            {
                if (process.MainModule != null)
                {
                    // constructing the process module can throw if the associated process exits quickly
                    for (int j = 0; j < 20; j++)
                    {
                        try
                        {
                            modulename = process.MainModule.FileName;
                        }
                        catch { }
                        if (modulename != null)
                            return modulename;
                        else
                            Thread.Sleep(2);
                    }
                }
                Thread.Sleep(2);
            }
            return modulename;
        }
    
        /// <summary>
        /// Returns the cached process if there is one. Otherwise it looks for an executor process
        /// whose main module is TargetExecutorPath and that has this profile's TargetDllPath
        /// loaded. The DLL check tells apart several targets run by the same executor.
        /// </summary>
        private Process GetProcess()
        {
            if (_process == null)
            {
                string executorname = TargetExecutorPath;

                OnStatusUpdated(new GenericMessageEventArgs("getting process that loaded: " + DeviceProfile.TargetDllPath));
                // check to see if any instance is running in this directory
                string mainmodulename = null;
                // Matches on the process name alone first. The path checks below weed out
                // executors from other locations.
                foreach (Process process in Process.GetProcessesByName("SimTargetExecutor"))
                {
                    try
                    {
                        mainmodulename = GetProcessMainModuleName(process);
                        {
                            // Both the executor path and the DLL path below are compared without
                            // regard to case.
                            if (mainmodulename != null &&
                                 mainmodulename.ToLower() == executorname.ToLower())
                            {
                                // Walks every loaded module. The first module whose file name
                                // equals the target DLL path, ignoring case, picks this process.
                                foreach (ProcessModule module in process.Modules)
                                {
                                    if (string.Compare(module.FileName, DeviceProfile.TargetDllPath, true) == 0)
                                    {
                                        OnStatusUpdated(new GenericMessageEventArgs(string.Format("Found process {0}", process.Id.ToString())));
                                        _process = process;
                                        // The process is cached and returned here. This Process
                                        // object is separate from any object Start created, so
                                        // Exited handlers on one do not follow the other.
                                        return _process;
                                    }
                                }
                            }
                        }
                    }
                    catch (NotSupportedException)
                    { /* ignore 64-bit process access */ }
                    catch (InvalidOperationException)
                    { /* ignore "No process is associated with this object." */ }
                    catch (System.ComponentModel.Win32Exception)
                    { /* ignore "Only part of a ReadProcessMemory or WriteProcessMemory request was completed." */ }

                }

                // Reached only when no running executor has this target's DLL loaded.
                OnStatusUpdated(new GenericMessageEventArgs("Unable to find process."));
                if (_process != null)
                {
                    _process.Exited -= new EventHandler(OnTargetExited);
                }
                _process = null;
            }

            return _process;
        }
        #endregion

        #region Construction, etc.
        private SimTarget() {}
        #endregion

        #region IPC-related methods
        /// <summary>
        /// Set by ConnectToRunningTarget or ShutDown. It is cleared on process exit, on a
        /// TargetNotConnected event and by WaitforShutDown.
        /// </summary>
        TargetControllerProxy _targetController;

        /// <summary>
        /// Runs when a Process object carrying this handler exits. That can happen on another
        /// thread than the one that started the target.
        /// </summary>
        private void OnTargetExited(object sender, EventArgs e)
        {
            // Set the target to not connected
            _status = TargetStatus.TargetNotConnected;

            if (_targetController != null)
            {
                try
                {
                    // Unsubscribing is wrapped because the remote side may already be gone, and
                    // failures are ignored.
                    _targetController.TargetStatusReceived -= TargetStatusReceivedFromConnectedTarget;
                    _targetController.PluginPropertyUpdateReceived -= TargetControllerPluginPropertyUpdateReceived;
                }
                catch
                {
                }
                _targetController = null;
            }

            // The args are built after _status is reset, so subscribers always receive
            // TargetNotConnected here.
            TargetStatusEventArgs args = new TargetStatusEventArgs((int)_status);

            // Clean out the process we've been using AUTOMATICALLY
            if (_process != null)
            {
                // Detaching and clearing the cache makes the next GetProcess scan again rather
                // than return the exited process.
                _process.Exited -= new EventHandler(OnTargetExited);
                _process = null;
            }

            // Send the target not connected event
            if (TargetStatusUpdated != null)
            {
                TargetStatusUpdated(this, args);
            }
        }

        /// <summary>
        /// The link demand requires the immediate caller to hold the Infrastructure security
        /// permission.
        /// </summary>
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
        public bool Start(int timeout,string argument)
        {
            // If the target is already running, Start returns true without launching anything, and
            // the argument is ignored.
            Process p = GetProcess();

            if (p != null)
            {
                OnStatusUpdated(new GenericMessageEventArgs(string.Format("Target already running - process ID {0}", p.Id)));
                _launchedTarget = true;
                return true;
            }
            else
            {
                // Clear out any published connection URLs from previous runs
                RemovePublishedUrls();
                // The target directory is always the first, quoted argument. For example
                // "C:\T\Phone" plus argument "-x" gives "\"C:\T\Phone\" -x".
                string args = string.Format("\"{0}\"", DirectoryPath);
                if ( argument!= null && argument != string.Empty )
                    args = args + " " + argument;

                p = new Process();
                p.StartInfo.FileName = TargetExecutorPath;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.Arguments = args;

                // Exited is raised only when this flag is set before the process ends.
                p.EnableRaisingEvents = true;

                try
                {
                    OnStatusUpdated(new GenericMessageEventArgs("Starting target"));
                    p.Start();
                    // The handler stays on the launched Process object, so OnTargetExited fires
                    // when this process exits even though GetProcess caches a different object.
                    p.Exited += new EventHandler(OnTargetExited);
                    Process launched = p;
                    DateTime start = DateTime.Now;
                    // The launched process counts as started only once a scan finds it with the
                    // target DLL loaded.
                    p = GetProcess();
                    while (p == null)
                    {
                        // The timeout is in milliseconds. With 5000 the loop polls about every 100
                        // ms plus scan time, so roughly up to 50 scans, then kills the process it
                        // launched.
                        if (DateTime.Now.Subtract(start).TotalMilliseconds >= timeout)
                        {
                            OnStatusUpdated(new GenericMessageEventArgs("Unable to find target process"));
                            // On timeout the launched process is ended and _launchedTarget stays
                            // unchanged.
                            launched.Exited -= new EventHandler(OnTargetExited);
                            if (!launched.HasExited)
                                launched.Kill();
                            return false;
                        }
                        Thread.Sleep(100);
                        p = GetProcess();
                    }
                    OnStatusUpdated(new GenericMessageEventArgs(string.Format("Successfully started target PID={0}", p.Id.ToString())));

                    // Records the pid-to-target mapping only after the process has been confirmed.
                    StoreTargetInfo();
                }
                catch (System.ComponentModel.Win32Exception w32ex)
                {
                    string message = string.Format("Unable to start target executable.{0}{1}", Environment.NewLine, w32ex.Message);
                    OnStatusUpdated(new GenericMessageEventArgs(message));
                    // Only launch failures reported as Win32Exception are wrapped. Other
                    // exceptions pass through unchanged.
                    throw new ApplicationException(message, w32ex);
                }
            }
            _launchedTarget = true;
            return _launchedTarget;
        }

        /// <summary>
        /// Start and the connection attempt each get the full timeout, so the total wait can reach
        /// about twice the value.
        /// </summary>
        public bool Connect(int timeout)
        {
            bool success = false;

            if (Start(timeout, null))
            {
                success = ConnectToRunningTarget(timeout);
                if (!success)
                {
                    OnStatusUpdated(new GenericMessageEventArgs("ConnectToRunningTarget failed!"));
                    // Reports the failure and disconnects, but does not stop the process that
                    // Start may have launched.
                    Disconnect(timeout);
                }
            }
            return success;
        }

        /// <summary>
        /// Returns the controller's Disconnect result, or 0 when no controller is held. The
        /// controller reference itself is kept.
        /// </summary>
        public uint Disconnect(int timeout)
        {
            OnStatusUpdated(new GenericMessageEventArgs("Disconnecting from target"));

            return DisconnectController();
        }

        private uint DisconnectController()
        {
            if (_targetController != null)
            {        
                uint ret = _targetController.Disconnect();
                // Only the cached status is reset, so PropertyChanged is not raised.
                _status = TargetStatus.TargetNotConnected;
                return ret;
            }
            else
                return 0;
        }

        /// <summary>
        /// Polls every 500 ms until a ConnectInfo file for the process exists, then makes one
        /// connection attempt. A failed attempt ends the loop without retrying.
        /// </summary>
        public bool ConnectToRunningTarget(int timeout)
        {
            DateTime initialTime = DateTime.Now;
            DateTime connectTime = DateTime.Now;
            bool success = false;
            // For example, a timeout of 3000 allows about six polls before giving up.
            while ((connectTime - initialTime).TotalMilliseconds < timeout)
            {
                Process p = GetProcess();
                if (p == null)
                {
                    OnStatusUpdated(new GenericMessageEventArgs("Unable to find target process to connect to."));
                }
                else
                {
                    // The handler is removed first, so repeated passes or calls attach it once.
                    p.EnableRaisingEvents = true;
                    p.Exited -= new EventHandler(OnTargetExited);
                    p.Exited += new EventHandler(OnTargetExited);
                    // Reads ConnectInfo<pid>.txt from the target directory and returns an empty
                    // string until it appears.
                    string connectionUrl = GetConnectionUrl(p.Id);
                    if (!string.IsNullOrEmpty(connectionUrl))
                    {
                        OnStatusUpdated(new GenericMessageEventArgs(string.Format("Attempting to connect to {0}", connectionUrl)));
                        try
                        {
                            _targetController = TargetControllerProxy.Connect(connectionUrl, _name);
                            success = true;
                        }
                        catch (Exception ex)
                        {
                            _targetController = null;
                            OnStatusUpdated(new GenericMessageEventArgs(string.Format("Unable to connect to target{0}", ex.Message)));
                        }
                        // Leaves after the first attempt, whether it succeeded or threw.
                        break;
                    }
                }

                Thread.Sleep(500);
                connectTime = DateTime.Now;
            }

            if (success)
            {
            	OnStatusUpdated(new GenericMessageEventArgs("Connection successful."));
                // The status is read and events are subscribed only after a successful connection.
                // OnTargetExited and ShutDown remove the same handlers.
                _status = _targetController.GetTargetStatus();
                _targetController.TargetStatusReceived += new TargetStatusEventHandler(TargetStatusReceivedFromConnectedTarget);
                _targetController.PluginPropertyUpdateReceived += new PluginPropertyUpdateEventHandler(TargetControllerPluginPropertyUpdateReceived);
            }

            return success;
        }

        public bool WaitforShutDown(int timeout)
        {
            // Drops the controller reference without calling Disconnect or removing its event
            // handlers.
            _targetController = null;

            // Runs before waiting, while ProcessId can still find the pid. Otherwise the cached id
            // is used.
            RemoveTargetInfo();

            Process p = GetProcess();
            if (p != null)
            {
                // Waits up to the timeout in milliseconds. On success the cached process is
                // cleared so that later lookups scan again.
                if (p.WaitForExit(timeout))
                {
                    OnStatusUpdated(new GenericMessageEventArgs("Detected target process termination"));
                    if (_process != null)
                    {
                        _process.Exited -= new EventHandler(OnTargetExited);
                    }
                    _process = null;
                    return true;
                }
                else
                {
                    OnStatusUpdated(new GenericMessageEventArgs(string.Format("Target process did not exit within {0} ms, force terminate", timeout)));
                   // Returns false but leaves the process running and cached. Kill is the separate
                   // step that ends it.
                   return false;
                }
            }

            return true;
        }
            
        /// <summary>
        /// Forwards to the controller, and returns 0 when not connected.
        /// </summary>
        public uint AddRef()
        {
            if (_targetController != null)
                return _targetController.AddRef();
            else
                return (0);
        }

        /// <summary>
        /// Returns true when no process is found or when the process exits within the timeout.
        /// Returns false when no controller can be reached or the process outlives the timeout.
        /// </summary>
        public bool ShutDown(int timeout)
        {
            Process p = GetProcess();

            // If we didn't find a target then assume shut down
            if (p == null)
            {
                OnStatusUpdated(new GenericMessageEventArgs("Unable to find target process"));
                return true;
            }

            // If there is no target controller then we need to try to find target controller
            // First
            if (_targetController == null)
            {
                // Without a held controller, a connection is tried once through the published URL,
                // so a target started elsewhere can still be closed.
                OnStatusUpdated(new GenericMessageEventArgs(string.Format("Found target running with process ID {0}", p.Id)));
                string connectionUrl = GetConnectionUrl(p.Id);
                if (!string.IsNullOrEmpty(connectionUrl))
                {
                    try
                    {
                        OnStatusUpdated(new GenericMessageEventArgs(string.Format("Attempting to connect to {0}", connectionUrl)));
                        _targetController = TargetControllerProxy.Connect(connectionUrl, _name);
                    }
                    catch
                    {
                        OnStatusUpdated(new GenericMessageEventArgs("Unable to connect to target"));
                        _targetController = null;
                    }
                }
                else
                {
                    OnStatusUpdated(new GenericMessageEventArgs("Unable to find connection URL for target"));
                }
            }

            if (_targetController != null)
            {
                // The handlers are removed before Close, so no status events from the closing
                // target reach this instance.
                OnStatusUpdated(new GenericMessageEventArgs("Instructing target to terminate"));
                //Make sure all event handlers are disconnected, then close target.
                _targetController.TargetStatusReceived -= TargetStatusReceivedFromConnectedTarget;
                _targetController.PluginPropertyUpdateReceived -= TargetControllerPluginPropertyUpdateReceived;
                try
                {
                    _targetController.Close();
                }
                catch (Exception ex)
                {
                    // A failing Close is reported but does not stop the disconnect and the wait
                    // for exit.
                    OnStatusUpdated(new GenericMessageEventArgs(string.Format("Termination failed{0}{1}", Environment.NewLine, ex.Message)));
                }
                    
                OnStatusUpdated(new GenericMessageEventArgs("Disconnecting from target"));
                try
                {
                    DisconnectController();   
                }
                catch (Exception ex)
                {
                    OnStatusUpdated(new GenericMessageEventArgs(string.Format("Disconnection from target failed{0}{1}", Environment.NewLine, ex.Message)));
                }
                
                   
                // From here the result depends only on whether the process exits within the
                // timeout.
                return WaitforShutDown(timeout);

            }

            // The process is running, but no controller could be reached to ask it to close.
            return false;
        }

        /// <summary>
        /// Does nothing when no process is found. The timeout is not used.
        /// </summary>
        public void Kill(int timeout)
        {
            Process p = GetProcess();
            if (p == null)
                return;
            
            // Removes the repository entry before killing, while the pid can still be resolved.
            RemoveTargetInfo();
            OnStatusUpdated(new GenericMessageEventArgs("Forcing termination of target process"));
            try
            {
                p.Kill();
            }
            catch (Exception ex)
            {
                OnStatusUpdated(new GenericMessageEventArgs(string.Format("Unable to kill target process - {0}", ex.Message)));
            }

            // Clears the cache even if Kill threw, so the next lookup scans again.
            if (_process != null)
            {
                _process.Exited -= new EventHandler(OnTargetExited);
                _process = null;
            }
        }
        #endregion

        #region Files

        /// <summary>
        /// Deletes every ConnectInfo*.txt in the target directory, whatever pid it names.
        /// </summary>
        public void RemovePublishedUrls()
        {
            string[] urlFileNames = Directory.GetFiles(DirectoryPath, "ConnectInfo*.txt");
            for (int i = 0; i < urlFileNames.Length; i++)
            {
                string urlFileName = urlFileNames[i];
                File.Delete(urlFileName);
            }
        }

        /// <summary>
        /// One file per process, ConnectInfo&lt;pid&gt;.txt. An existing file is replaced, and an
        /// empty or null URL just removes it.
        /// </summary>
        public void PublishConnectionUrl(int processId, string url)
        {
            string connectFileName = string.Format("ConnectInfo{0}.txt", processId);
            FileInfo connectFile = new FileInfo(Path.Combine(DirectoryPath, connectFileName));
            if (connectFile.Exists)
            {
                connectFile.Delete();
            }

            if (!string.IsNullOrEmpty(url))
            {
                StreamWriter w = connectFile.CreateText();
                w.Write(url);
                w.Close();
                w.Dispose();
            }
        }

        /// <summary>
        /// Returns the file content exactly as stored, with no trimming, or an empty string when
        /// the file is missing.
        /// </summary>
        public string GetConnectionUrl(int processId)
        {
            string connectFileName = string.Format("ConnectInfo{0}.txt", processId);
            FileInfo connectFile = new FileInfo(Path.Combine(DirectoryPath, connectFileName));
            if (!connectFile.Exists)
            {
                return string.Empty;
            }
            else
            {
                StreamReader r = connectFile.OpenText();
                string connectionUrl = r.ReadToEnd();
                r.Close();
                r.Dispose();
                return connectionUrl;
            }
        }

        /// <summary>
        /// Merges into any existing metadata file. Each element is updated in place or added, and
        /// PlatformsUsed is rebuilt from the list. An unreadable file is replaced.
        /// </summary>
        public void Save()
        {
            // Load the document's xml if specifed
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            if (!Directory.Exists(this.DirectoryPath))
            {
                Directory.CreateDirectory(this.DirectoryPath);
            }

            if (File.Exists(this.TargetInfoPath))
            {
                // A load failure leaves doc empty, so a new Target root is created below.
                try { doc.Load(this.TargetInfoPath); }
                catch { }
            }

            XmlNode rootNode = doc.DocumentElement;
            if (rootNode == null)
            {
                rootNode = doc.CreateNode(XmlNodeType.Element, "Target", null);
                doc.AppendChild(rootNode);
            }

            XmlNode nameNode = rootNode.SelectSingleNode("Name");
            if (nameNode == null)
            {
                nameNode = doc.CreateNode(XmlNodeType.Element, "Name", null);
                rootNode.AppendChild(nameNode);
            }
            nameNode.InnerText = Name;

            XmlNode dllNode = rootNode.SelectSingleNode("TargetDll");
            if (dllNode == null)
            {
                dllNode = doc.CreateNode(XmlNodeType.Element, "TargetDll", null);
                rootNode.AppendChild(dllNode);
            }
            dllNode.InnerText = this._targetDllRelativePath;

            XmlNode fsNode = rootNode.SelectSingleNode("FSRoot");
            if (fsNode == null)
            {
                fsNode = doc.CreateNode(XmlNodeType.Element, "FSRoot", null);
                rootNode.AppendChild(fsNode);
            }
            fsNode.InnerText = this._fsRootRelativePath;

            XmlNode profileNode = rootNode.SelectSingleNode("DeviceProfile");
            if (profileNode == null)
            {
                profileNode = doc.CreateNode(XmlNodeType.Element, "DeviceProfile", null);
                rootNode.AppendChild(profileNode);
            }
            // The profile path is stored relative to the target directory, the form Open combines
            // with the directory again.
            profileNode.InnerText = Common.FileSystemUtilities.FileSystem.MakePathRelative(DirectoryPath, _deviceProfile.FilePath);


            XmlNode platformsUsedNode = rootNode.SelectSingleNode("PlatformsUsed");
            if (platformsUsedNode == null)
            {
                platformsUsedNode = doc.CreateNode(XmlNodeType.Element, "PlatformsUsed", null);
                rootNode.AppendChild(platformsUsedNode);
            }
            else
            {
                // RemoveAll drops all child platform nodes and any attributes on PlatformsUsed
                // before the list is written again.
                platformsUsedNode.RemoveAll();
            }

            foreach (PlatformReference r in _platformReferences)
            {
                XmlNode platformNode = r.ToXml(doc, "Platform");
                platformsUsedNode.AppendChild(platformNode);
            }
            doc.Save(this.TargetInfoPath);
        }
        #endregion

        #region Process management
        /// <summary>
        /// Writes &lt;pid&gt;.xml into the repository folder with the target's name. Failure to
        /// create the folder or save the file is silently skipped.
        /// </summary>
        private void StoreTargetInfo()
        {
            // Load the document's xml if specifed
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            if (!Directory.Exists(_targetInfoRepository))
            {
                try
                {
                    Directory.CreateDirectory(_targetInfoRepository);
                }
                catch
                {
                    return;
                }
            }

            int id = ProcessId;
            if (id == 0) return;

            // The id is remembered so RemoveTargetInfo can find the file after the process has
            // exited.
            _cachedProcessId = id.ToString();
            // For example, pid 4321 gives "4321.xml" in the repository folder.
            String xmlFile = _cachedProcessId + ".xml";
            String infoFilePath = Path.Combine(_targetInfoRepository, xmlFile);

            XmlNode root;

            if (File.Exists(infoFilePath))
            {
                // An existing file is loaded so its other content is kept. If it cannot be parsed,
                // a fresh Target root is used.
                try { doc.Load(infoFilePath); }
                catch
                {
                    root = doc.CreateNode(XmlNodeType.Element, "Target", null);
                    doc.AppendChild(root);
                }
            }
            else
            {
                root = doc.CreateNode(XmlNodeType.Element, "Target", null);
                doc.AppendChild(root);
            }

            XmlElement rootNode = doc.DocumentElement;

            // Only the TargetName element is created or overwritten. Anything else in the file
            // stays.
            XmlNode targetNode = rootNode.SelectSingleNode("TargetName");
            if (targetNode == null)
            {
                targetNode = doc.CreateElement("TargetName");
                rootNode.AppendChild(targetNode);
            }
            targetNode.InnerText = Name;

            try
            {
                doc.Save(infoFilePath);
            }
            catch
            { }
        }
        /// <summary>
        /// Prefers the live pid and falls back to the cached one, so it still works after the
        /// process has been cleared.
        /// </summary>
        private void RemoveTargetInfo()
        {
            int id = ProcessId;
            if (id > 0)
            {
                _cachedProcessId = id.ToString();
            }
            if (string.IsNullOrEmpty(_cachedProcessId))
                return;

            String xmlFile = _cachedProcessId + ".xml";
            String infoFilePath = Path.Combine(_targetInfoRepository, xmlFile);

            if (File.Exists(infoFilePath))
            {
                try
                {
                    // Deletion errors are ignored, so a locked file is simply left in place.
                    File.Delete(infoFilePath);
                }
                catch
                { }
            }
        }
        #endregion

        #region Protected Helpers

        protected void OnDeletingTarget(DeletingTargetEventArgs eventArgs)
        {
            if (DeletingTarget != null)
            {
                // Handlers run synchronously, so Delete sees any Cancel they set.
                DeletingTarget(this, eventArgs);
            }
        }

        protected void OnStatusUpdated(GenericMessageEventArgs eventArgs)
        {
            if (StatusUpdated != null)
            {
                StatusUpdated(this, eventArgs);
            }
        }

        /// <summary>
        /// Stores the reported status. On TargetNotConnected it drops the controller reference,
        /// then forwards the same args with this target as sender.
        /// </summary>
        void TargetStatusReceivedFromConnectedTarget(object sender, TargetStatusEventArgs eventArgs)
        {
            _status = eventArgs.Status;
            if (_status == TargetStatus.TargetNotConnected)
                _targetController = null;
            if (TargetStatusUpdated != null)
            {
                TargetStatusUpdated(this, eventArgs);
            }
        }

        void TargetControllerPluginPropertyUpdateReceived(object sender, PluginPropertyChangedEventArgs eventArgs)
        {
            // Forwards the controller's args unchanged, with this target as sender.
            if (PluginPropertyUpdateReceived != null)
                PluginPropertyUpdateReceived(this, eventArgs);
        }

        #endregion

        #region ITargetController Methods

        /// <summary>
        /// Does nothing when the dictionary is null or not connected. Add throws if a "Connect" key
        /// is already present.
        /// </summary>
        public void AvailableConnections(ref Dictionary<string, string> availableConnections)
        {
            if (availableConnections == null)
                return;
            if (_targetController != null)
            {
                // Asks the controller for the connection string setting, passing plugin id "0x0".
                string result = _targetController.GetSettings("0x0", "/SimGWServer/settings/ConnectionString");//No plugin ID needed to fulfill thsi query
                if (result != null && result!=string.Empty)
                {
                    availableConnections.Add("Connect", result);
                }
            }
        }

        /// <summary>
        /// Waits up to about 10 seconds, in 1 s steps, for the target to report TargetInitialized.
        /// It returns an empty string if the target never does or no controller is held.
        /// </summary>
        public string InvokeProxy(uint proxyId, uint methodId, string invokeString)
        {
            if (_targetController != null)
            {
                for (int i = 0; i < 10; i++)
                {
                    if (_targetController.GetTargetStatus() != TargetStatus.TargetInitialized) // Target may not be built-up and connected
                    {
                        Thread.Sleep(1000);
                    }
                    else
                        break;
                }
                // Checks again after the loop, so the call is made only when the target is
                // initialized at that moment.
                if (_targetController.GetTargetStatus() == TargetStatus.TargetInitialized)
                    return _targetController.InvokeProxy(proxyId, methodId, invokeString);
            }
            return string.Empty;
        }
        #endregion

        #region IProgramController
        /// <summary>
        /// Sends "name;arguments", for example "app.mod;-v", or just the name, as method id 0. It
        /// returns the reply parsed as a handle.
        /// </summary>
        public uint StartProgram(string programName, string arguments)
        {
            string parameters = programName;
            if (arguments != null && arguments != string.Empty)
                parameters = programName + ";" + arguments;

            string progHandle = InvokeProxy(_targetProxyId, 0x0, parameters);
            uint ph = 0;
            try
            {
                // An empty or non-numeric reply, such as the empty string from InvokeProxy, makes
                // the conversion throw and leaves the handle 0.
                ph = Convert.ToUInt32(progHandle);
            }
            catch
            {
                // conversion fail - returns 0 if error
            }
            
            return ph;


        }

        public bool IsProgramRunning(uint programHandle)
        {
            /* returns a bool as a string */
            string running = InvokeProxy(_targetProxyId, (uint)MethodID.CheckIfProgramIsRunning, programHandle.ToString());

            // Only the exact lowercase text "true" counts as running. An empty reply reads as
            // false.
            if (running == "true")
                return true;
            else
                return false;
        }

        public bool EndProgram(uint programHandle)
        {
            // As with the other commands, only the exact reply "true" counts as success.
            string terminated = InvokeProxy(_targetProxyId, (uint)MethodID.TerminateProgram, programHandle.ToString());
            if (terminated == "true") return true;
            else return false;
        }
        #endregion

        #region IAppletController
        /// <summary>
        /// Builds "clsid;argument;flag". For example clsid 4660, argument "a" and flag "2" give
        /// "4660;a;2", while flag "2" alone gives "4660;2". A flag that does not parse as an int
        /// returns false before anything is sent.
        /// </summary>
        public bool StartApplet(int clsid, string argument, string flag)
        {
            string clsidInParameter = clsid.ToString();
            if (argument != null && argument != string.Empty)
            {
                clsidInParameter = clsid.ToString() + ";" + argument;
            }

            if (flag != null && flag != string.Empty)
            {
                try
                {
                    int.Parse(flag);
                }
                catch
                {
                    OnStatusUpdated(new GenericMessageEventArgs("flag is not an integer string"));
                    return false;
                }

                clsidInParameter = clsidInParameter + ";";
                clsidInParameter += flag;
            }

            // Sends the launch command, and reads only the exact reply "true" as success.
            string running = InvokeProxy(_targetProxyId, (uint)MethodID.LaunchApplet, clsidInParameter);

            if (running == "true") return true;
            else return false;
        }

        public bool IsAppletRunning(int clsid)
        {
            // The clsid is sent in its decimal text form.
            string clsidInParameter = clsid.ToString();
            /* returns a bool as a string */
            string running = InvokeProxy(_targetProxyId, (uint)MethodID.CheckIfAppletIsRunning, clsidInParameter);

            if (running == "true") return true;
            else return false;
        }

        /// <summary>
        /// The clsid text must parse as an int, but the original string is sent unchanged. For
        /// example " 12" passes because int.Parse allows surrounding whitespace, and it is sent
        /// with its spaces.
        /// </summary>
        public bool StopApplet(string clsid)
        {
            try
            {
                int.Parse(clsid);
            }
            catch
            {
                OnStatusUpdated(new GenericMessageEventArgs("clsid is not an integer string"));
                return false;
            }
            
            string terminated = InvokeProxy(_targetProxyId, (uint)MethodID.TerminateApplet, clsid);
            if (terminated == "true") return true;
            else return false;
        }
        #endregion

        #region Target state
        /// <summary>
        /// Waits for the SimTarget to enter the "Initialized" state before disconnecting.
        /// </summary>
        public bool WaitForInitializationToComplete(int timeout)
        {
            // track the total time
            double totalTime = 0.0;

            // All waits here share one timeout budget measured from this moment.
            DateTime start = DateTime.Now;
            Debug.WriteLine("Begin waiting for target to initialize.");
            // Connection time is taken out of the same budget, so a slow connect leaves less time
            // for initialization.
            if (!ConnectToRunningTarget(timeout))
            {
                Debug.WriteLine("Unable to connect to running target!");
                throw new ConnectionException("Unable to connect to running target.");
            }

            DateTime connectTime = DateTime.Now;
            // The milliseconds used by the connection step, subtracted from the timeout later.
            totalTime += connectTime.Subtract(start).TotalMilliseconds;

            Debug.WriteLine(String.Format("Connected to target - {0} ms", totalTime));
            // subscribe to the event that is going to trigger when the state changes
            
            AutoResetEvent initEvent = new AutoResetEvent(false);

            // Only the Initialized status signals the wait.
            TargetStatusEventHandler handler = delegate(object sender, TargetStatusEventArgs args) {
                // Other statuses arrive through the same event but do not end the wait.
                if (args.Status != TargetStatus.TargetInitialized) return;
                Debug.WriteLine("Received initialization complete event.");
                initEvent.Set(); };

            // Subscribing before the status check means an Initialized event that arrives in
            // between still sets the auto-reset event.
            TargetStatusUpdated += handler;

            // check the initiazation status and go ahead and quit is we're done
            if (SimTargetStatus != TargetStatus.TargetInitialized)
            {
                // The status read below queries the controller directly.
                Debug.WriteLine("Target is not initialized.");
                // if there is still time remaining, wait for the event
                Boolean eventTriggered = initEvent.WaitOne(Math.Max(0, (int)(timeout - totalTime)));
                // Waits only for the time left. With timeout 10000 and a 1500 ms connect it waits
                // up to 8500 ms, and Math.Max turns a negative remainder into an immediate check.
                if (!eventTriggered)
                {
                    Debug.WriteLine("Timed out waiting for initialization event.");
                    TargetStatusUpdated -= handler;
                    Disconnect(timeout - (int)totalTime);
                    return false;
                }
            }

            // unsubscribe from the TargetStatusUpdated event
            DateTime initTime = DateTime.Now;
            // Measured from connection, so it is near zero when the target was already
            // initialized.
            int waitForInitTime = (int)initTime.Subtract(connectTime).TotalMilliseconds;
            totalTime += waitForInitTime;
            TargetStatusUpdated -= handler;

            // The connection is held only for this wait and is dropped whether or not
            // initialization completed.
            Disconnect(timeout - (int)totalTime);

            Debug.WriteLine(String.Format("Target is initialized ({0} ms)", waitForInitTime));
            return true;
        }
        #endregion

        #region SimPlugin
        /// <summary>
        /// Gets the sim plugin proxy map (as the map has been populated with all the proxy id)
        /// </summary>
        /// <value>The sim plugin proxy map.</value>
        public Dictionary<uint, SimPluginProxy> SimPluginProxyMap
        {
            // Builds the map only while it is empty. When not connected it stays empty, and the
            // next read tries again.
            get
            {
                // only invoke if we don't have any plugins instantiated
                if (_simPluginProxyMap.Count == 0)
                {
                    List<string> availablePlugins = new List<string>();

                    if (_targetController != null)
                    {
                        _targetController.GetPlugInUIs(ref availablePlugins);
                        foreach (string strProxyId in availablePlugins)
                        {

                            uint proxyId;
                            // Ids that are not plain decimal numbers are skipped, and a repeated id
                            // makes Add throw.
                            if (UInt32.TryParse(strProxyId, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out proxyId))
                            {
                                // Ids that are not plain decimal numbers are skipped. A repeated
                                // id makes Add throw and leaves the map partly filled.
                                _simPluginProxyMap.Add(proxyId, new SimPluginProxy(proxyId, this));
                            }
                        }
                    }
                }
                return _simPluginProxyMap;
            }
        }

        #endregion

        /// <summary>
        /// This should only be called when, as SimPluginInitializing effects a port readjust, they send
        /// themselves a cachedscreen command.
        /// </summary>
        public void SendCachedScreen()
        {
            // Does nothing when no controller is held.
            if (_targetController != null)
                _targetController.SendCachedScreen();
        }

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Raises PropertyChanged synchronously with this target as sender, and does nothing
            // without subscribers.
            if (null != this.PropertyChanged)
                this.PropertyChanged(this, e);
        }
    }
}
