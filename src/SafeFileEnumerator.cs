using System.Collections.Generic;
using System.IO;

namespace OneWaySync
{
    /// <summary>
    /// Ленивый рекурсивный обход файлов: папки, которые не читаются, пропускаются;
    /// с масками — пропускается всё, что исключает ExclusionMatcher (в исключённую папку
    /// обход не заходит).
    /// </summary>
    public static class SafeFileEnumerator
    {
        public static IEnumerable<string> EnumerateFiles(string root)
        {
            return EnumerateFiles(root, null);
        }

        /// <summary>
        /// The walk uses an explicit stack, so a deep tree cannot overflow the call stack.
        /// Subfolders are popped in reverse order of listing.
        /// </summary>
        public static IEnumerable<string> EnumerateFiles(string root, IList<string> masks)
        {
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                string[] files, subs;
                // Both lists are read before anything is yielded, so an unreadable folder is
                // logged and skipped whole. An iterator cannot yield inside a try that has a
                // catch, which is why the reads stand apart.
                try
                {
                    files = Directory.GetFiles(dir);
                    subs = Directory.GetDirectories(dir);
                }
                catch (System.Exception ex)
                {
                    Logger.LogError("Папка пропущена при обходе: " + dir, ex);
                    continue;
                }

                foreach (string file in files)
                {
                    if (!ExclusionMatcher.IsExcludedName(Path.GetFileName(file), masks))
                        yield return file;
                }
                foreach (string sub in subs)
                {
                    // An excluded folder is never pushed, so nothing beneath it is visited.
                    if (!ExclusionMatcher.IsExcludedName(Path.GetFileName(sub), masks))
                        stack.Push(sub);
                }
            }
        }

        /// <summary>Число файлов и их общий размер — по тому же обходу.</summary>
        public static (int count, long size) GetStats(string root, IList<string> masks)
        {
            int count = 0;
            long size = 0;
            foreach (string file in EnumerateFiles(root, masks))
            {
                count++;
                // A file that vanished or cannot be read still counts, but adds no size.
                try { size += new FileInfo(file).Length; }
                catch { }
            }
            return (count, size);
        }
    }
}
