/*
 * Walks a folder tree, records each readable file with its size, dates and a name split into base
 * and copy number, and sorts the records into groups of likely duplicates. Scan drives the work.
 * EnumerateFiles feeds CollectAllFiles, which parses each name with ParseName and records the
 * folder relative to the root. BuildCopyGroups then gathers same-named files of equal size. Files
 * left outside the kept copy groups go to BuildVersionGroups, which looks for same-named files of
 * differing sizes in one folder. Cancellation is checked per directory and per file, and it
 * surfaces from Scan as OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace OneWaySync
{
    /// <summary>
    /// Запись об одном файле-кандидате на дубликат.
    /// </summary>
    public class DuplicateFile
    {
        public string FullPath { get; set; }
        /// <summary>
        /// Containing folder relative to the scanned root, with no leading separator, or an empty
        /// string for files directly in the root. It tells cross-folder copies from local ones and
        /// is part of the version grouping key.
        /// </summary>
        public string Folder { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Name without extension and without a trailing " (N)". An original and its numbered
        /// copies share this value, which is what lets them group together.
        /// </summary>
        public string BaseName { get; set; }
        public int? DuplicateNumber { get; set; }   // null — оригинал
        public long Size { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public string Type { get; set; }
        public string Resolution { get; set; }

        public bool IsOriginal { get { return !DuplicateNumber.HasValue; } }
    }

    /// <summary>
    /// Группа дубликатов одного типа.
    /// </summary>
    public class DuplicateGroup
    {
        public string BaseName { get; set; }
        /// <summary>
        /// Lower-case extension with its leading dot, as Path.GetExtension returns it, or empty
        /// when there is none. DuplicateFile.Type drops the dot instead.
        /// </summary>
        public string Extension { get; set; }
        public DuplicateKind Kind { get; set; }
        /// <summary>
        /// False for copy groups, whose files share one size by construction, and true for version
        /// groups, which need at least two sizes.
        /// </summary>
        public bool HasDifferentSizes { get; set; }
        /// <summary>
        /// Контрольная сумма проверена.
        /// </summary>
        public bool HashChecked { get; set; }
        public List<DuplicateFile> Files { get; set; } = new List<DuplicateFile>();
    }

    /// <summary>
    /// Сканирует папку и группирует рекурсивные копии и версии файлов.
    /// </summary>
    public class DuplicateScanner
    {
        /// <summary>
        /// Matches a name ending in a number in parentheses, with optional whitespace before it.
        /// "Report (2)" and "Report(2)" both give base "Report" and num "2". The base needs at
        /// least one character, so a bare "(1)" does not match.
        /// </summary>
        private static readonly Regex DupSuffix =
            new Regex(@"^(?<base>.+?)\s*\((?<num>\d+)\)$", RegexOptions.Compiled);

        /// <summary>
        /// Returns cross-folder copy groups first, and only when searchCrossFolderCopies is set.
        /// Same-folder copy groups come next, then version groups. Files already placed in a kept
        /// copy group are withheld from the version search. When the cross-folder option is off,
        /// files of those groups stay available for version grouping.
        /// </summary>
        public List<DuplicateGroup> Scan(
            string rootPath,
            bool searchCrossFolderCopies,
            IProgress<int> progress,
            CancellationToken token)
        {
            // Checked up front so a missing root fails with an exception. Without it,
            // EnumerateFiles would log the failure and skip the directory, and Scan would return
            // an empty result.
            if (!Directory.Exists(rootPath))
                throw new DirectoryNotFoundException("Папка не найдена: " + rootPath);

            var files = CollectAllFiles(rootPath, progress, token);

            var result = new List<DuplicateGroup>();

            // --- КОПИИ: "Name.ext" и "Name (N).ext" ---
            var allCopyGroups = BuildCopyGroups(files);

            // Разделяем: копии в одной папке и копии из разных папок
            var sameFolderCopyGroups = new List<DuplicateGroup>();
            var crossFolderCopyGroups = new List<DuplicateGroup>();

            foreach (var group in allCopyGroups)
            {
                var uniqueFolders = group.Files.Select(f => f.Folder).Distinct().Count();
                // A group spanning several relative folders holds copies spread across the tree;
                // a group inside one folder holds local copies.
                group.Kind = uniqueFolders > 1 ? DuplicateKind.Copies : DuplicateKind.LocalCopies;

                if (uniqueFolders > 1)
                    crossFolderCopyGroups.Add(group);
                else
                    sameFolderCopyGroups.Add(group);
            }

            var copyGroups = searchCrossFolderCopies ? crossFolderCopyGroups : new List<DuplicateGroup>();

            // --- ВЕРСИИ: "Name.ext" и "Name (N).ext" разного размера в одной папке ---
            var filesInCopies = new HashSet<DuplicateFile>(
                sameFolderCopyGroups.SelectMany(g => g.Files)
                .Concat(copyGroups.SelectMany(g => g.Files)));

            var remainingForVersions = files.Where(f => !filesInCopies.Contains(f)).ToList();
            var versionGroups = BuildVersionGroups(remainingForVersions);

            result.AddRange(copyGroups);
            result.AddRange(sameFolderCopyGroups);
            result.AddRange(versionGroups);
            return result;
        }

        /// <summary>
        /// A file whose metadata cannot be read is logged and skipped but still counted, so
        /// progress counts visited paths, not records. Reports go out every 50 paths and once more
        /// at the end with the total: with 120 paths they are 50, 100 and 120.
        /// </summary>
        private List<DuplicateFile> CollectAllFiles(
            string rootPath,
            IProgress<int> progress,
            CancellationToken token)
        {
            var list = new List<DuplicateFile>();
            int count = 0;

            foreach (var path in EnumerateFiles(rootPath, token))
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    var info = new FileInfo(path);
                    var (baseName, dupNum) = ParseName(info);

                    list.Add(new DuplicateFile
                    {
                        FullPath = info.FullName,
                        Folder = GetRelativeFolder(rootPath, info.DirectoryName),
                        FileName = info.Name,
                        BaseName = baseName,
                        DuplicateNumber = dupNum,
                        Size = info.Length,
                        Created = info.CreationTime,
                        Modified = info.LastWriteTime,
                        Type = string.IsNullOrEmpty(info.Extension)
                            ? "(нет)"
                            : info.Extension.TrimStart('.').ToLowerInvariant()
                    });
                }
                catch (Exception ex)
                {
                    Logger.LogError("Ошибка чтения: " + path, ex);
                }

                count++;
                if (count % 50 == 0 && progress != null)
                    progress.Report(count);
            }

            if (progress != null)
                progress.Report(count);

            return list;
        }

        /// <summary>
        /// Groups by base name, lower-case extension and exact byte size, ignoring folder. For
        /// example, "a.txt" in one folder and "a (1).txt" in another with equal sizes land
        /// together. Groups of one file are dropped. Files are ordered oldest-created first, and
        /// the Kind set here is overwritten by Scan.
        /// </summary>
        private List<DuplicateGroup> BuildCopyGroups(List<DuplicateFile> files)
        {
            var groups = new List<DuplicateGroup>();

            var copyGroups = files
                .GroupBy(f => new
                {
                    f.BaseName,
                    Ext = Path.GetExtension(f.FileName).ToLowerInvariant(),
                    f.Size
                })
                .Where(g => g.Count() >= 2);

            foreach (var g in copyGroups)
            {
                var items = g.OrderBy(f => f.Created).ToList();
                groups.Add(new DuplicateGroup
                {
                    BaseName = g.Key.BaseName,
                    Extension = g.Key.Ext,
                    Kind = DuplicateKind.Copies,
                    HasDifferentSizes = false,
                    Files = items
                });
            }

            return groups;
        }

        /// <summary>
        /// Groups by relative folder, base name and lower-case extension, and keeps a group only if
        /// it has two or more distinct sizes. Files are ordered by copy number, with the original
        /// counted as 0, so "a.txt", "a (1).txt" and "a (3).txt" come out in that order.
        /// </summary>
        private List<DuplicateGroup> BuildVersionGroups(List<DuplicateFile> files)
        {
            var groups = new List<DuplicateGroup>();

            var versionGroups = files
                .GroupBy(f => new
                {
                    f.Folder,
                    f.BaseName,
                    Ext = Path.GetExtension(f.FileName).ToLowerInvariant()
                })
                .Where(g => g.Count() >= 2);

            foreach (var g in versionGroups)
            {
                var unique = g.Select(f => f.Size).Distinct().ToList();
                if (unique.Count < 2) continue;

                var items = g.OrderBy(f => f.DuplicateNumber.GetValueOrDefault()).ToList();
                groups.Add(new DuplicateGroup
                {
                    BaseName = g.Key.BaseName,
                    Extension = g.Key.Ext,
                    Kind = DuplicateKind.Versions,
                    HasDifferentSizes = true,
                    Files = items
                });
            }

            return groups;
        }

        /// <summary>
        /// Depth-first walk with an explicit stack, yielded lazily. Each directory's files are
        /// yielded before its subdirectories are pushed, so those subdirectories pop in reverse
        /// order. A directory denied by access rights is skipped silently. Any other failure is
        /// logged, and the directory is skipped along with everything below it.
        /// </summary>
        private IEnumerable<string> EnumerateFiles(string root, CancellationToken token)
        {
            var stack = new Stack<string>();
            stack.Push(root);

            while (stack.Count > 0)
            {
                token.ThrowIfCancellationRequested();

                var dir = stack.Pop();
                string[] files;
                string[] subs;

                try
                {
                    files = Directory.GetFiles(dir);
                    subs = Directory.GetDirectories(dir);
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    Logger.LogError("Ошибка обхода: " + dir, ex);
                    continue;
                }

                foreach (var f in files)
                    yield return f;

                foreach (var sub in subs)
                    stack.Push(sub);
            }
        }

        /// <summary>
        /// Возвращает основу имени (без " (N)") и номер копии.
        /// Для оригинала номер копии — null.
        /// </summary>
        private (string baseName, int? dupNumber) ParseName(FileInfo info)
        {
            // Only the last extension is removed, so "Report (2).tar.gz" becomes "Report (2).tar".
            // That name does not end in ")", so it is kept whole as an original.
            string nameWithoutExt = Path.GetFileNameWithoutExtension(info.Name);

            var match = DupSuffix.Match(nameWithoutExt);
            // A number too large for an int, or in non-ASCII digits, is no copy number: the name
            // stays whole, as for an original.
            if (match.Success && int.TryParse(match.Groups["num"].Value, out int num))
            {
                string baseName = match.Groups["base"].Value.TrimEnd();
                return (baseName, num);
            }

            return (nameWithoutExt, null);
        }

        private string GetRelativeFolder(string root, string folder)
        {
            if (string.IsNullOrEmpty(folder))
                return "";

            // The first root.Length characters are cut off without comparison, so folder is
            // expected to start with root's text. With root "C:\Data", "C:\Data\A\B" yields "A\B"
            // and "C:\Data" itself yields an empty string.
            if (folder.Length <= root.Length)
                return "";

            return folder.Substring(root.Length).TrimStart('\\', '/');
        }
    }
}
