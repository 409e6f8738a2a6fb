/*
 * Tests take TrackedFileManager through the life of a tracked file and of a tracked folder, each
 * with its own receive folder. The manager works on the lists passed to its constructor, and a
 * test passes null for the kind it doesn't use. A file's versions are numbered copies "name
 * (n).ext" next to a current copy and a versions.txt log. A folder's versions are zips named
 * version_n.zip. The cleanup check sets every version's date back and then counts which versions
 * may be removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace OneWaySync.Tests
{
    public class TrackedFileManagerTests
    {
        [Fact]
        public void TrackedFile_AddSaveRestoreAndCleanup()
        {
            using (var t = new TestFolder())
            {
                string source = t.Write("work/report.txt", "v1");
                string receive = t.PathOf("receive");
                var manager = new TrackedFileManager(new List<TrackedFile>(), new List<TrackedFolder>());

                // AddFile puts a current copy under the file's own name and saves version 1 as
                // "report (1).txt", marked as the initial version.
                var tracked = manager.AddFile(source, receive);
                Assert.Equal("v1", File.ReadAllText(Path.Combine(receive, "report.txt")));
                var initial = Assert.Single(tracked.Versions);
                Assert.True(initial.IsInitial);
                Assert.Equal("v1", File.ReadAllText(Path.Combine(receive, "report (1).txt")));

                File.WriteAllText(source, "v2");
                // The new version takes the next number, and the current copy is refreshed from
                // the source.
                var second = manager.SaveVersion(tracked, "вторая");
                Assert.Equal("report (2).txt", second.FileName);
                Assert.Equal("v2", File.ReadAllText(Path.Combine(receive, "report.txt")));
                // A log line starts with the number and ends with the file name and the comment;
                // the fields in between are not checked.
                Assert.Contains(File.ReadAllLines(Path.Combine(receive, "versions.txt")), l => l.StartsWith("2 | ") && l.EndsWith("report (2).txt | вторая"));

                // Restoring version 1 writes its content back to the source, and the call returns
                // a newly saved version numbered 3.
                var saved = manager.RestoreVersion(tracked, initial, true, "назад");
                Assert.Equal("v1", File.ReadAllText(source));
                Assert.Equal(3, saved.Number);

                // Everything is made old; only the plain version 2 may go.
                foreach (var v in tracked.Versions) v.SavedAt = DateTime.Now.AddDays(-40);
                saved.IsProtected = true;
                // Version 1 is initial and version 3 is protected, so at 30 days only version 2 is
                // due; the count from the preview comes before any deletion.
                Assert.Equal(1, manager.PreviewCleanup(30).VersionsDeleted);
                var result = manager.ExecuteCleanup(30);
                Assert.Equal(1, result.VersionsDeleted);
                Assert.Equal(new[] { 1, 3 }, tracked.Versions.Select(v => v.Number));
                // The file of version 2 is removed from disk, while the initial copy stays.
                Assert.False(File.Exists(Path.Combine(receive, "report (2).txt")));
                Assert.True(File.Exists(Path.Combine(receive, "report (1).txt")));
            }
        }

        [Fact]
        public void AddFile_MissingFile_ThrowsAndTracksNothing()
        {
            using (var t = new TestFolder())
            {
                var files = new List<TrackedFile>();
                var manager = new TrackedFileManager(files, null);
                Assert.Throws<FileNotFoundException>(() => manager.AddFile(t.PathOf("none.txt"), t.PathOf("receive")));
                // The file check comes before the file is added, so the passed list stays empty.
                Assert.Empty(files);
            }
        }

        [Fact]
        public void TrackedFolder_ZipVersionsRoundTrip()
        {
            using (var t = new TestFolder())
            {
                t.Write("proj/a.txt", "a1");
                t.Write("proj/sub/b.txt", "b1");
                string receive = t.PathOf("receive");
                var manager = new TrackedFileManager(null, new List<TrackedFolder>());

                // The whole tree goes into version_1.zip, and FileCount counts files in subfolders
                // too, which gives 2.
                var folder = manager.AddFolder(t.PathOf("proj"), receive);
                Assert.True(File.Exists(Path.Combine(receive, "version_1.zip")));
                Assert.Equal(2, folder.Versions[0].FileCount);

                File.WriteAllText(t.PathOf("proj/a.txt"), "a2");
                t.Write("proj/new.txt", "new");
                var second = manager.SaveFolderVersion(folder, "вторая");
                Assert.Equal("version_2.zip", second.ArchiveFileName);

                // Going back to version 1 brings back the old content and removes new.txt, which
                // that zip doesn't contain, so the folder's contents are replaced rather than only
                // overwritten.
                manager.RestoreFolderVersion(folder, folder.Versions[0], false, "назад");
                Assert.Equal("a1", File.ReadAllText(t.PathOf("proj/a.txt")));
                Assert.Equal("b1", File.ReadAllText(t.PathOf("proj/sub/b.txt")));
                Assert.False(File.Exists(t.PathOf("proj/new.txt")));

                // Restoring version 2 brings back both the changed a.txt and new.txt.
                manager.RestoreFolderVersion(folder, second, false, "вперёд");
                Assert.Equal("a2", File.ReadAllText(t.PathOf("proj/a.txt")));
                Assert.Equal("new", File.ReadAllText(t.PathOf("proj/new.txt")));
            }
        }
    }
}
