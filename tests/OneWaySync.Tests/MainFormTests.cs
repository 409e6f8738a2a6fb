using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace OneWaySync.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Cleanup does nothing while AutoCleanupDeleted is off. Once it is on, it removes expired
        /// trash folders under pair targets and tracked receive folders, and records when it ran.
        /// </summary>
        [Fact]
        public void CleanupDeletedAtStart_CleansPairTargetsAndReceiveFoldersOnlyWhenSwitchedOn()
        {
            using (var t = new TestFolder())
            {
                // Ten days old against a five-day retention, so this folder is due. Today's folder
                // is not.
                string oldName = "_deleted_" + DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd");
                string inPair = t.Write("dst/Docs/" + oldName + "/a.txt", "a");
                string inReceive = t.Write("receive/" + oldName + "/b.txt", "b");
                string fresh = t.Write("dst/Docs/_deleted_" + DateTime.Now.ToString("yyyy-MM-dd") + "/c.txt", "c");
                // The trash sits in dst/Docs, the folder this pair copies Docs into.
                Directory.CreateDirectory(t.PathOf("Docs"));
                var config = new SyncConfig { DeletedRetentionDays = 5 };
                config.Pairs.Add(new SyncPair { SourcePath = t.PathOf("Docs"), TargetPath = t.PathOf("dst") });
                // x.txt is never created; only the receive folder matters here.
                config.TrackedFiles.Add(new TrackedFile { SourcePath = t.PathOf("x.txt"), ReceiveFolder = t.PathOf("receive") });

                // With the switch off, the folder must survive.
                MainForm.CleanupDeletedAtStart(config);
                Assert.True(File.Exists(inPair));

                config.AutoCleanupDeleted = true;
                MainForm.CleanupDeletedAtStart(config);
                Assert.False(File.Exists(inPair));
                Assert.False(File.Exists(inReceive));
                Assert.True(File.Exists(fresh));
                Assert.True(config.LastDeletedCleanup > DateTime.Now.AddMinutes(-1));
            }
        }

        [Fact]
        public void CompareArchives_SplitsEntryKeys()
        {
            using (var t = new TestFolder())
            {
                var time = new DateTime(2024, 5, 1, 10, 0, 0);
                string first = MakeZip(t.PathOf("1.zip"), time, ("same.txt", "s"), ("gone.txt", "g"), ("size.txt", "1"), ("time.txt", "t"));
                // Same time as in the first zip, but one byte against two, so size.txt differs by
                // size.
                string second = MakeZip(t.PathOf("2.zip"), time, ("same.txt", "s"), ("new/x.txt", "n"), ("size.txt", "22"));
                // Added afterwards with the same content but an hour later, so time.txt differs
                // only by time.
                using (var archive = ZipFile.Open(second, ZipArchiveMode.Update))
                    WriteEntry(archive, "time.txt", "t", time.AddHours(1));

                var (onlyIn1, onlyIn2, changed, same) = MainForm.CompareArchives(ArchiveHelper.ReadEntries(first), ArchiveHelper.ReadEntries(second));
                Assert.Equal(new[] { "gone.txt" }, onlyIn1);
                Assert.Equal(new[] { "new/x.txt" }, onlyIn2);
                Assert.Equal(new[] { "size.txt", "time.txt" }, changed);
                // Only same.txt matches in key, size and time.
                Assert.Equal(1, same);
            }
        }

        [Fact]
        public void ProjectDetector_FindsUnityAndVisualStudioProjects()
        {
            using (var t = new TestFolder())
            {
                Directory.CreateDirectory(t.PathOf("game/Assets"));
                // Assets alone is not enough; Unity needs ProjectSettings too.
                Assert.Equal(ProjectType.None, ProjectDetector.Detect(t.PathOf("game")));
                Directory.CreateDirectory(t.PathOf("game/ProjectSettings"));
                Assert.Equal(ProjectType.Unity, ProjectDetector.Detect(t.PathOf("game")));
                t.Write("app/App.csproj", "");
                Assert.Equal(ProjectType.VisualStudio, ProjectDetector.Detect(t.PathOf("app")));
                // The service masks are exactly the Visual Studio masks, in the same order.
                Assert.Equal(ExclusionMatcher.GetVsMasks(), ProjectDetector.GetServiceFolders(ProjectType.VisualStudio).ConvertAll(i => i.Mask));
            }
        }

        [Fact]
        public void TrackedChangeFromWorkerThread_RefreshesTheWindowAndSavesTheConfig()
        {
            using (var t = new TestFolder())
            {
                string source = t.Write("work/a.txt", "changed while the program was closed");
                string configPath = t.PathOf("config.xml");
                var config = new SyncConfig();
                // A LastSeenSize of 1 against the 36-byte file makes the start-up check see a
                // change.
                config.TrackedFiles.Add(new TrackedFile { SourcePath = source, ReceiveFolder = t.PathOf("receive"), LastSeenSize = 1, Status = TrackedStatus.Tracked });
                config.Save(configPath);

                TrackedStatus? saved = null;
                using (var form = new MainForm(configPath))
                {
                    // Start-up check runs on a worker thread and marks the file Modified.
                    form.Show();
                    var until = DateTime.Now.AddSeconds(20);
                    // Pumping messages lets calls marshalled from the worker thread run on the UI
                    // thread. The saved file is polled for up to 20 seconds.
                    while (DateTime.Now < until && saved != TrackedStatus.Modified)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        // This reads the file, not the form's copy, so it proves the new status
                        // was saved.
                        saved = SyncConfig.Load(configPath).TrackedFiles.FirstOrDefault()?.Status;
                    }
                    form.Close();
                }
                Assert.Equal(TrackedStatus.Modified, saved);
                // The changed content also lands in the receive folder.
                Assert.Equal("changed while the program was closed", File.ReadAllText(t.PathOf("receive/a.txt")));
            }
        }

        /// <summary>
        /// With a version given, only that version flips; with null, the entry itself flips.
        /// </summary>
        [Fact]
        public void ToggleProtection_FlipsTheSelectedVersionElseTheEntry()
        {
            var version = new FileVersion();
            var file = new TrackedFile { Versions = { version } };
            MainForm.ToggleProtection(file, version);
            Assert.True(version.IsProtected);
            Assert.False(file.IsProtected);

            MainForm.ToggleProtection(file, null);
            Assert.True(file.IsProtected);

            var folder = new TrackedFolder();
            var folderVersion = new FolderVersion();
            // Folders follow the same rule as files.
            MainForm.ToggleProtection(folder, folderVersion);
            MainForm.ToggleProtection(folder, null);
            Assert.True(folderVersion.IsProtected && folder.IsProtected);
        }

        private static string MakeZip(string path, DateTime time, params (string key, string text)[] entries)
        {
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var (key, text) in entries) WriteEntry(archive, key, text, time);
            return path;
        }

        private static void WriteEntry(ZipArchive archive, string key, string text, DateTime time)
        {
            var entry = archive.CreateEntry(key);
            entry.LastWriteTime = time;
            using (var writer = new StreamWriter(entry.Open())) writer.Write(text);
        }
    }
}
