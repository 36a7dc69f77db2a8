using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ProfileManagement.Core
{
    /// <summary>
    /// A device profile: an XML file with root DeviceProfile naming its platform (Platform), the
    /// simulator binary taken from that platform (TargetDll) and the platform files (File) a
    /// target's fs root gets. TargetDll and File paths are relative to the platform folder.
    /// </summary>
    public class DeviceProfile
    {
        private const string _rootNodeName = "DeviceProfile";
        private const string _platformNodeName = "Platform";
        private const string _targetDllNodeName = "TargetDll";
        private const string _fileNodeName = "File";

        private XmlDocument _document;
        private string _filePath;
        private string _platformName;
        private string _targetDll;
        private List<string> _files = new List<string>();

        public string FilePath
        {
            get { return _filePath; }
        }

        /// <summary>
        /// May end in '*', which matches any platform whose name holds the rest.
        /// </summary>
        public string PlatformName
        {
            get { return _platformName; }
            set { _platformName = value; }
        }

        /// <summary>
        /// The simulator binary, beside this profile file.
        /// </summary>
        public string TargetDllPath
        {
            get { return Path.Combine(Path.GetDirectoryName(_filePath), _targetDll); }
        }

        private DeviceProfile() { }

        public static DeviceProfile Open(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(path);
            }
            catch (Exception ex)
            {
                throw new ApplicationException(string.Format("Error loading {0}.", path), ex);
            }

            XmlElement root = doc.DocumentElement;
            XmlNode platformNode = root.SelectSingleNode(_platformNodeName);
            XmlNode targetDllNode = root.SelectSingleNode(_targetDllNodeName);
            if (root.Name != _rootNodeName || platformNode == null || targetDllNode == null)
            {
                throw new ApplicationException(string.Format("{0} is not a device profile with a platform and a target binary.", path));
            }

            DeviceProfile profile = new DeviceProfile();
            profile._document = doc;
            profile._filePath = Path.GetFullPath(path);
            profile._platformName = platformNode.InnerText;
            profile._targetDll = targetDllNode.InnerText;
            foreach (XmlNode fileNode in root.SelectNodes(_fileNodeName))
            {
                profile._files.Add(fileNode.InnerText);
            }
            return profile;
        }

        /// <summary>
        /// Adds the platform to missingPlatforms when platformMap (name to folder) lacks it, else
        /// adds each of TargetDll and the files that its folder lacks to missingFiles[platform].
        /// </summary>
        public void IdentifyMissingSources(Dictionary<string, string> platformMap, ref List<string> missingPlatforms, ref Dictionary<string, List<string>> missingFiles)
        {
            string platformDirectory;
            if (!platformMap.TryGetValue(PlatformName, out platformDirectory))
            {
                missingPlatforms.Add(PlatformName);
                return;
            }

            List<string> sources = new List<string>(_files);
            sources.Insert(0, _targetDll);
            foreach (string source in sources)
            {
                if (!File.Exists(Path.Combine(platformDirectory, source)))
                {
                    if (!missingFiles.ContainsKey(PlatformName))
                    {
                        missingFiles[PlatformName] = new List<string>();
                    }
                    missingFiles[PlatformName].Add(source);
                }
            }
        }

        /// <summary>
        /// Writes this profile, with its current PlatformName, into targetDirectory under its file
        /// name, and returns that copy.
        /// </summary>
        public DeviceProfile Copy(string targetDirectory)
        {
            XmlDocument copy = (XmlDocument)_document.CloneNode(true);
            copy.DocumentElement.SelectSingleNode(_platformNodeName).InnerText = PlatformName;
            string copyPath = Path.Combine(targetDirectory, Path.GetFileName(_filePath));
            copy.Save(copyPath);
            return Open(copyPath);
        }

        /// <summary>
        /// Copies TargetDll from the platform's folder into targetDirectory and the files into
        /// fsRoot, keeping their relative paths; returns the names of the platforms copied from.
        /// </summary>
        public string[] CopyPlatformFiles(Dictionary<string, string> platformMap, string targetDirectory, string fsRoot)
        {
            string platformDirectory = platformMap[PlatformName];
            CopyFile(Path.Combine(platformDirectory, _targetDll), Path.Combine(targetDirectory, _targetDll));
            foreach (string file in _files)
            {
                CopyFile(Path.Combine(platformDirectory, file), Path.Combine(fsRoot, file));
            }
            return new string[] { PlatformName };
        }

        private static void CopyFile(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(source, destination, true);
        }
    }
}
