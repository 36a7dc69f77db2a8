/*
 * Holds the two repository folder paths for profiles and targets, defaulting to fixed folders and
 * persisted as an XML file in a per-machine application-data folder. Load builds an instance at
 * defaults and then overlays whatever the file holds; Save reopens the existing file, writes the
 * two values into it and saves it back, so other elements in the file survive. FromXml and Update
 * agree on the element names used in both directions.
 */
using System;
using System.Xml;
using System.IO;

namespace SimTargetManagement.Core
{
    /// <summary>
    /// Target manager application settings
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// CommonApplicationData is shared by all users of the machine, so the settings file is per
        /// machine rather than per user.
        /// </summary>
        private static readonly string _appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Talvavan\Brew MP\Target Manager");
        private static readonly string _profilesDirectoryDefault = @"C:\Brew MP\Profiles";
        private static readonly string _targetsDirectoryDefault = @"C:\Brew MP\Targets";

        private const string _rootNodeName = "TargetManagerSettings";
        private const string _targetsRepositoryNodeName = "TargetsRepository";
        private const string _profilesRepositoryNodeName = "ProfilesRepository";
        private const string _settingsFileName = "Settings.xml";

        private string _profilesRepositoryPath;
        public string ProfilesRepositoryPath
        {
            get { return _profilesRepositoryPath; }
            set { _profilesRepositoryPath = value; }
        }

        private string _targetsRepositoryPath;
        public string TargetsRepositoryPath
        {
            get { return _targetsRepositoryPath; }
            set { _targetsRepositoryPath = value; }
        }

        /// <summary>
        /// Being private, the constructor means instances come only from Load and always start at
        /// the default paths before file values are applied.
        /// </summary>
        private Settings()
        {
            Initialize();
        }

        /// <summary>
        /// Does not throw for a missing or unreadable file: with no folder or no file the defaults
        /// come back, a malformed file yields a fresh default object, and any other failure returns
        /// the object as far as FromXml got.
        /// </summary>
        internal static Settings Load()
        {
            Settings settings = new Settings();

            if (Directory.Exists(_appDataPath))
            {
                string settingsPath = Path.Combine(_appDataPath, _settingsFileName);
                if (File.Exists(settingsPath))
                {
                    XmlDocument doc = new XmlDocument();
                    // Clearing XmlResolver stops the parser from fetching external DTDs or
                    // entities referenced by the file.
                    doc.XmlResolver = null;

                    // if the load fails, return a new settings object
                    try
                    {
                        // Read through File: Mono loads a path given to doc.Load as a URI, and
                        // so turns the backslashes that _appDataPath holds into separators.
                        doc.LoadXml(File.ReadAllText(settingsPath));
                        settings.FromXml(doc.DocumentElement);
                    }
                    catch (XmlException)
                    {
                        settings = new Settings();
                    }
                    catch { /* Just use default settings */ }
                }
            }

            return settings;
        }


        /// <summary>
        /// Checks the same folder and file name that Load and Save use.
        /// </summary>
        internal static bool IsSettingsFileExists()
        {
            if (Directory.Exists(_appDataPath))
            {
                string settingsPath = Path.Combine(_appDataPath, _settingsFileName);
                if (File.Exists(settingsPath))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Restore all of the settings to their defaults
        /// </summary>
        public void RestoreDefaults()
        {
            Initialize();
        }

        /// <summary>
        /// Initialize the settings to their defaults
        /// </summary>
        private void Initialize()
        {
            ProfilesRepositoryPath = _profilesDirectoryDefault;
            TargetsRepositoryPath = _targetsDirectoryDefault;
        }

        public static string GetProfilesDefaultDirectory()
        {
            return _profilesDirectoryDefault;
        }

        public static string GetTargetsDefaultDirectory()
        {
            return _targetsDirectoryDefault;
        }

        public static bool IsDefault(string profilesPath, string targetsPath)
        {
            // Case-insensitive, and both paths must match; e.g. a lower-case spelling of both
            // defaults returns true, while a null path compares unequal and gives false.
            if ( ((string.Compare(profilesPath, _profilesDirectoryDefault, true) == 0) &&
                  (string.Compare(targetsPath, _targetsDirectoryDefault, true) == 0)) )
            {
                return true;
            }

            return false;
        }

        
        /// <summary>
        /// Returns false only when writing the file fails; a failure creating the folder is not
        /// caught and reaches the caller.
        /// </summary>
        public bool Save()
        {
            if (!Directory.Exists(_appDataPath))
            {
                Directory.CreateDirectory(_appDataPath);
            }

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            string settingsPath = Path.Combine(_appDataPath, _settingsFileName);
            XmlNode root;
            // Loading the existing document keeps any elements besides the two repository nodes,
            // which Update then rewrites in place.
            if (File.Exists(settingsPath))
            {
                try
                {
                    doc.LoadXml(File.ReadAllText(settingsPath));
                }
                catch
                {
                    // hosed our document -- start over with a new root
                    root = doc.CreateNode(XmlNodeType.Element, _rootNodeName, null);
                    doc.AppendChild(root);
                }
            }
            else
            {
                root = doc.CreateNode(XmlNodeType.Element, _rootNodeName, null);
                doc.AppendChild(root);
            }

            Update(doc.DocumentElement);
            try
            {
                doc.Save(settingsPath);
                return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Only direct children of the root with these exact names are read; a missing element
        /// leaves its default in place, and an empty element sets the path to an empty string.
        /// </summary>
        private void FromXml(XmlNode root)
        {
            XmlNode repositoryRoot = root.SelectSingleNode(_profilesRepositoryNodeName);
            if (repositoryRoot != null)
            {
                ProfilesRepositoryPath = repositoryRoot.InnerText;
            }

            XmlNode targetRoot = root.SelectSingleNode(_targetsRepositoryNodeName);
            if (targetRoot != null)
            {
                TargetsRepositoryPath = targetRoot.InnerText;
            }
        }

        /// <summary>
        /// Mirror of FromXml: looks up each child element, creates and appends it when absent, then
        /// overwrites its text with the current property value.
        /// </summary>
        private void Update(XmlNode root)
        {
            XmlNode repositoryRoot = root.SelectSingleNode(_profilesRepositoryNodeName);
            if (repositoryRoot == null)
            {
                repositoryRoot = root.OwnerDocument.CreateNode(XmlNodeType.Element, _profilesRepositoryNodeName, null);
                root.AppendChild(repositoryRoot);
            }

            repositoryRoot.InnerText = ProfilesRepositoryPath;

            XmlNode targetRoot = root.SelectSingleNode(_targetsRepositoryNodeName);
            if (targetRoot == null)
            {
                targetRoot = root.OwnerDocument.CreateNode(XmlNodeType.Element, _targetsRepositoryNodeName, null);
                root.AppendChild(targetRoot);
            }

            targetRoot.InnerText = TargetsRepositoryPath;
        }
    }
}
