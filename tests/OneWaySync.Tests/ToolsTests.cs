/*
 * Tests check the tools around the sync engine on small trees built in a TestFolder: duplicate
 * scans, the test for paths into archives, file search, reading and extracting archives, trash
 * cleanup, exclusion masks and saving and loading the config. Results are checked straight from
 * the return values, from callbacks or on disk. The archive-path test is private and static, so it
 * is reached by reflection and depends on the method name staying the same.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace OneWaySync.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void DuplicateScanner_GivesLocalCopiesInOneFolderAndCopiesAcrossFolders()
        {
            using (var t = new TestFolder())
            {
                // A file and its numbered copy with the same content, in one folder, form the
                // LocalCopies group.
                t.Write("a.txt", "same");
                t.Write("a (1).txt", "same");
                // The same name and content in two folders form the Copies group.
                t.Write("d1/x.txt", "xx");
                t.Write("d2/x.txt", "xx");
                // other.txt has content unlike every other file, so it joins no group, which keeps
                // the count at two.
                t.Write("other.txt", "x");

                var groups = new DuplicateScanner().Scan(t.Root, true, null, CancellationToken.None);
                var local = Assert.Single(groups, g => g.Kind == DuplicateKind.LocalCopies);
                Assert.Equal(new[] { "a (1).txt", "a.txt" }, local.Files.Select(f => f.FileName).OrderBy(n => n));
                var copies = Assert.Single(groups, g => g.Kind == DuplicateKind.Copies);
                Assert.Equal(new[] { "d1", "d2" }, copies.Files.Select(f => f.Folder).OrderBy(n => n));
                Assert.Equal(2, groups.Count);

                // Without cross-folder search only the local copies are reported.
                Assert.Equal(DuplicateKind.LocalCopies, Assert.Single(new DuplicateScanner().Scan(t.Root, false, null, CancellationToken.None)).Kind);
            }
        }

        [Fact]
        public void DuplicateFinder_TellsArchiveEntriesFromDiskFilesWhoseFolderHasAnExclamationMark()
        {
            using (var t = new TestFolder())
            {
                // The folder name holds "!", the same character that separates an archive path
                // from an entry path.
                string diskFile = t.Write("x!y/p.txt", "same");
                string zip = t.PathOf("x!y/a.zip");
                // An empty zip is enough; it only has to exist on disk as the archive part of the
                // virtual path.
                using (ZipFile.Open(zip, ZipArchiveMode.Create)) { }
                // GetMethod returns null if the private method is renamed, so Invoke would then
                // throw and fail the test.
                var isVirtual = typeof(DuplicateFinderForm).GetMethod("IsVirtualArchivePath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

                Assert.False((bool)isVirtual.Invoke(null, new object[] { diskFile }));
                // The zip path, then "!", then an entry path counts as virtual, while the plain
                // disk file above does not, even though its path also contains "!".
                Assert.True((bool)isVirtual.Invoke(null, new object[] { zip + "!in/p.txt" }));
            }
        }

        [Fact]
        public void FileSearcher_ReportsFullPartialAndMaskHits()
        {
            using (var t = new TestFolder())
            {
                t.Write("log", "");
                t.Write("deep/catalog.txt", "");
                t.Write("deep/note.md", "");
                var hits = new List<FileSearchResult>();
                var searcher = new FileSearcher();

                // Hits come in through the hits.Add callback; "log" matches the name "log" fully
                // and "catalog.txt" in deep/ partly.
                searcher.Search(t.Root, "log", false, true, true, hits.Add, CancellationToken.None);
                Assert.Equal(SearchMatchType.Full, hits.Single(h => h.Name == "log").Match);
                Assert.Equal(SearchMatchType.Partial, hits.Single(h => h.Name == "catalog.txt").Match);

                hits.Clear();
                searcher.Search(t.Root, "*.MD", false, true, false, hits.Add, CancellationToken.None);
                // The mask "*.MD" matches "note.md", so mask matching ignores case; Single also
                // shows that neither log file matched.
                Assert.Equal("note.md", Assert.Single(hits).Name);
            }
        }

        [Fact]
        public void ArchiveHelper_ReadsAndExtractsAnEntry()
        {
            using (var t = new TestFolder())
            {
                string zip = t.PathOf("a.zip");
                // The writer is disposed before the archive, so the entry is written out before
                // the zip is closed.
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry("inner/x.txt").Open()))
                    writer.Write("hello");

                var entry = Assert.Single(ArchiveHelper.ReadEntries(zip));
                Assert.Equal("inner/x.txt", entry.EntryKey);
                // Size is the uncompressed length of "hello", 5 bytes.
                Assert.Equal(5, entry.Size);

                // The entry's folder path is kept under the output folder, giving out/inner/x.txt.
                ArchiveHelper.ExtractEntry(zip, entry.EntryKey, t.PathOf("out"));
                Assert.Equal("hello", File.ReadAllText(t.PathOf("out/inner/x.txt")));
            }
        }

        [Fact]
        public void ArchiveHelper_ReadsCompressedTarballsAndSingleCompressedFiles()
        {
            using (var t = new TestFolder())
            {
                string tgz = t.PathOf("t.tar.gz");
                // A gzip-compressed tar with one entry is written through SharpCompress.
                using (var output = File.Create(tgz))
                using (var writer = new SharpCompress.Writers.Tar.TarWriter(output, new SharpCompress.Writers.Tar.TarWriterOptions(SharpCompress.Common.CompressionType.GZip, true)))
                    writer.Write("inner/x.txt", new MemoryStream(System.Text.Encoding.ASCII.GetBytes("hello")), DateTime.Now);
                Assert.Equal("inner/x.txt", Assert.Single(ArchiveHelper.ReadEntries(tgz)).EntryKey);
                ArchiveHelper.ExtractEntry(tgz, "inner/x.txt", t.PathOf("out"));
                Assert.Equal("hello", File.ReadAllText(t.PathOf("out/inner/x.txt")));

                string bz2 = t.PathOf("note.txt.bz2");
                using (var output = File.Create(bz2))
                using (var writer = new StreamWriter(new SharpCompress.Compressors.BZip2.BZip2Stream(output, SharpCompress.Compressors.CompressionMode.Compress, false)))
                    writer.Write("plain");
                // A bz2 file holding a single compressed file reads as one entry named after the
                // file without ".bz2", 5 bytes being the length of "plain".
                var entry = Assert.Single(ArchiveHelper.ReadEntries(bz2));
                Assert.Equal(new object[] { "note.txt", 5L }, new object[] { entry.EntryKey, entry.Size });
            }
        }

        [Fact]
        public void DeletedFolderCleaner_RemovesOnlyOldTrashFolders()
        {
            using (var t = new TestFolder())
            {
                // 10 days old by the date in its name, so older than the 5-day limit.
                string old = t.Write("_deleted_" + DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd") + "/x.txt", "x");
                // Today's date, in a subfolder, so it is too new to remove.
                string fresh = t.Write("sub/_deleted_" + DateTime.Now.ToString("yyyy-MM-dd") + "/y.txt", "y");
                // No date after the prefix, so its age can't come from the name.
                string other = t.Write("_deleted_old/z.txt", "z");

                // With a 5-day limit, only the 10-day-old folder is removed, which gives a count
                // of 1.
                var result = DeletedFolderCleaner.Clean(new[] { t.Root }, 5);
                Assert.Equal(1, result.FoldersDeleted);
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(fresh));
                Assert.True(File.Exists(other));
            }
        }

        [Fact]
        public void ExclusionMatcher_MatchesWholePathSegments()
        {
            var masks = new List<string> { "obj", "*.tmp", ".vs" };
            // "obj" matches a whole path segment with backslash separators, while "objects" does
            // not match it.
            Assert.True(ExclusionMatcher.IsExcluded(@"src\obj\x.cs", masks));
            Assert.False(ExclusionMatcher.IsExcluded(@"src\objects\x.cs", masks));
            // Forward slashes work as separators, and "*.tmp" matches "B.TMP" regardless of case.
            Assert.True(ExclusionMatcher.IsExcluded("a/B.TMP", masks));
            Assert.True(ExclusionMatcher.IsExcludedName("my.vs", masks));
        }

        [Fact]
        public void SyncConfig_SaveThenLoad_GivesBackPairsMasksAndTrackedEntries()
        {
            using (var t = new TestFolder())
            {
                string path = t.PathOf("cfg/config.xml");
                // Loading a config file that doesn't exist gives the defaults: the default masks
                // and DupWindowLeft of -1.
                var fresh = SyncConfig.Load(path);
                Assert.Equal(ExclusionMatcher.GetDefaultMasks(), fresh.Exclusions);
                Assert.Equal(-1, fresh.DupWindowLeft);

                fresh.Exclusions = new List<string> { "*.bak" };
                fresh.Pairs.Add(new SyncPair { SourcePath = "/s", TargetPath = "/t", SubfolderName = "x", DeleteEnabled = true, TargetIsArchive = true, Exclusions = new List<string> { "bin" } });
                // Versions is filled with a collection initializer, which adds to the list the new
                // TrackedFile already holds.
                fresh.TrackedFiles.Add(new TrackedFile { SourcePath = "/s/a.txt", ReceiveFolder = "/r", Versions = { new FileVersion { Number = 1, FileName = "a (1).txt", IsInitial = true } } });
                fresh.TrackedFolders.Add(new TrackedFolder { SourcePath = "/s", ReceiveFolder = "/r2", Versions = { new FolderVersion { Number = 2, ArchiveFileName = "version_2.zip" } } });
                // The cfg folder was never created, so the load below works only if Save creates
                // it.
                fresh.Save(path);

                var loaded = SyncConfig.Load(path);
                Assert.Equal(new[] { "*.bak" }, loaded.Exclusions);
                var pair = Assert.Single(loaded.Pairs);
                Assert.Equal(new[] { "/s", "/t", "x" }, new[] { pair.SourcePath, pair.TargetPath, pair.SubfolderName });
                Assert.True(pair.DeleteEnabled && pair.TargetIsArchive);
                Assert.Equal(new[] { "bin" }, pair.Exclusions);
                Assert.True(Assert.Single(Assert.Single(loaded.TrackedFiles).Versions).IsInitial);
                Assert.Equal("version_2.zip", Assert.Single(Assert.Single(loaded.TrackedFolders).Versions).ArchiveFileName);
            }
        }
    }
}
