using System;
using System.IO;
using System.Collections.Generic;

namespace OneWaySync
{
    public class SyncEngine
    {
        private List<string> _globalExclusions = new List<string>();

        /// <summary>
        /// Задать глобальные маски исключений (обычно загружаются из config.xml)
        /// </summary>
        public void SetGlobalExclusions(List<string> masks)
        {
            // Null is stored as an empty list, so GetEffectiveMasks can always copy it.
            _globalExclusions = masks ?? new List<string>();
        }

        /// <summary>
        /// Получить объединённые маски для пары:
        /// глобальные (из настроек) + локальные (из пары)
        /// </summary>
        private List<string> GetEffectiveMasks(SyncPair pair)
        {
            // Global masks come first, then the pair's own. Duplicates are not removed.
            var merged = new List<string>(_globalExclusions);
            if (pair.Exclusions != null && pair.Exclusions.Count > 0)
            {
                merged.AddRange(pair.Exclusions);
            }
            return merged;
        }

        /// <summary>
        /// Полная синхронизация пары: копирует все файлы (кроме исключений),
        /// при DeleteEnabled удаляет лишние (сверка по относительному пути)
        /// </summary>
        public void FullSync(SyncPair pair)
        {
            // The source is checked before branching, so neither target kind is created for a
            // missing source.
            if (!Directory.Exists(pair.SourcePath))
                throw new DirectoryNotFoundException($"Исходная папка не найдена: {pair.SourcePath}");

            // Ветвление: если цель — архив, синхронизируем внутрь zip
            if (pair.TargetIsArchive)
            {
                FullSyncToArchive(pair);
                return;
            }

            FullSyncToFolder(pair);
        }

