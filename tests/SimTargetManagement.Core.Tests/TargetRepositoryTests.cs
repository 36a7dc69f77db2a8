/*
 * Covers the file-system side of target management with no executor running. It tests name
 * validation, creating targets in the repository or in an explicit folder, the refusals and
 * missing-source exceptions, lookup by name or path, status refresh, opening and saving target
 * info, deletion with a cancellable event, deferred deletion and the repository monitor. Each test
 * except the first builds its own Repository in a using block, so its targets live in a fresh temp
 * folder that is removed afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SimTargetManagement.Core.Tests
{
    public class TargetRepositoryTests
    {
        [Fact]
        public void ValidateTargetNameRefusesEmptyInvalidDottedAndLongNames()
        {
            // Spaces inside a name are accepted. A blank name, a slash, a leading dot and a
            // 64-character name each throw.
            SimTargetManager.ValidateTargetName("Phone one");
            foreach (string name in new[] { " ", "a/b", ".phone", new string('x', 64) })
            {
                Assert.Throws<ApplicationException>(() => SimTargetManager.ValidateTargetName(name));
            }
        }

        [Fact]
        public void CreateTargetCopiesProfileBinaryAndFilesAndRecordsThePlatform()
        {
            using (Repository repository = new Repository())
            {
                SimTarget target = repository.Create("Phone");
                // A target created in the repository gets a folder named after it under Targets.
                // That folder holds Phone.target.xml, a copy of the profile file and the binary,
                // with the profile's listed files copied under FSRoot.
                string directory = Path.Combine(repository.Targets, "Phone");
                Assert.Equal(directory, target.DirectoryPath);
                Assert.True(File.Exists(Path.Combine(directory, "Phone.target.xml")));
                Assert.True(File.Exists(Path.Combine(directory, "phone.xml")));
                Assert.Equal(Path.Combine(directory, "sim.dll"), target.DeviceProfile.TargetDllPath);
                Assert.True(File.Exists(target.DeviceProfile.TargetDllPath));
                Assert.Equal("config", File.ReadAllText(Path.Combine(target.FSRoot, "system", "config.txt")));
                PlatformReference reference = Assert.Single(target.PlatformReferences);
                // The single platform reference records the name, version and revision from
                // platform.xml: "Phone 1.0", "1.0" and "7".
                Assert.Equal(new[] { "Phone 1.0", "1.0", "7" }, new[] { reference.Name, reference.Version, reference.Revision });

                string elsewhere = Path.Combine(repository.Root, "Elsewhere");
                // With an explicit folder the target is placed there, with its files under an fs
                // subfolder, and SimTarget.Open reads it back from that path.
                SimTarget placed = SimTargetManager.CreateTarget(repository.Profile(), "Placed", elsewhere);
                Assert.True(File.Exists(Path.Combine(elsewhere, "Placed.target.xml")));
                Assert.True(File.Exists(Path.Combine(elsewhere, "fs", "system", "config.txt")));
                Assert.Equal("Phone 1.0", SimTarget.Open(elsewhere).PlatformReferences.Single().Name);
            }
        }

        [Fact]
        public void CreateTargetRefusals()
        {
            using (Repository repository = new Repository())
            {
                repository.Create("Phone");
                // A second target with the same name is refused, and so is an explicit folder that
                // already holds a file.
                Assert.Throws<ApplicationException>(() => repository.Create("Phone"));

                string full = Path.Combine(repository.Root, "Full");
                Directory.CreateDirectory(full);
                File.WriteAllText(Path.Combine(full, "readme.txt"), "taken");
                Assert.Throws<ApplicationException>(() => SimTargetManager.CreateTarget(repository.Profile(), "Full", full));

                // An unknown platform is listed by name. A missing file is listed as the platform
                // name, a backslash, then the path as written in the profile. In both cases no
                // target folder is left behind.
                MissingSourcesException missing = Assert.Throws<MissingSourcesException>(() => SimTargetManager.CreateTarget(repository.Profile("Tablet"), "Tablet"));
                Assert.Equal(new[] { "Tablet" }, missing.MissingPlatforms);
                missing = Assert.Throws<MissingSourcesException>(() => SimTargetManager.CreateTarget(repository.Profile("Phone 1.0", "system/absent.txt"), "Absent"));
                Assert.Equal(new[] { @"Phone 1.0\system/absent.txt" }, missing.MissingFiles);
                Assert.False(Directory.Exists(Path.Combine(repository.Targets, "Absent")));

                // A '*' profile lists the near names; the caller picks one and creates again.
                repository.AddPlatform("Phone2", "Phone 2.0");
                ProfileManagement.Core.DeviceProfile profile = repository.Profile("Phone*");
                // Two platforms match "Phone*", so creation throws and lists both names. Setting
                // PlatformName to one of them and creating again succeeds.
                MissingPlatformException near = Assert.Throws<MissingPlatformException>(() => SimTargetManager.CreateTarget(profile, "Star"));
                Assert.Equal(new[] { "Phone 1.0", "Phone 2.0" }, near.AvailablePlatforms.OrderBy(n => n));
                profile.PlatformName = "Phone 2.0";
                Assert.Equal("Phone 2.0", SimTargetManager.CreateTarget(profile, "Star").DeviceProfile.PlatformName);

                // A second folder declaring the same name "Phone 2.0" makes that name ambiguous,
                // so creation throws with a message containing "Duplicate".
                repository.AddPlatform("PhoneCopy", "Phone 2.0");
                ApplicationException duplicate = Assert.Throws<ApplicationException>(() => SimTargetManager.CreateTarget(profile, "Twice"));
                Assert.Contains("Duplicate", duplicate.Message);
            }
        }

        [Fact]
        public void GetTargetsFindsTargetsByNameAndByLocalPath()
        {
            using (Repository repository = new Repository())
            {
                repository.Create("One");
                repository.Create("Two");
                // GetTargets promises no order, so the names are sorted before comparing. An
                // unknown name gives null rather than throwing, and GetTarget also accepts the
                // full folder path of a target placed outside the repository.
                Assert.Equal(new[] { "One", "Two" }, SimTargetManager.GetTargets().Select(t => t.Name).OrderBy(n => n));
                Assert.Equal(Path.Combine(repository.Targets, "Two"), SimTargetManager.GetTarget("Two").DirectoryPath);
                Assert.Null(SimTargetManager.GetTarget("Three"));

                string local = Path.Combine(repository.Root, "Local");
                SimTargetManager.CreateTarget(repository.Profile(), "Local", local);
                Assert.Equal("Local", SimTargetManager.GetTarget(local).Name);
            }
        }

        [Fact]
        public void UpdateTargetsStatusSetsTargetsWithNoExecutorToNotConnected()
        {
            using (Repository repository = new Repository())
            {
                SimTarget initialized = repository.Create("One");
                SimTarget idle = repository.Create("Two");
                // Even a target marked initialized is reset to not connected when no executor is
                // running for it.
                initialized.SimTargetStatus = TargetStatus.TargetInitialized;
                SimTargetManager.UpdateTargetsStatus(new[] { initialized, idle });
                Assert.Equal(TargetStatus.TargetNotConnected, initialized.SimTargetStatus);
                Assert.Equal(TargetStatus.TargetNotConnected, idle.SimTargetStatus);
            }
        }

        [Fact]
        public void OpenRefusesBrokenTargetsAndSaveKeepsUnmanagedElements()
        {
            using (Repository repository = new Repository())
            {
                SimTarget target = repository.Create("Phone");
                string info = target.TargetInfoPath;
                string text = File.ReadAllText(info);
                // An element the target info does not manage is inserted here; opening and saving
                // must write it back unchanged.
                File.WriteAllText(info, text.Replace("</Target>", "<Notes>kept</Notes></Target>"));
                SimTarget.Open(target.DirectoryPath).Save();
                Assert.Contains("<Notes>kept</Notes>", File.ReadAllText(info));

                Assert.Contains("does not exist", Assert.Throws<ApplicationException>(() => SimTarget.Open(Path.Combine(repository.Root, "None"))).Message);
                // A folder with the .delete suffix counts as a target being deleted, and Open
                // refuses it.
                string deleting = Directory.CreateDirectory(target.DirectoryPath + ".delete").FullName;
                Assert.Contains("being deleted", Assert.Throws<ApplicationException>(() => SimTarget.Open(deleting)).Message);
                foreach (string element in new[] { "TargetDll", "FSRoot", "DeviceProfile" })
                {
                    // Each pass reloads the original text, so only one required element is missing
                    // at a time, and each removal alone must make Open fail with "missing".
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.LoadXml(text);
                    doc.DocumentElement.RemoveChild(doc.DocumentElement[element]);
                    doc.Save(info);
                    Assert.Contains("missing", Assert.Throws<ApplicationException>(() => SimTarget.Open(target.DirectoryPath)).Message);
                }
            }
        }

        [Fact]
        public void DeleteRemovesTheFolderUnlessAHandlerCancels()
        {
            using (Repository repository = new Repository())
            {
                SimTarget target = repository.Create("Phone");
                // Setting Cancel in a DeletingTarget handler stops Delete, which throws with the
                // handler's message and keeps the folder. Once the handler is removed, Delete
                // removes the folder.
                DeletingTargetEventHandler veto = (sender, e) => { e.Cancel = true; e.Message = "in use"; };
                target.DeletingTarget += veto;
                Assert.Equal("in use", Assert.Throws<ApplicationException>(() => target.Delete()).Message);
                Assert.True(Directory.Exists(target.DirectoryPath));

                target.DeletingTarget -= veto;
                target.Delete();
                Assert.False(Directory.Exists(target.DirectoryPath));
            }
        }

        [Fact]
        public void DeferDeleteThenFinishDeletesLeavesNeitherTheFolderNorItsDeleteTwin()
        {
            using (Repository repository = new Repository())
            {
                repository.Create("Kept");
                string gone = repository.Create("Gone").DirectoryPath;
                // A file is added under fs so the deferred folder is not empty.
                File.WriteAllText(Path.Combine(gone, "fs", "data.txt"), "data");
                SimTargetDeferDelete.DeferDelete(gone);
                new SimTargetDeferDelete().FinishDeletes();
                // Up to 100 polls of 100 ms give the deletion time to finish after FinishDeletes
                // returns. Afterwards neither the folder nor its .delete twin may remain, while
                // the other target is untouched.
                for (int i = 0; i < 100 && Directory.Exists(gone + ".delete"); i++)
                    Thread.Sleep(100);
                Assert.False(Directory.Exists(gone));
                Assert.False(Directory.Exists(gone + ".delete"));
                Assert.True(Directory.Exists(Path.Combine(repository.Targets, "Kept")));
            }
        }

        [Fact]
        public void RepositoryMonitorRaisesTargetsChangedWhenATargetIsCreated()
        {
            using (Repository repository = new Repository())
            using (ManualResetEvent changed = new ManualResetEvent(false))
            using (ITargetRepositoryMonitor monitor = SimTargetManager.GetRepositoryMonitor())
            {
                // Creating a target must raise TargetsChanged within five seconds; the monitor is
                // disposed when the using block ends.
                monitor.TargetsChanged += (sender, e) => changed.Set();
                repository.Create("Watched");
                Assert.True(changed.WaitOne(5000));
            }
        }
    }
}
