/*
 * Searches a folder tree for files and folders whose names match a query and hands each hit to a
 * callback as soon as it is found, rather than collecting the results. Search walks the tree
 * depth-first with an explicit stack, tests names through CheckMatch, and builds a
 * FileSearchResult with size and modification time for each hit. A query containing * or ? is
 * treated as a whole-name mask, compiled by GetMaskRegex and cached per mask and case setting; any
 * other query matches either exactly or as a substring. The cancellation token is checked before
 * each folder and each file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace OneWaySync
{
    /// <summary>Обёртка результата поиска: путь + имя + размер + дата + тип (файл/папка) + тип совпадения.</summary>
    public class FileSearchResult
    {
        public string FullPath { get; set; }
        public string Name { get; set; }
        public string ParentFolder { get; set; }
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        public DateTime Modified { get; set; }
        /// <summary>
        /// Set to Full or Partial by CheckMatch; a mask query only ever produces Full.
        /// </summary>
        public SearchMatchType Match { get; set; }
    }

    /// <summary>
    /// Ленивый рекурсивный поиск по дереву.
    /// Вызывает onResult(FileSearchResult) для каждого совпадения, проверяя CancellationToken на каждом шаге.
    /// Поддерживает Match Case, подстрочный поиск и маски (* и ?).
    /// </summary>
    public class FileSearcher
    {
        // Mask regex cache (thread-safe).
        private static readonly Dictionary<string, Regex> _maskCache = new Dictionary<string, Regex>(StringComparer.Ordinal);
        /// <summary>
        /// Serializes access to _maskCache, so concurrent searches can share compiled regexes
        /// without corrupting the dictionary.
        /// </summary>
        private static readonly object _maskLock = new object();

        /// <param name="rootPath">Корень поиска.</param>
        /// <param name="query">Строка запроса: имя, часть имени или маска (*.cs, file?.txt).</param>
        /// <param name="matchCase">Учитывать регистр.</param>
        /// <param name="searchFiles">Включать файлы в поиск.</param>
        /// <param name="searchDirs">Включать папки в поиск.</param>
        /// <param name="onResult">Колбэк при нахождении каждого совпадения.</param>
        /// <param name="token">Токен отмены.</param>
        public void Search(
            string rootPath,
            string query,
            bool matchCase,
            bool searchFiles,
            bool searchDirs,
            Action<FileSearchResult> onResult,
            CancellationToken token)
        {
            // A null or empty root or query returns at once without ever calling onResult.
            if (string.IsNullOrEmpty(rootPath) || string.IsNullOrEmpty(query)) return;

            bool isMask = query.IndexOf('*') >= 0 || query.IndexOf('?') >= 0;
            // The mask regex is built once per search, not once per name.
            Regex maskRegex = isMask ? GetMaskRegex(query, matchCase) : null;
            StringComparison cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            var stack = new Stack<string>();
            // An explicit stack avoids recursion depth on deep trees. The root is popped first and
            // is never reported itself.
            stack.Push(rootPath);

            while (stack.Count > 0)
            {
                // Cancellation surfaces as an OperationCanceledException thrown out of Search, so
                // callers must catch it; results already passed to onResult stay delivered.
                token.ThrowIfCancellationRequested();

                string current = stack.Pop();

                // Проверка самой папки (не корня).
                if (searchDirs && !string.Equals(current, rootPath, cmp))
                {
                    // The root is excluded by comparing paths with the same case rule as names.
                    // Every other folder is reported when it is popped, before its own files.
                    string dirName = Path.GetFileName(current);
                    SearchMatchType? dm = CheckMatch(dirName, query, isMask, maskRegex, cmp);
                    if (dm.HasValue)
                    {
                        DateTime dirModified = DateTime.MinValue;
                        // If the folder's timestamp can't be read, Modified stays
                        // DateTime.MinValue and the search continues.
                        try { dirModified = new DirectoryInfo(current).LastWriteTime; } catch { }
                        onResult(new FileSearchResult
                        {
                            FullPath     = current,
                            Name         = dirName,
                            ParentFolder = Path.GetDirectoryName(current),
                            IsDirectory  = true,
                            Size         = 0,
                            Modified     = dirModified,
                            Match        = dm.Value
                        });
                    }
                }

                // Файлы в текущей папке.
                if (searchFiles)
                {
                    string[] files;
                    // A folder whose file listing fails, for example for lack of access,
                    // contributes no files, and the walk goes on.
                    try { files = Directory.GetFiles(current); }
                    catch { files = new string[0]; }

                    foreach (string path in files)
                    {
                        token.ThrowIfCancellationRequested();
                        string name = Path.GetFileName(path);
                        SearchMatchType? m = CheckMatch(name, query, isMask, maskRegex, cmp);
                        if (m.HasValue)
                        {
                            long size = 0;
                            DateTime modified = DateTime.MinValue;
                            // On a metadata read failure the hit is still reported, with Size 0
                            // and Modified set to DateTime.MinValue.
                            try
                            {
                                var info = new FileInfo(path);
                                size = info.Length;
                                modified = info.LastWriteTime;
                            }
                            catch { }
                            onResult(new FileSearchResult
                            {
                                FullPath     = path,
                                Name         = name,
                                ParentFolder = Path.GetDirectoryName(path),
                                IsDirectory  = false,
                                Size         = size,
                                Modified     = modified,
                                Match        = m.Value
                            });
                        }
                    }
                }

                // При searchDirs==false мы всё равно хотим искать файлы внутри подпапок.
                string[] subdirs;
                // An unreadable folder yields no subfolders, so its whole subtree is skipped
                // silently.
                try { subdirs = Directory.GetDirectories(current); }
                catch { subdirs = new string[0]; }

                // Because the stack is last-in first-out, subfolders are visited in the reverse of
                // the order GetDirectories returned them.
                foreach (string sub in subdirs)
                    stack.Push(sub);
            }
        }

        private static SearchMatchType? CheckMatch(
            string name, string query, bool isMask, Regex maskRegex, StringComparison cmp)
        {
            if (isMask)
            {
                // A mask must match the whole name: "*.cs" matches "Program.cs" but not
                // "Program.cs.bak".
                return (maskRegex != null && maskRegex.IsMatch(name))
                    ? SearchMatchType.Full
                    : (SearchMatchType?)null;
            }

            // Exact equality is checked before substring, so it takes precedence. With matchCase
            // off, query "log" gives Full for "Log" and Partial for "changelog.txt".
            if (name.Equals(query, cmp))     return SearchMatchType.Full;
            if (name.IndexOf(query, cmp) >= 0) return SearchMatchType.Partial;
            return null;
        }

        /// <summary>Переводит маску (*, ?) в Regex.</summary>
        private static Regex GetMaskRegex(string mask, bool matchCase)
        {
            // The suffix keeps case-sensitive and case-insensitive regexes for the same mask
            // apart, for example "*.cs|C" and "*.cs|I".
            string key = mask + (matchCase ? "|C" : "|I");
            lock (_maskLock)
            {
                Regex r;
                if (_maskCache.TryGetValue(key, out r)) return r;

                var sb = new System.Text.StringBuilder();
                sb.Append('^');
                // The * becomes ".*", ? matches exactly one character and everything else is
                // escaped literally, anchored at both ends. So "file?.txt" matches "file1.txt" but
                // not "file12.txt".
                foreach (char c in mask)
                {
                    if      (c == '*') sb.Append(".*");
                    else if (c == '?') sb.Append('.');
                    else               sb.Append(Regex.Escape(c.ToString()));
                }
                sb.Append('$');

                RegexOptions opts = RegexOptions.Compiled;
                if (!matchCase) opts |= RegexOptions.IgnoreCase;

                r = new Regex(sb.ToString(), opts);
                _maskCache[key] = r;
                return r;
            }
        }
    }
}
