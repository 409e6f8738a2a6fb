using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Tar;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Compressors;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.Deflate;
using SharpCompress.Compressors.Xz;
using SharpCompress.Readers;

namespace OneWaySync
{
    /// <summary>
    /// Входящая запись в архиве (файл/папка внутри).
    /// VirtualPath (для сравнения файлов) — формат "archive.zip!внутренний/путь".
    /// </summary>
    public class ArchiveEntryInfo
    {
        public string ArchivePath { get; set; }     // полный путь к .zip/.7z и т.д. на диске
        public string EntryKey { get; set; }        // путь внутри архива ("folder/file.txt", "/" как разделитель)
        public string EntryName { get; set; }       // имя файла внутри архива
        public string EntryFolder { get; set; }     // путь папки внутри архива ("" для корня)
        public long Size { get; set; }
        public long CompressedSize { get; set; }
        public DateTime LastModified { get; set; }
        public bool IsDirectory { get; set; }

        // Виртуальный путь для сравнения: "C:\path\archive.zip!folder/file.txt"
        public string VirtualPath => ArchivePath + "!" + EntryKey;

        /// <summary>
        /// Lower case without the dot, e.g. "Photo.JPG" gives "jpg". A name with no extension gives
        /// "".
        /// </summary>
        public string Extension => System.IO.Path.GetExtension(EntryName ?? "").TrimStart('.').ToLowerInvariant();
    }

    /// <summary>
    /// Открытие архивов и извлечение внутреннего дерева.
    /// Использует SharpCompress — чистый C#, без внешних утилит.
    /// Поддерживает ZIP / 7Z / RAR / TAR / GZ / BZ2 / XZ.
    /// </summary>
    public static class ArchiveHelper
    {
        private static readonly HashSet<string> SupportedExtensions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".tbz", ".xz", ".txz", ".iso", ".cab"
            };

