/*
 * Lists installed platforms by scanning the immediate subfolders of PlatformsDirectory for a
 * platform.xml file. Each file's root element is read through PlatformReference.FromXml, and the
 * result is copied into a Platform that also records the folder. A missing platforms folder gives
 * an empty array. A folder whose file fails to parse is skipped with a debug message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using SimTargetManagement.Core;

namespace PlatformManagement.Core
{
    /// <summary>
    /// Finds the platforms installed in the platforms folder.
    /// </summary>
    public class PlatformManager
    {
        private const string _platformFileName = "platform.xml";

        /// <summary>
        /// The default is a sibling of the profiles default folder: if that is C:\Sim\Profiles,
        /// this becomes C:\Sim\Platforms. It is computed when the type is first used, before any
        /// assignment through the setter.
        /// </summary>
        private static string _platformsDirectory =
            Path.Combine(Path.GetDirectoryName(Settings.GetProfilesDefaultDirectory()), "Platforms");

        /// <summary>
        ///     Get/Set the folder whose subfolders are the installed platforms.
        /// </summary>
        public static string PlatformsDirectory
        {
            get { return _platformsDirectory; }
            set { _platformsDirectory = value; }
        }

        /// <summary>
        /// One Platform for each subfolder holding a platform.xml whose root element carries Name,
        /// Version and Revision; other subfolders are skipped.
        /// </summary>
        public static Platform[] GetPlatforms()
        {
            List<Platform> platforms = new List<Platform>();
            if (!Directory.Exists(PlatformsDirectory))
            {
                return platforms.ToArray();
            }

            foreach (string directory in Directory.GetDirectories(PlatformsDirectory))
            {
                string platformFile = Path.Combine(directory, _platformFileName);
                if (!File.Exists(platformFile))
                {
                    continue;
                }

                try
                {
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, loading does not fetch external DTDs or entities named in
                    // the file.
                    doc.XmlResolver = null;
                    doc.Load(platformFile);
                    // An XmlException from Load or an ApplicationException from here is caught
                    // below and only that folder is skipped; other exceptions, such as I/O errors,
                    // still propagate.
                    PlatformReference reference = PlatformReference.FromXml(doc.DocumentElement);
                    platforms.Add(new Platform()
                    {
                        Name = reference.Name,
                        Version = reference.Version,
                        Revision = reference.Revision,
                        DirectoryPath = directory,
                    });
                }
                catch (Exception ex) when (ex is XmlException || ex is ApplicationException)
                {
                    Debug.WriteLine(string.Format("Unable to load platform '{0}' - {1}", directory, ex.Message));
                }
            }
            return platforms.ToArray();
        }
    }
}