        /// <summary>
        /// Синхронизация пары в папку-приёмник (подкаталог в имени пары).
        /// </summary>
        private void FullSyncToFolder(SyncPair pair)
        {
            // Every pair writes into its own subfolder under TargetPath, never directly into
            // TargetPath.
            string targetDir = Path.Combine(pair.TargetPath, GetSubfolderName(pair));
            LongPathHelper.CreateDirectory(targetDir);

            var effectiveMasks = GetEffectiveMasks(pair);

            // 1) Копируем/обновляем файлы в цель (подкаталог в имени пары)
            foreach (string sourceFile in SafeFileEnumerator.EnumerateFiles(pair.SourcePath, effectiveMasks))
            {
                string targetFile = GetTargetPath(pair, sourceFile);
                CopyFile(sourceFile, targetFile, overwrite: pair.DeleteEnabled);
            }

            // 2) Удаляем лишнее в цели (если включено)
            if (pair.DeleteEnabled)
            {
                // Target enumeration uses the same masks as the source pass. Excluded files in the
                // target therefore never look orphaned and are left in place.
                foreach (string targetFile in SafeFileEnumerator.EnumerateFiles(targetDir, effectiveMasks))
                {
                    // Orphan detection is by relative path only. Numbered copies such as "a
                    // (1).txt" have no source of that name, so they are deleted here whenever
                    // deletion is enabled.
                    string relativePath = GetRelativePath(targetDir, targetFile);
                    string sourceFile = Path.Combine(pair.SourcePath, relativePath);

                    if (!LongPathHelper.FileExists(sourceFile))
                    {
                        try
                        {
                            var attrs = LongPathHelper.GetAttributes(targetFile);
                            // The read-only flag is cleared first because it would otherwise block
                            // the delete. Copied attributes can carry read-only over from the
                            // source.
                            if ((attrs & FileAttributes.ReadOnly) != 0)
                                LongPathHelper.SetAttributes(targetFile, attrs & ~FileAttributes.ReadOnly);
                            LongPathHelper.DeleteFile(targetFile);
                        }
                        catch (Exception ex)
                        {
                            // One failed delete is logged and skipped, so the remaining orphans
                            // are still processed.
                            Logger.LogError($"Не удалось удалить: {targetFile}", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Синхронизация пары в архив-приёмник (.zip). Обход источника через
        /// SafeFileEnumerator — тот же канал, что и для папочного target'а.
        /// </summary>
        private void FullSyncToArchive(SyncPair pair)
        {
            string archivePath = GetArchivePath(pair);
            var effectiveMasks = GetEffectiveMasks(pair);

            // Убедиться, что директория под zip существует
            string zipDir = Path.GetDirectoryName(archivePath);
            if (!string.IsNullOrEmpty(zipDir) && !Directory.Exists(zipDir))
                Directory.CreateDirectory(zipDir);

            // 1) Копируем/обновляем файлы в архив
            foreach (string sourceFile in SafeFileEnumerator.EnumerateFiles(pair.SourcePath, effectiveMasks))
            {
                // Относительный путь из исходника, '\\' → '/' (формат entry key в zip)
                string entryKey = GetRelativePath(pair.SourcePath, sourceFile)
                    .Replace('\\', '/');

                try
                {
                    ZipTargetWriter.PutFile(archivePath, entryKey, sourceFile);
                }
                catch (Exception ex)
                {
                    // Продолжаем со следующими файлами, ошибка — в лог
                    Logger.LogError($"Не удалось добавить в архив: \"{sourceFile}\" → \"{archivePath}!{entryKey}\"", ex);
                }
            }

            // 2) Удаляем устаревшие entries из архива (если DeleteEnabled)
            if (pair.DeleteEnabled && File.Exists(archivePath))
            {
                List<ArchiveEntryInfo> entries;
                try
                {
                    entries = ArchiveHelper.ReadEntries(archivePath, null);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Не удалось прочитать архив: {archivePath}", ex);
                    // If the archive cannot be read, the deletion pass is abandoned entirely.
                    // Files already added in step 1 stay in the archive.
                    return;
                }

                foreach (var entry in entries)
                {
                    string entryRelPath = entry.EntryKey.Replace('/', Path.DirectorySeparatorChar);
                    string sourceFile = Path.Combine(pair.SourcePath, entryRelPath);
                    // Entries matching an exclusion mask are kept even when their source is gone.
                    // This mirrors the folder branch, where excluded target files are never
                    // enumerated for deletion.
                    if (!LongPathHelper.FileExists(sourceFile) &&
                        !ExclusionMatcher.IsExcluded(entryRelPath, effectiveMasks))
                    {
                        try
                        {
                            ZipTargetWriter.DeleteFile(archivePath, entry.EntryKey);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError($"Не удалось удалить из архива: \"{archivePath}!{entry.EntryKey}\"", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Копировать файл с защитой от перезаписи. Сравнение по размеру и времени изменения.
        /// </summary>
        public void CopyFile(string sourceFile, string targetFile, bool overwrite = false)
        {
            // The parent folder is created first, because nested source files may have no target
            // directory yet.
            string targetDir = Path.GetDirectoryName(targetFile);
            if (!string.IsNullOrEmpty(targetDir))
                LongPathHelper.CreateDirectory(targetDir);

            long srcLength = LongPathHelper.GetFileSize(sourceFile);
            DateTime srcWrite = LongPathHelper.GetLastWriteTimeUtc(sourceFile);
            FileAttributes srcAttributes = LongPathHelper.GetAttributes(sourceFile);

            if (LongPathHelper.FileExists(targetFile))
            {
                long dstLength = LongPathHelper.GetFileSize(targetFile);
                DateTime dstWrite = LongPathHelper.GetLastWriteTimeUtc(targetFile);

                // Size plus modification time stands in for content comparison, with a tolerance
                // under 2 seconds. For example, a target stamped at 10:00:01 still matches a
                // source stamped at 10:00:00 when the byte counts are equal.
                bool looksSame = srcLength == dstLength
                    && Math.Abs((srcWrite - dstWrite).TotalSeconds) < 2;

                if (looksSame)
                    return;

                if (overwrite)
                {
                    // A read-only target (its attributes were copied from a read-only source)
                    // would refuse the overwrite, so the flag is cleared first.
                    FileAttributes dstAttributes = LongPathHelper.GetAttributes(targetFile);
                    if ((dstAttributes & FileAttributes.ReadOnly) != 0)
                        LongPathHelper.SetAttributes(targetFile, dstAttributes & ~FileAttributes.ReadOnly);
                    // The write time and attributes are copied after the content. The next run
                    // then sees equal size and time and skips the file.
                    LongPathHelper.CopyFile(sourceFile, targetFile, overwrite: true);
                    LongPathHelper.SetLastWriteTimeUtc(targetFile, srcWrite);
                    LongPathHelper.SetAttributes(targetFile, srcAttributes);
                    return;
                }

                // Роллинг: ищем слот вида "{имя} ({N}){ext}"
                string rolledName = FindSlot(targetFile, srcLength, srcWrite);
                // Null means some numbered slot already holds a copy with the same size and time,
                // so no further version is written.
                if (rolledName == null)
                    return; // одинаковый файл уже существует
                targetFile = rolledName;
            }

            // This path handles two cases: a target that did not exist, and a rolled slot name
            // that FindSlot reported as free.
            LongPathHelper.CopyFile(sourceFile, targetFile, overwrite: true);
            LongPathHelper.SetLastWriteTimeUtc(targetFile, srcWrite);
            LongPathHelper.SetAttributes(targetFile, srcAttributes);
        }

        /// <summary>
        /// Скопировать исходный файл в цель пары — helper для watcher'а.
        /// Для папочного target'а: обычный CopyFile с overwrite = pair.DeleteEnabled.
        /// Для archive target'а: PutFile(key = GetRelativePath(...)).
        /// </summary>
        public void CopyFileToPair(string sourceFile, SyncPair pair)
        {
            if (!pair.TargetIsArchive)
            {
                string targetFile = GetTargetPath(pair, sourceFile);
                CopyFile(sourceFile, targetFile, overwrite: pair.DeleteEnabled);
                return;
            }

            string archivePath = GetArchivePath(pair);
            string entryKey = GetRelativePath(pair.SourcePath, sourceFile)
                .Replace('\\', '/');
            // Archive write failures are logged, not thrown, so a watcher event never aborts on a
            // bad entry.
            try
            {
                ZipTargetWriter.PutFile(archivePath, entryKey, sourceFile);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Не удалось добавить в архив: \"{sourceFile}\" → \"{archivePath}!{entryKey}\"", ex);
            }
        }

        /// <summary>
        /// Сравнить два файла по размеру и времени (допуск 2 сек).
        /// </summary>
        private bool IsSameFile(string a, string b)
        {
            try
            {
                long aLength = LongPathHelper.GetFileSize(a);
                long bLength = LongPathHelper.GetFileSize(b);
                DateTime aWrite = LongPathHelper.GetLastWriteTimeUtc(a);
                DateTime bWrite = LongPathHelper.GetLastWriteTimeUtc(b);

                return aLength == bLength
                    && Math.Abs((aWrite - bWrite).TotalSeconds) < 2;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ищем первый свободный слот "{имя} ({N}){ext}"; если в занятом слоте лежит файл
        /// того же размера+времени — возвращаем null
        /// </summary>
        private string FindSlot(string basePath, long srcLength, DateTime srcWrite)
        {
            string dir = Path.GetDirectoryName(basePath);
            string baseName = Path.GetFileNameWithoutExtension(basePath);
            string extension = Path.GetExtension(basePath);

            int version = 1;
            // There is no upper bound on N. The loop ends at the first free slot, or at an
            // occupied slot whose size and time match the source.
            while (true)
            {
                string versionedName = Path.Combine(dir,
                    $"{baseName} ({version}){extension}");

                if (!LongPathHelper.FileExists(versionedName))
                    return versionedName; // свободный слот

                // Слот занят — проверяем, это тот же файл?
                try
                {
                    long pLength = LongPathHelper.GetFileSize(versionedName);
                    DateTime pWrite = LongPathHelper.GetLastWriteTimeUtc(versionedName);

                    if (pLength == srcLength && Math.Abs((srcWrite - pWrite).TotalSeconds) < 2)
                        return null; // одинаковый файл уже есть
                }
                catch
                {
                    // не смогли прочитать метаданные — пробуем следующий слот
                }

                version++;
            }
        }

        /// <summary>
        /// Удалить файл или папку из цели (long-path safe: все обращения — через LongPathHelper).
        /// </summary>
        public void DeleteFile(string targetPath)
        {
            // Files are checked before folders. A path that is neither is a no-op, which covers
            // events for items already gone.
            if (LongPathHelper.FileExists(targetPath))
            {
                LongPathHelper.DeleteFile(targetPath);
                return;
            }

            if (LongPathHelper.DirectoryExists(targetPath))
            {
                // Рекурсивное удаление папки по long-prefix-пути
                Directory.Delete(LongPathHelper.ToLongPath(targetPath), recursive: true);
            }
        }

        /// <summary>
        /// Удалить файл из цели по ЯВНОМУ пути к исходнику. sourceRelativePath — относительный
        /// путь файла внутри исходника; для директорного target'а это прямой маппинг
        /// в подпапку цели, для archive target'а — удаление entry
        /// по ключу '/'-разделённому (формат zip-entry).
        /// </summary>
        public void DeleteFileFromPair(SyncPair pair, string sourceRelativePath)
        {
            if (!pair.TargetIsArchive)
            {
                // Прямой маппинг source→target
                string targetPath = Path.Combine(pair.TargetPath,
                    GetSubfolderName(pair), sourceRelativePath);
                DeleteFile(targetPath);
                return;
            }

            string archivePath = GetArchivePath(pair);
            // Without an archive there is nothing to remove, and none is created.
            if (!LongPathHelper.FileExists(archivePath))
                return;

            string key = sourceRelativePath.Replace('\\', '/');
            try
            {
                ZipTargetWriter.DeleteFile(archivePath, key);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Не удалось удалить из архива: \"{archivePath}!{key}\"", ex);
            }
        }

        /// <summary>
        /// Переименовать файл или папку в цели (long-path safe).
        /// </summary>
        public void RenameFile(string oldTargetPath, string newTargetPath)
        {
            if (LongPathHelper.FileExists(oldTargetPath))
            {
                // Missing parent folders of the destination are created so the move does not fail
                // on a new nested path.
                string dir = Path.GetDirectoryName(newTargetPath);
                if (!string.IsNullOrEmpty(dir))
                    LongPathHelper.CreateDirectory(dir);
                LongPathHelper.MoveFile(oldTargetPath, newTargetPath);
                return;
            }

            if (LongPathHelper.DirectoryExists(oldTargetPath))
            {
                string dir = Path.GetDirectoryName(newTargetPath);
                if (!string.IsNullOrEmpty(dir))
                    LongPathHelper.CreateDirectory(dir);
                Directory.Move(LongPathHelper.ToLongPath(oldTargetPath), LongPathHelper.ToLongPath(newTargetPath));
            }
        }

        /// <summary>
        /// Создать папку в цели (long-path safe) — для archive target'а создание директории
        /// пропускается: папка в zip определяется наличием entries внутри префикса.
        /// </summary>
        public void CreateDirectory(string sourcePath, SyncPair pair)
        {
            // Zip entries have no separate folder records here, so an empty source folder leaves
            // no trace in the archive.
            if (pair.TargetIsArchive)
                return; // архив — плоская модель entries, пустые папки не создаются

            string targetPath = GetTargetPath(pair, sourcePath);
            LongPathHelper.CreateDirectory(targetPath);
        }

        /// <summary>
        /// Удалить папку из цели (long-path safe).
        /// </summary>
        public void DeleteDirectory(string targetPath)
        {
            if (LongPathHelper.DirectoryExists(targetPath))
                Directory.Delete(LongPathHelper.ToLongPath(targetPath), recursive: true);
        }

        /// <summary>
        /// Переименовать папку в цели
        /// </summary>
        public void RenameDirectory(string oldTargetPath, string newTargetPath)
        {
            if (LongPathHelper.DirectoryExists(oldTargetPath))
            {
                string dir = Path.GetDirectoryName(newTargetPath);
                if (!string.IsNullOrEmpty(dir))
                    LongPathHelper.CreateDirectory(dir);
                Directory.Move(LongPathHelper.ToLongPath(oldTargetPath), LongPathHelper.ToLongPath(newTargetPath));
            }
        }

        /// <summary>
        /// Путь архива для пары: {TargetPath}\{имя подпапки}.zip
        /// </summary>
        public string GetArchivePath(SyncPair pair)
        {
            string archiveName = GetSubfolderName(pair);
            return Path.Combine(pair.TargetPath, archiveName + ".zip");
        }

        /// <summary>
        /// Путь в цели для исходного файла: TargetPath + имя подкаталога + relative-путь
        /// из исходника.
        /// </summary>
        public string GetTargetPath(SyncPair pair, string sourcePath)
        {
            string relativePath = GetRelativePath(pair.SourcePath, sourcePath);
            string subfolder = GetSubfolderName(pair);
            return Path.Combine(pair.TargetPath, subfolder, relativePath);
        }

        /// <summary>
        /// Получить фактическое имя подпапки внутри target для пары.
        /// Если пользователь задал имя — возвращает его, иначе — имя папки источника.
        /// </summary>
        public string GetSubfolderName(SyncPair pair)
        {
            // Both the folder target and the archive name derive from this value, so changing
            // SubfolderName on an existing pair points it at a new target.
            if (!string.IsNullOrWhiteSpace(pair.SubfolderName))
                return pair.SubfolderName;
            // DirectoryInfo.Name gives the last path segment, so C:\Work\Docs becomes "Docs" and
            // the target is {TargetPath}\Docs or Docs.zip.
            return new DirectoryInfo(pair.SourcePath).Name;
        }

        /// <summary>
        /// When fullPath is not under rootPath, only the file name is returned, so the file maps to
        /// the top of the pair's subfolder. The prefix comparison ignores case, matching Windows
        /// path semantics.
        /// </summary>
        public string GetRelativePath(string rootPath, string fullPath)
        {
            if (string.IsNullOrEmpty(rootPath) || string.IsNullOrEmpty(fullPath))
                return fullPath ?? "";

            string rootWithSep = rootPath;
            // A separator is appended so that a root of C:\Data does not match C:\Data2\x as a
            // prefix.
            if (!rootWithSep.EndsWith(Path.DirectorySeparatorChar.ToString()))
                rootWithSep += Path.DirectorySeparatorChar;

            if (fullPath.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                return fullPath.Substring(rootWithSep.Length);

            return Path.GetFileName(fullPath);
        }

        /// <summary>
        /// Получить объединённые маски исключений для пары (глобальные + локальные)
        /// </summary>
        public List<string> GetMasksForPair(SyncPair pair)
        {
            return GetEffectiveMasks(pair);
        }
    }

    public class CleanupResult
    {
        public int FilesProcessed { get; set; }
        public int VersionsDeleted { get; set; }
        public long BytesFreed { get; set; }
        public int Errors { get; set; }
    }
}