        /// <summary>
        /// This runs once per process. A failed registration is ignored, and OpenArchive then falls
        /// back to UTF-8.
        /// </summary>
        static ArchiveHelper()
        {
            // Нужно для чтения RAR архивов созданных старым WinRAR (кодировки типа Windows-1251, CP866 и т.п.)
            try { Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); } catch { }
        }

        public static bool IsArchive(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = System.IO.Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return false;
            return SupportedExtensions.Contains(ext);
        }

        /// <summary>
        /// Открывает архив — путь к файлу на диске.
        /// Для обычных архивов использует стандартные конструкторы ZipArchive/SevenZipArchive/RarArchive/TarArchive,
        /// а для неизвестных расширений — ArchiveFactory.Open (автоопределение).
        /// </summary>
        private static IArchive OpenArchive(string path, string password = null)
        {
            var fi = new FileInfo(path);

            // Кодировка для имён файлов внутри архива:
            // CP866 (кириллица старых архиваторов на русской Windows; SharpCompress не различает).
            Encoding enc;
            // UTF-8 is the fallback if code page 866 cannot be obtained.
            try { enc = Encoding.GetEncoding(866); } catch { enc = Encoding.UTF8; }

            var opts = new ReaderOptions
            {
                ArchiveEncoding = new ArchiveEncoding
                {
                    Default = enc,
                },
            };
            if (!string.IsNullOrEmpty(password))
                opts.Password = password;

            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();

            switch (ext)
            {
                case ".zip":
                    return ZipArchive.Open(fi, opts);
                case ".7z":
                    return SevenZipArchive.Open(fi, opts);
                case ".rar":
                    return RarArchive.Open(fi, opts);
                case ".tar":
                    return TarArchive.Open(fi, opts);
                case ".gz":
                case ".tgz":
                case ".bz2":
                case ".tbz":
                case ".xz":
                case ".txz":
                    return OpenCompressed(fi, ext, opts);
                default:
                    // Неизвестное расширение — пусть SharpCompress сам определит формат
                    return ArchiveFactory.Open(fi);
            }
        }

        /// <summary>
        /// Сжатый tar или одиночный сжатый файл: поток распаковывается во временный файл, который
        /// удаляется при закрытии архива. Внутри tar — его записи, иначе одна запись с именем файла
        /// без последнего расширения ("a.txt.gz" → "a.txt").
        /// </summary>
        private static IArchive OpenCompressed(FileInfo fi, string ext, ReaderOptions opts)
        {
            var temp = new FileStream(System.IO.Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite,
                FileShare.None, 81920, FileOptions.DeleteOnClose);
            using (var input = fi.OpenRead())
            using (Stream unpacked = ext.EndsWith("gz") ? new GZipStream(input, CompressionMode.Decompress)
                : ext.Contains("bz") ? new BZip2Stream(input, CompressionMode.Decompress, false)
                : (Stream)new XZStream(input))
                unpacked.CopyTo(temp);
            temp.Position = 0;
            bool isTar = TarArchive.IsTarFile(temp);
            temp.Position = 0;
            if (isTar) return TarArchive.Open(temp, opts);
            var single = TarArchive.Create();
            single.AddEntry(System.IO.Path.GetFileNameWithoutExtension(fi.Name), temp, true, temp.Length, fi.LastWriteTime);
            return single;
        }

        /// <summary>
        /// Читает все файловые записи (без директорий, которые выводятся из путей) из архива.
        /// </summary>
        public static List<ArchiveEntryInfo> ReadEntries(string archivePath, string password = null)
        {
            var result = new List<ArchiveEntryInfo>();
            // A missing file gives an empty list, not an exception.
            if (!File.Exists(archivePath)) return result;

            try
            {
                using (var archive = OpenArchive(archivePath, password))
                {
                    foreach (var entry in archive.Entries)
                    {
                        if (entry.IsDirectory) continue;
                        // В SharpCompress для продолжённых волюмов / неполного ключа Key может быть null
                        if (string.IsNullOrEmpty(entry.Key)) continue;
                        long compressed = 0;
                        // Reading CompressedSize can throw for some formats, so it stays 0 rather
                        // than dropping the entry.
                        try { compressed = entry.CompressedSize; } catch { }
                        result.Add(new ArchiveEntryInfo
                        {
                            ArchivePath = archivePath,
                            // Нормализуем разделители в "/".
                            EntryKey = entry.Key.Replace('\\', '/'),
                            EntryName = System.IO.Path.GetFileName(entry.Key),
                            EntryFolder = System.IO.Path.GetDirectoryName(entry.Key)?.Replace('\\', '/') ?? "",
                            Size = entry.Size,
                            CompressedSize = compressed,
                            LastModified = entry.LastModifiedTime ?? DateTime.MinValue,
                            IsDirectory = false,
                        });
                    }
                }
            }
            catch (SharpCompress.Common.CryptographicException)
            {
                // Only password errors reach the caller. Any other failure is logged, and the
                // entries read before it are still returned.
                throw new InvalidOperationException(
                    "Архив защищён паролем или пароль неверный: " + archivePath);
            }
            catch (Exception ex)
            {
                Logger.LogError("Не удалось прочитать архив: " + archivePath, ex);
            }

            return result;
        }

        /// <summary>
        /// Извлекает ОДИН файл из архива в targetDir (сохраняя путь внутри архива как подпапки).
        /// Используется для временного просмотра — файл открывается в системной программе.
        /// </summary>
        public static void ExtractEntry(string archivePath, string entryKey, string targetDir, string password = null)
        {
            if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);

            using (var archive = OpenArchive(archivePath, password))
            {
                // Only backslashes in the archive key are turned into '/'. entryKey is not
                // normalised, so it must already use '/'. Keys from ReadEntries meet this rule. If
                // several entries match, the first one in archive order wins.
                var target = archive.Entries.FirstOrDefault(e =>
                    // Сравниваем канонные пути (без учёта разделителей и регистра) —
                    // на Windows пути регистронезависимы, entry.EntryKey у архиватора может быть
                    // записан как "Files/Inner/x.jpg" при запросе "files/inner/x.jpg".
                    string.Equals(e.Key?.Replace('\\', '/'), entryKey, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                    throw new FileNotFoundException("Запись не найдена в архиве: " + entryKey);

                // Санируем путь: убираем "..\" чтобы не вывести файл за пределы targetDir (Zip Slip).
                string safeKey = SanitizeEntryKey(entryKey);
                string destPath = System.IO.Path.Combine(targetDir, safeKey);
                string fullBase = System.IO.Path.GetFullPath(targetDir).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                // The trailing separator in the prefix keeps a sibling folder from passing the
                // check. For base "C:\t\x", the path "C:\t\x2\f" is rejected. The comparison
                // ignores case, as Windows paths do.
                if (!System.IO.Path.GetFullPath(destPath).StartsWith(fullBase + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Небезопасный путь в архиве (Zip Slip): " + entryKey);

                // This creates the subfolders that mirror the entry's path inside the archive.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destPath));
                // File.Create overwrites a file left over from an earlier extraction.
                using (var stream = target.OpenEntryStream())
                using (var output = File.Create(destPath))
                    stream.CopyTo(output);
            }
        }

        /// <summary>
        /// Удаляет из пути части ".." и "." — защита от Zip Slip.
        /// </summary>
        public static string SanitizeEntryKey(string entryKey)
        {
            // Empty, and keys made only of "."/".." parts, become "_". This keeps Combine from
            // returning targetDir itself as the file path.
            if (string.IsNullOrEmpty(entryKey)) return "_";
            var parts = entryKey.Replace('\\', '/').TrimStart('/')
                .Split(new[] { '/' })
                .Where(p => p != ".." && p != "." && !string.IsNullOrEmpty(p))
                .ToArray();
            if (parts.Length == 0) return "_";
            return string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), parts);
        }

        /// <summary>
        /// Возвращает имя папки для полного извлечения architecture.zip → D:\dir\architecture\
        /// </summary>
        public static string DefaultExtractFolder(string archivePath)
        {
            string parent = System.IO.Path.GetDirectoryName(archivePath) ?? "";
            string name = System.IO.Path.GetFileNameWithoutExtension(archivePath);
            // "D:\dir\architecture.zip" gives "D:\dir\architecture". Only the last extension is
            // stripped, so "a.tar.gz" gives "D:\dir\a.tar".
            return System.IO.Path.Combine(parent, name);
        }
    }
}
