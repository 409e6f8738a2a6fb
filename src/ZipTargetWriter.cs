using System.IO.Compression;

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

        public static void DeleteFile(string archivePath, string entryKey)
        {
            using (var archive = ZipFile.Open(LongPathHelper.ToLongPath(archivePath), ZipArchiveMode.Update))
                archive.GetEntry(entryKey)?.Delete();
        }
    }
}
