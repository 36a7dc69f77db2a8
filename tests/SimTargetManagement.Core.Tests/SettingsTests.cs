/*
 * Checks SimTargetManager.LoadSettings against the machine-wide Settings.xml under the common
 * application data folder. Any existing file is read first and put back in the finally block, or
 * whatever the test created is removed, so the machine is left as it was found. The test makes
 * three passes. With no file and a missing targets folder, defaults are written and adopted. With
 * no file but an existing folder, the folders in use are written. Then, with both settings
 * cleared, the values are read back from that file.
 */
using System;
using System.IO;
using System.Xml;
using ProfileManagement.Core;
using Xunit;

namespace SimTargetManagement.Core.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void LoadSettingsWritesDefaultsThenKeepsAnExistingRepositoryThenReadsItBack()
        {
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Talvavan\Brew MP\Target Manager");
            string file = Path.Combine(appData, "Settings.xml");
            bool hadFolder = Directory.Exists(appData);
            string found = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                using (Repository repository = new Repository())
                {
                    if (found != null)
                        File.Delete(file);
                    // This path under the fresh root does not exist, so LoadSettings falls back to
                    // the defaults, as the asserts below show.
                    SimTargetManager.TargetsDirectory = Path.Combine(repository.Root, "absent");
                    SimTargetManager.LoadSettings();
                    XmlDocument written = new XmlDocument();
                    written.LoadXml(File.ReadAllText(file));
                    Assert.Equal(Settings.GetTargetsDefaultDirectory(), written.DocumentElement["TargetsRepository"].InnerText);
                    Assert.Equal(Settings.GetProfilesDefaultDirectory(), written.DocumentElement["ProfilesRepository"].InnerText);
                    Assert.Equal(Settings.GetTargetsDefaultDirectory(), SimTargetManager.TargetsDirectory);

                    // With no file but an existing targets folder, the folders in use are saved.
                    File.Delete(file);
                    SimTargetManager.TargetsDirectory = repository.Targets;
                    ProfileManager.ProfileLibraryDirectory = repository.Profiles;
                    SimTargetManager.LoadSettings();

                    // Clearing both settings before loading proves that the asserted values come
                    // from the file written by the call above.
                    SimTargetManager.TargetsDirectory = null;
                    ProfileManager.ProfileLibraryDirectory = null;
                    SimTargetManager.LoadSettings();
                    Assert.Equal(repository.Targets, SimTargetManager.TargetsDirectory);
                    Assert.Equal(repository.Profiles, ProfileManager.ProfileLibraryDirectory);
                }
            }
            finally
            {
                // What is restored depends on what existed before: the old text is written back,
                // or only the new file is removed when the folder already existed, or the whole
                // folder is deleted.
                if (found != null)
                    File.WriteAllText(file, found);
                else if (hadFolder)
                    File.Delete(file);
                else
                    Directory.Delete(appData, true);
            }
        }
    }
}
