/*
 * Decides whether a path or a single name should be skipped by testing wildcard masks (* and ?)
 * against names, ignoring case. IsExcluded splits a full path into its folder and file names and
 * reports a hit if any mask matches any one of them. IsExcludedName tests a single name. Both turn
 * each trimmed mask into an anchored regex through GetRegex, which keeps compiled regexes in a
 * shared cache guarded by one lock. Three factory methods hand out preset mask lists.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace OneWaySync
{
    public static class ExclusionMatcher
    {
        // Simple cache for compiled regexes to avoid re-compilation
        private static readonly Dictionary<string, Regex> _cache = new Dictionary<string, Regex>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards every read and write of _cache, so concurrent callers never compile or insert
        /// into the dictionary at the same time.
        /// </summary>
        private static readonly object _lock = new object();

        public static bool IsExcluded(string fullPath, IList<string> masks)
        {
            if (string.IsNullOrEmpty(fullPath)) return false;
            if (masks == null || masks.Count == 0) return false;

            // Windows normalization: Use both separators
            var parts = fullPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var mask in masks)
            {
                // Blank masks are skipped, and the rest are trimmed, so " bin " and "bin" share
                // one cache entry and one compiled regex.
                if (string.IsNullOrWhiteSpace(mask)) continue;

                // VS Behavior: Simple mask without path separator matches ANY name in the tree
                // e.g. "bin" matches "Project/bin/Debug"
                var regex = GetRegex(mask.Trim());
                
                // Each segment is matched whole, so "bin" hits "Project\\bin\\Debug" through its
                // "bin" segment but never "binary". The first hit from any mask ends the search at
                // once.
                foreach (var part in parts)
                {
                    if (regex.IsMatch(part))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Проверяет одно имя файла или папки против набора масок (VS-semantics).
        /// </summary>
        public static bool IsExcludedName(string fileName, IList<string> masks)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            if (masks == null || masks.Count == 0) return false;

            foreach (var mask in masks)
            {
                if (string.IsNullOrWhiteSpace(mask)) continue;
                if (GetRegex(mask.Trim()).IsMatch(fileName)) return true;
            }
            return false;
        }

        /// <summary>
        /// Each call builds a new list, so a caller may add or remove entries without affecting
        /// later calls.
        /// </summary>
        public static List<string> GetDefaultMasks()
        {
            return new List<string>
            {
                "~$*",
                "*.tmp",
                "*.temp",
                "*.bak",
                "Thumbs.db",
                "desktop.ini",
                ".DS_Store",
                "_deleted_*",
                "*.crdownload", 
                "*.part",
                "*.partial",
                "*.download"
            };
        }

        /// <summary>
        /// Folder names such as "Library" carry no wildcards and match only a segment with exactly
        /// that name, ignoring case. This list and GetVsMasks overlap ("obj", "*.user"), and a
        /// merged list with duplicates still compiles one cached regex per distinct mask.
        /// </summary>
        public static List<string> GetUnityMasks()
        {
            return new List<string>
            {
                "Library",
                "Temp",
                "obj",
                "Build",
                "Builds",
                "Logs",
                "UserSettings",
                "*.csproj",
                "*.sln",
                "*.user",
                "*.pidb",
                "*.booproj",
                "*.svd",
                "*.pdb",
                "*.mdb",
                "*.opendb",
                "*.VC.db"
            };
        }

        public static List<string> GetVsMasks()
        {
            return new List<string>
            {
                "bin",
                "obj",
                ".vs",
                "packages",
                "*.suo",
                "*.user",
                "*.userosscache",
                "*.sln.docstates"
            };
        }

        private static Regex GetRegex(string mask)
        {
            lock (_lock)
            {
                Regex regex;
                if (!_cache.TryGetValue(mask, out regex))
                {
                    // Convention for .gitignore-style masks:
                    // ".xxx" without wildcards → "*.xxx" (Unity/VS "extension only" semantics).
                    string normalized = mask;
                    // Example: ".DS_Store" becomes "*.DS_Store", giving "^.*\.DS_Store$", which
                    // matches ".DS_Store" itself and also "a.DS_Store"; ".vs" likewise matches
                    // "x.vs".
                    if (mask.StartsWith(".") && mask.IndexOf('*') < 0 && mask.IndexOf('?') < 0)
                        normalized = "*" + mask;

                    // Convert VS Wildcard: * -> .* , ? -> .
                    var escaped = new System.Text.StringBuilder();
                    escaped.Append("^");
                    // Every character other than * and ? is escaped, so "*.tmp" yields "^.*\.tmp$"
                    // with a literal dot. The ^ and $ anchors force a match of the whole name
                    // rather than a substring.
                    foreach (char c in normalized)
                    {
                        if (c == '*') escaped.Append(".*");
                        else if (c == '?') escaped.Append(".");
                        else escaped.Append(Regex.Escape(c.ToString()));
                    }
                    escaped.Append("$");

                    regex = new Regex(escaped.ToString(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
                    // The cache key is the trimmed mask before the leading-dot rewrite. Keys are
                    // compared ignoring case, which agrees with the IgnoreCase regex.
                    _cache[mask] = regex;
                }
                return regex;
            }
        }
    }
}
