/*
 * Finds folders named exactly _deleted_ plus a yyyy-MM-dd date under the given roots, and either
 * reports them or removes them. FindDeletedFolders gathers the matches; Preview and Clean keep
 * only those dated before today minus daysOld, while PreviewAll and CleanAll take every match.
 * Each pass builds its own CleanupResult and uses its DeletedPaths list to skip folders nested in
 * one already taken. Sizes are measured before removal, and failed deletions are logged through
 * Logger and counted rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace OneWaySync
{
    /// <summary>
    /// Поиск и очистка папок _deleted_YYYY-MM-DD.
    /// </summary>
    public static class DeletedFolderCleaner
    {
        /// <summary>
        /// The pattern checks only the digit layout, so a name with month 13 is still found and
        /// counted, and taken by CleanAll and PreviewAll, but ParseDateFromName rejects its date,
        /// so Clean and Preview skip it.
        /// </summary>
        private static readonly Regex DeletedNamePattern = new Regex(@"^_deleted_(\d{4}-\d{2}-\d{2})$",
            RegexOptions.Compiled);

        /// <summary>
        /// FoldersFound counts every match, including nested ones and ones too new to remove.
        /// FoldersDeleted and DeletedPaths hold only the folders taken.
        /// </summary>
        public class CleanupResult
        {
            public int FoldersFound { get; set; }
            public int FoldersDeleted { get; set; }
            /// <summary>
            /// Sum of file lengths read before removal. Files that cannot be read add zero.
            /// </summary>
            public long BytesFreed { get; set; }
            /// <summary>
            /// Only Clean and CleanAll increase this.
            /// </summary>
            public int Errors { get; set; }
            public List<string> DeletedPaths { get; set; } = new List<string>();
        }

        /// <summary>
        /// Найти все папки _deleted_* в указанных корнях синхронизации.
        /// </summary>
        public static List<string> FindDeletedFolders(IEnumerable<string> roots)
        {
            var result = new List<string>();
            foreach (var root in roots)
            {
                // Blank or missing roots are passed over without logging.
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
                // Folder by folder, so an unreadable subfolder is skipped alone and the rest of the
                // root is still searched. A folder is listed before the folders inside it.
                var pending = new Stack<string>();
                pending.Push(root);
                while (pending.Count > 0)
                {
                    string current = pending.Pop();
                    try
                    {
                        foreach (var dir in Directory.GetDirectories(current))
                        {
                            var name = Path.GetFileName(dir);
                            if (DeletedNamePattern.IsMatch(name))
                                result.Add(dir);
                            // Matching folders are still searched, so trash folders inside trash
                            // are found too. IsInsideAny later keeps them from being counted
                            // twice.
                            pending.Push(dir);
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (DirectoryNotFoundException) { }
                    catch (Exception ex)
                    {
                        // Other errors are logged, and the search goes on with the folders still
                        // on the stack.
                        Logger.LogError("Ошибка поиска _deleted_ в " + current, ex);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Предпросмотр: какие папки будут удалены.
        /// </summary>
        public static CleanupResult Preview(IEnumerable<string> roots, int daysOld)
        {
            var result = new CleanupResult();
            // Midnight today minus daysOld. With daysOld 7, a folder dated exactly seven days back
            // equals the cutoff and is kept, while one dated eight days back is taken. A negative
            // value puts the cutoff in the future, so folders dated today qualify too.
            var cutoff = DateTime.Now.Date.AddDays(-daysOld);
            var folders = FindDeletedFolders(roots);
            result.FoldersFound = folders.Count;

            foreach (var folder in folders)
            {
                var dateOpt = ParseDateFromName(Path.GetFileName(folder));
                // This relies on FindDeletedFolders listing a parent before its children: the
                // parent is already in DeletedPaths when a child is checked. A child still counts
                // on its own if its parent is too new to qualify.
                if (dateOpt.HasValue && dateOpt.Value < cutoff && !IsInsideAny(folder, result.DeletedPaths))
                {
                    result.FoldersDeleted++;
                    result.BytesFreed += GetDirectorySize(folder);
                    result.DeletedPaths.Add(folder);
                }
            }
            return result;
        }

        /// <summary>
        /// Выполнить очистку: удалить папки старше указанного дня.
        /// С логированием.
        /// </summary>
        public static CleanupResult Clean(IEnumerable<string> roots, int daysOld)
        {
            var result = new CleanupResult();
            var cutoff = DateTime.Now.Date.AddDays(-daysOld);
            var folders = FindDeletedFolders(roots);
            result.FoldersFound = folders.Count;

            foreach (var folder in folders)
            {
                var dateOpt = ParseDateFromName(Path.GetFileName(folder));
                // These are the same three conditions Preview uses, so Preview reports what this
                // pass would remove if the disk has not changed in between.
                if (!dateOpt.HasValue || dateOpt.Value >= cutoff || IsInsideAny(folder, result.DeletedPaths)) continue;

                try
                {
                    // Measured first, because nothing is left to measure after the delete.
                    var size = GetDirectorySize(folder);
                    // Recursive delete. A trash folder nested inside one deleted earlier in this
                    // loop went with it and was skipped above.
                    Directory.Delete(folder, true);
                    // The counters change only after Delete returns. A delete that throws partway
                    // counts as one error and adds no bytes, even if some files are already gone.
                    result.FoldersDeleted++;
                    result.BytesFreed += size;
                    result.DeletedPaths.Add(folder);
                    Logger.LogInfo("Удалена папка _deleted_: " + folder + " (" + size + " байт)");
                }
                catch (Exception ex)
                {
                    result.Errors++;
                    Logger.LogError("Не удалось удалить " + folder, ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Полная очистка — все папки _deleted_ без проверки срока.
        /// </summary>
        public static CleanupResult CleanAll(IEnumerable<string> roots)
        {
            var result = new CleanupResult();
            var folders = FindDeletedFolders(roots);
            result.FoldersFound = folders.Count;

            foreach (var folder in folders)
            {
                // No date check, so names whose date fails to parse are removed here too.
                if (IsInsideAny(folder, result.DeletedPaths)) continue;
                try
                {
                    var size = GetDirectorySize(folder);
                    Directory.Delete(folder, true);
                    result.FoldersDeleted++;
                    result.BytesFreed += size;
                    result.DeletedPaths.Add(folder);
                    Logger.LogInfo("Удалена папка _deleted_ (полная очистка): " + folder + " (" + size + " байт)");
                }
                catch (Exception ex)
                {
                    result.Errors++;
                    Logger.LogError("Не удалось удалить " + folder, ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Предпросмотр полной очистки — все папки _deleted_ без фильтра по дате.
        /// </summary>
        public static CleanupResult PreviewAll(IEnumerable<string> roots)
        {
            var result = new CleanupResult();
            var folders = FindDeletedFolders(roots);
            result.FoldersFound = folders.Count;

            foreach (var folder in folders)
            {
                // In this preview FoldersDeleted means "would be deleted": every folder found,
                // less those inside another one, which go with it.
                if (IsInsideAny(folder, result.DeletedPaths)) continue;
                result.FoldersDeleted++;
                result.BytesFreed += GetDirectorySize(folder);
                result.DeletedPaths.Add(folder);
            }
            return result;
        }

        /// <summary>
        /// A trash folder inside one already taken is counted and deleted with it.
        /// </summary>
        private static bool IsInsideAny(string folder, List<string> taken)
            => taken.Exists(p => folder.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns null when the name does not match or the digits are not a real date. The result
        /// is a midnight date, so it compares cleanly with the midnight cutoff.
        /// </summary>
        private static DateTime? ParseDateFromName(string name)
        {
            var m = DeletedNamePattern.Match(name);
            if (!m.Success) return null;
            DateTime d;
            if (DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out d))
                return d;
            return null;
        }

        /// <summary>
        /// Walks every file under the path. A file that fails is skipped, and a failure in the
        /// enumeration itself ends the walk, returning whatever was summed so far.
        /// </summary>
        private static long GetDirectorySize(string path)
        {
            long size = 0;
            try
            {
                foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    try { size += new FileInfo(f).Length; }
                    catch { }
                }
            }
            catch { }
            return size;
        }
    }
}
