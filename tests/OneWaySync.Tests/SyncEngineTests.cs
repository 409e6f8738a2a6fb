/*
 * Tests run SyncEngine.FullSync on temporary trees and check the target folder or zip afterwards.
 * The folder test takes one pair through three syncs and turns DeleteEnabled on before the last
 * one, showing how masks, changed files and orphans are handled each way. The archive tests
 * compare zip entry keys, which are relative to the source root and use forward slashes. The last
 * test makes sure a missing source fails before any target is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace OneWaySync.Tests
{
    public class SyncEngineTests
    {
        [Fact]
        public void FullSyncToFolder_KeepsChangedFilesWithoutDelete_AndRemovesOrphansButNotMaskedFilesWithDelete()
        {
            using (var t = new TestFolder())
            {
                t.Write(@"src/a.txt", "one");
                t.Write(@"src/sub/b.txt", "two");
                t.Write(@"src/skip.tmp", "global mask");
                t.Write(@"src/local.log", "pair mask");
                // SubfolderName puts the copy under dst/copy, and the pair's own "*.log" mask
                // applies on top of the global masks.
                var pair = new SyncPair { SourcePath = t.PathOf("src"), TargetPath = t.PathOf("dst"), SubfolderName = "copy", Exclusions = new List<string> { "*.log" } };
                var engine = new SyncEngine();
                engine.SetGlobalExclusions(ExclusionMatcher.GetDefaultMasks());

                engine.FullSync(pair);
                string target = t.PathOf("dst/copy");
                Assert.Equal("one", File.ReadAllText(Path.Combine(target, "a.txt")));
                Assert.Equal("two", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
                Assert.False(File.Exists(Path.Combine(target, "skip.tmp")));
                Assert.False(File.Exists(Path.Combine(target, "local.log")));

                // Without deletion a changed source file never overwrites: it rolls into "a (1).txt".
                File.WriteAllText(t.PathOf("src/a.txt"), "one, changed");
                // Setting the write time an hour ahead makes the source clearly newer than its
                // copy in the target.
                File.SetLastWriteTimeUtc(t.PathOf("src/a.txt"), DateTime.UtcNow.AddHours(1));
                engine.FullSync(pair);
                Assert.Equal("one", File.ReadAllText(Path.Combine(target, "a.txt")));
                // The original copy stays, and the new content takes the next free numbered name.
                Assert.Equal("one, changed", File.ReadAllText(Path.Combine(target, "a (1).txt")));

                // With deletion the orphan "a (1).txt" goes, masked target files stay.
                File.WriteAllText(Path.Combine(target, "keep.tmp"), "masked in target");
                File.Delete(t.PathOf("src/sub/b.txt"));
                pair.DeleteEnabled = true;
                // With DeleteEnabled, the changed source overwrites a.txt, and the orphan "a
                // (1).txt" and the deleted b.txt are removed.
                engine.FullSync(pair);
                Assert.Equal("one, changed", File.ReadAllText(Path.Combine(target, "a.txt")));
                Assert.False(File.Exists(Path.Combine(target, "a (1).txt")));
                Assert.False(File.Exists(Path.Combine(target, "sub", "b.txt")));
                Assert.True(File.Exists(Path.Combine(target, "keep.tmp")));
            }
        }

        [Fact]
        public void FullSyncToArchive_PutsFilesInZip_AndDeletedSourceLeavesIt()
        {
            using (var t = new TestFolder())
            {
                t.Write(@"Docs/a.txt", "one");
                t.Write(@"Docs/sub/b.txt", "two");
                var pair = new SyncPair { SourcePath = t.PathOf("Docs"), TargetPath = t.PathOf("dst"), TargetIsArchive = true, DeleteEnabled = true };
                var engine = new SyncEngine();

                engine.FullSync(pair);
                // The zip sits directly in the target path and is named after the source folder.
                string zip = t.PathOf("dst/Docs.zip");
                // The keys are sorted because the order of entries in the zip isn't part of the
                // check.
                Assert.Equal(new[] { "a.txt", "sub/b.txt" }, ArchiveHelper.ReadEntries(zip).Select(e => e.EntryKey).OrderBy(k => k));

                File.Delete(t.PathOf("Docs/a.txt"));
                engine.FullSync(pair);
                Assert.Equal(new[] { "sub/b.txt" }, ArchiveHelper.ReadEntries(zip).Select(e => e.EntryKey));
            }
        }

        [Fact]
        public void FullSyncToArchive_DeletesEntriesWhenAFolderAboveTheSourceMatchesAMask()
        {
            using (var t = new TestFolder())
            {
                t.Write(@"demo/packages/pk/p1.txt", "one");
                t.Write(@"demo/packages/pk/p2.txt", "two");
                // The source lies below demo/packages, and the VS masks are set; the asserts check
                // that the second sync still drops the entry of the deleted p2.txt.
                var pair = new SyncPair { SourcePath = t.PathOf("demo/packages/pk"), TargetPath = t.PathOf("dst"), TargetIsArchive = true, DeleteEnabled = true };
                var engine = new SyncEngine();
                engine.SetGlobalExclusions(ExclusionMatcher.GetVsMasks());

                engine.FullSync(pair);
                File.Delete(t.PathOf("demo/packages/pk/p2.txt"));
                engine.FullSync(pair);
                Assert.Equal(new[] { "p1.txt" }, ArchiveHelper.ReadEntries(t.PathOf("dst/pk.zip")).Select(e => e.EntryKey));
            }
        }

        [Fact]
        public void FullSync_MissingSource_ThrowsAndCreatesNoTarget()
        {
            using (var t = new TestFolder())
            {
                var pair = new SyncPair { SourcePath = t.PathOf("none"), TargetPath = t.PathOf("dst"), TargetIsArchive = true };
                // Both the exception type and the missing dst folder are checked, so the source
                // check must run before any target folder or zip is made.
                Assert.Throws<DirectoryNotFoundException>(() => new SyncEngine().FullSync(pair));
                Assert.False(Directory.Exists(t.PathOf("dst")));
            }
        }
    }
}
