/*
 * Tests start a PairWatcher on a temporary source folder, change files there, and poll the target
 * until the watcher's work appears. Each test builds a SyncPair and starts the watcher inside a
 * using block, so the watcher is disposed before the TestFolder deletes the tree. After each
 * change, WaitFor polls for up to 15 seconds. Renames go through the native rename call, so the
 * watcher gets a rename event. The archive test runs FullSync before the watcher starts, so the
 * zip already exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace OneWaySync.Tests
{
    public class PairWatcherTests
    {
        [Fact]
        public void Watcher_CopiesRenamesAndDeletesInTheTarget()
        {
            using (var t = new TestFolder())
            {
                Directory.CreateDirectory(t.PathOf("src"));
                // With a folder target and no SubfolderName, files land in dst/src, a subfolder
                // named after the source folder.
                var pair = new SyncPair { SourcePath = t.PathOf("src"), TargetPath = t.PathOf("dst"), DeleteEnabled = true };
                var engine = new SyncEngine();
                // These default global masks keep skip.tmp out of the target.
                engine.SetGlobalExclusions(ExclusionMatcher.GetDefaultMasks());
                using (var watcher = new PairWatcher(engine, pair))
                {
                    watcher.Start();
                    string target = t.PathOf("dst/src");

                    t.Write("src/a.txt", "one");
                    t.Write("src/skip.tmp", "masked");
                    Assert.True(WaitFor(() => File.Exists(Path.Combine(target, "a.txt"))));

                    Rename(t.PathOf("src/a.txt"), t.PathOf("src/b.txt"));
                    // The new name must appear and the old one must be gone in the same check, so
                    // a copy that leaves a.txt behind keeps the wait false until it times out.
                    Assert.True(WaitFor(() => File.Exists(Path.Combine(target, "b.txt")) && !File.Exists(Path.Combine(target, "a.txt"))));

                    File.Delete(t.PathOf("src/b.txt"));
                    Assert.True(WaitFor(() => !File.Exists(Path.Combine(target, "b.txt"))));
                    // Absence can't be waited for, so this is checked at the end, after later
                    // events have already shown up in the target.
                    Assert.False(File.Exists(Path.Combine(target, "skip.tmp")));
                }
            }
        }

        [Fact]
        public void Watcher_FileRenamedAtOnceFromAnUnmaskedTempName_ReachesTheFolderTargetUnderItsNewName()
        {
            using (var t = new TestFolder())
            {
                Directory.CreateDirectory(t.PathOf("src"));
                var pair = new SyncPair { SourcePath = t.PathOf("src"), TargetPath = t.PathOf("dst"), DeleteEnabled = true };
                // SetGlobalExclusions is never called here, so no mask applies to the temp-style
                // name; only the final name is waited for.
                using (var watcher = new PairWatcher(new SyncEngine(), pair))
                {
                    watcher.Start();
                    t.Write("src/.goutputstream-AB12", "saved");
                    // The rename follows the write at once, so the watcher may get the rename
                    // before it has copied the temp name.
                    Rename(t.PathOf("src/.goutputstream-AB12"), t.PathOf("src/g.txt"));
                    Assert.True(WaitFor(() => File.Exists(t.PathOf("dst/src/g.txt"))));
                }
            }
        }

        [Fact]
        public void Watcher_FolderMovedOutOfTheSource_LeavesTheZipWithItsEntries()
        {
            using (var t = new TestFolder())
            {
                t.Write("src/keep.txt", "keep");
                t.Write("src/sub/c.txt", "c");
                // TargetIsArchive makes the target dst/src.zip, a zip named after the source
                // folder.
                var pair = new SyncPair { SourcePath = t.PathOf("src"), TargetPath = t.PathOf("dst"), TargetIsArchive = true, DeleteEnabled = true };
                var engine = new SyncEngine();
                // The full sync fills the zip with keep.txt and sub/c.txt before the watcher
                // starts.
                engine.FullSync(pair);
                string zip = t.PathOf("dst/src.zip");
                // Setting the zip's time an hour back lets the next wait tell a write by the
                // watcher apart from the write by the initial sync.
                File.SetLastWriteTimeUtc(zip, DateTime.UtcNow.AddHours(-1));
                using (var watcher = new PairWatcher(engine, pair))
                {
                    watcher.Start();
                    // Moving sub out of the source looks like a deletion from the source, so with
                    // DeleteEnabled its entries must leave the zip.
                    Directory.Move(t.PathOf("src/sub"), t.PathOf("sub"));
                    // The zip is read only once the watcher has written it: a read while it is
                    // being written would make the write fail.
                    Assert.True(WaitFor(() => File.GetLastWriteTimeUtc(zip) > DateTime.UtcNow.AddMinutes(-1)));
                    Assert.True(WaitFor(() =>
                    {
                        // An exception counts as not ready so that the wait retries; the sequence
                        // check needs sub/c.txt gone and nothing else added.
                        try { return ArchiveHelper.ReadEntries(zip).Select(e => e.EntryKey).SequenceEqual(new[] { "keep.txt" }); }
                        catch (Exception) { return false; }
                    }));
                }
            }
        }

        // Mono's File.Move links and unlinks, which the watcher sees as a create and a delete;
        // an editor or a file manager renames.
        [DllImport("libc", SetLastError = true)]
        private static extern int rename(string oldPath, string newPath);

        /// <summary>
        /// Checking for a zero result makes a failed native rename fail the test here instead of as
        /// a timeout later.
        /// </summary>
        private static void Rename(string oldPath, string newPath) => Assert.Equal(0, rename(oldPath, newPath));

        /// <summary>
        /// Checks the condition, then stops with false once 15 seconds on the local clock have
        /// passed, otherwise sleeps 100 ms; a condition that is true at once returns true without
        /// sleeping.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                if (DateTime.Now > until) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
