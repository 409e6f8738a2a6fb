using System;
using System.IO.Compression;
using System.Linq;

namespace OneWaySync
{
    /// <summary>
    /// Запись в архив-приёмник пары (.zip): добавить/заменить запись и удалить запись.
    /// </summary>
    public static class ZipTargetWriter
    {
        /// <summary>Создаёт архив, если его нет; запись с тем же ключом заменяется.</summary>
        public static void PutFile(string archivePath, string entryKey, string sourceFile)
        {
            using (var archive = ZipFile.Open(LongPathHelper.ToLongPath(archivePath), ZipArchiveMode.Update))
            {
                archive.GetEntry(entryKey)?.Delete();
                archive.CreateEntryFromFile(LongPathHelper.ToLongPath(sourceFile), entryKey, CompressionLevel.Optimal);
            }
        }

        /// <summary>Удаляет запись с этим ключом и, если ключ — папка, все записи под "ключ/".</summary>
        public static void DeleteFile(string archivePath, string entryKey)
        {
            using (var archive = ZipFile.Open(LongPathHelper.ToLongPath(archivePath), ZipArchiveMode.Update))
                foreach (var entry in archive.Entries.Where(e => e.FullName == entryKey || e.FullName.StartsWith(entryKey + "/", StringComparison.Ordinal)).ToList())
                    entry.Delete();
        }
    }
}
