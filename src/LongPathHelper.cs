using System;
using System.IO;

namespace OneWaySync
{
    /// <summary>
    /// Файловые операции с путями длиннее MAX_PATH: на Windows такой путь получает
    /// префикс \\?\ (\\?\UNC\ для сетевых), в остальных системах проходит без изменений.
    /// </summary>
    public static class LongPathHelper
    {
        private const int MaxPath = 260;

        public static string ToLongPath(string path)
        {
            if (string.IsNullOrEmpty(path) || Path.DirectorySeparatorChar != '\\') return path;
            if (path.Length < MaxPath || path.StartsWith(@"\\?\")) return path;
            if (path.StartsWith(@"\\")) return @"\\?\UNC\" + path.Substring(2);
            return @"\\?\" + path;
        }

        public static bool FileExists(string path) => File.Exists(ToLongPath(path));

        public static bool DirectoryExists(string path) => Directory.Exists(ToLongPath(path));

        public static void CreateDirectory(string path) => Directory.CreateDirectory(ToLongPath(path));

        public static void DeleteFile(string path) => File.Delete(ToLongPath(path));

        public static void CopyFile(string source, string target, bool overwrite) =>
            File.Copy(ToLongPath(source), ToLongPath(target), overwrite);

        public static void MoveFile(string source, string target) => File.Move(ToLongPath(source), ToLongPath(target));

        public static long GetFileSize(string path) => new FileInfo(ToLongPath(path)).Length;

        public static DateTime GetLastWriteTimeUtc(string path)
        {
            string p = ToLongPath(path);
            return Directory.Exists(p) ? Directory.GetLastWriteTimeUtc(p) : File.GetLastWriteTimeUtc(p);
        }

        public static void SetLastWriteTimeUtc(string path, DateTime time) => File.SetLastWriteTimeUtc(ToLongPath(path), time);

        public static FileAttributes GetAttributes(string path) => File.GetAttributes(ToLongPath(path));

        public static void SetAttributes(string path, FileAttributes attributes) => File.SetAttributes(ToLongPath(path), attributes);

        public static string[] GetDirectories(string path) => Directory.GetDirectories(ToLongPath(path));
    }
}
