/*
 * Keeps backup copies and numbered versions of single files, and ZIP snapshots of whole folders,
 * inside each item's receive folder. The work is driven by caller actions and by file-system
 * notifications. Start attaches one non-recursive watcher per directory holding tracked files, one
 * recursive watcher per tracked folder, and a 60-second timer. File events are debounced per path
 * and end in ProcessFile, which refreshes the current copy and the status but never creates a
 * version. Folder events are debounced and appended to changed_files.txt, while saves, restores
 * and cleanups append to versions.txt. The file and folder lists and both debounce tables are
 * shared with watcher and timer threads under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OneWaySync
{
    /// <summary>
    /// Отслеживание выбранных пользователем файлов в папках с приоритетом.
    /// При изменении исходного файла автоматически обновляет его текущую копию
    /// (резервная копия) в папке для приёма (ReceiveFolder), не запуская
    /// полную синхронизацию. При сохранении версии создаётся новый файл в папке
    /// приёма с номером в имени и оригинальным расширением; журнал версий
    /// хранится в versions.txt рядом с файлами.
    /// </summary>
    public class TrackedFileManager : IDisposable
    {
        /// <summary>
        /// Guards the file and folder lists and both debounce tables, which watcher callbacks and
        /// timer callbacks reach at the same time as callers. GetAll and GetAllFolders hand out
        /// copies taken under it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<TrackedFile> _files;
        private readonly List<TrackedFolder> _folders;
        /// <summary>
        /// Keyed by directory path, ignoring case, so every tracked file in one directory shares a
        /// single non-recursive watcher.
        /// </summary>
        private readonly Dictionary<string, FileSystemWatcher> _watchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds at most one pending one-shot timer per tracked file path. A new event for the same
        /// path pushes that timer's deadline back instead of adding another timer.
        /// </summary>
        private readonly Dictionary<string, Timer> _debounce = new Dictionary<string, Timer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the tracked folder's SourcePath. Each watcher covers that folder's whole
        /// subtree.
        /// </summary>
        private readonly Dictionary<string, FileSystemWatcher> _folderWatchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by source folder plus changed path, so each changed path debounces on its own and
        /// a burst for one path yields one journal line.
        /// </summary>
        private readonly Dictionary<string, Timer> _folderDebounce = new Dictionary<string, Timer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rescans every tracked file every 60 seconds. Changes are picked up even where no watcher
        /// exists, such as a directory skipped at Start.
        /// </summary>
        private Timer _checkTimer;
        /// <summary>
        /// Makes Start and Stop idempotent: a second Start while running returns without
        /// duplicating watchers or timers.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Raised synchronously on whichever thread made the change: a caller, the check timer, or
        /// a thread-pool task.
        /// </summary>
        public event Action TrackedFileChanged;

        public TrackedFileManager(List<TrackedFile> files, List<TrackedFolder> folders)
        {
            // Keeps the given lists by reference, so additions and removals here are visible to
            // whoever passed them in. A null list becomes an empty one, so later code never
            // null-checks these fields.
            _files = files ?? new List<TrackedFile>();
            _folders = folders ?? new List<TrackedFolder>();
        }

        public List<TrackedFile> GetAll()
        {
            // Returns a snapshot list, so callers can enumerate while watcher threads add or
            // remove entries. The TrackedFile objects themselves are the same instances, not
            // clones.
            lock (_lock) return _files.ToList();
        }

        public List<TrackedFolder> GetAllFolders()
        {
            lock (_lock) return _folders.ToList();
        }

        public void Start()
        {
            if (_running) return;
            _running = true;
            // Files already marked NotFound, and directories that do not exist, get no watcher
            // here. Their files are still covered by PeriodicCheck, and Distinct ensures one
            // watcher per directory regardless of case.
            var dirs = _files.Where(f => f.Status != TrackedStatus.NotFound)
                .Select(f => SafeGetDirectory(f.SourcePath))
                .Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var folder in dirs) CreateWatcher(folder);
            // Folder watchers are requested for every folder regardless of Status; missing folders
            // are skipped inside CreateFolderWatcher.
            foreach (var f in GetAllFolders()) CreateFolderWatcher(f);
            // The first timer tick comes after 60 seconds. The immediate Task.Run reconciles state
            // right after Start without blocking the caller.
            _checkTimer = new Timer(_ => PeriodicCheck(), null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
            Task.Run(() => PeriodicCheck());
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            // Each watcher is disabled before disposal so no further events enter the handlers.
            // Failures are ignored, so one faulty watcher cannot stop the rest from being
            // released.
            foreach (var w in _watchers.Values)
            {
                try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
            }
            _watchers.Clear();
            foreach (var w in _folderWatchers.Values)
            {
                try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
            }
            _folderWatchers.Clear();
            // Pending debounce timers are disposed without firing. File edits in that window are
            // still caught by a later PeriodicCheck after Start, but pending folder journal lines
            // are dropped.
            lock (_lock)
            {
                foreach (var t in _debounce.Values) { try { t.Dispose(); } catch { } }
                _debounce.Clear();
                foreach (var t in _folderDebounce.Values) { try { t.Dispose(); } catch { } }
                _folderDebounce.Clear();
            }
            if (_checkTimer != null) { _checkTimer.Dispose(); _checkTimer = null; }
        }

        public void Dispose() => Stop();

        // ====================================================================
        // Файлы
        // ====================================================================

        public TrackedFile AddFile(string sourcePath, string receiveFolder)
        {
            // The source must exist now; its size and write time become the baseline that
            // ProcessFile compares against.
            if (!LongPathHelper.FileExists(sourcePath))
                throw new FileNotFoundException("Файл не найден", sourcePath);
            var info = new FileInfo(LongPathHelper.ToLongPath(sourcePath));
            var t = new TrackedFile
            {
                SourcePath = sourcePath,
                ReceiveFolder = receiveFolder,
                AddedAt = DateTime.Now,
                LastSeenModified = info.LastWriteTime,
                LastSeenSize = info.Length,
                Status = TrackedStatus.Tracked
            };
            // The file joins the list before any copying. If creating the receive folder or the
            // current copy throws, AddFile propagates the exception but the file stays tracked.
            lock (_lock) _files.Add(t);
            LongPathHelper.CreateDirectory(receiveFolder);
            // The current copy is written before the initial version, and SaveVersion then copies
            // it again from the same source.
            UpdateCurrentCopy(t, info);
            try
            {
                // A failure here is only logged. The file stays tracked with no initial version,
                // so the first later SaveVersion gets number 1 without IsInitial.
                var v = SaveVersion(t, "Начальное состояние (автоматически при добавлении)");
                // помечаем стартовую версию, чтобы её нельзя было удалить
                // и чтобы она пережила любую автоматическую очистку
                v.IsInitial = true;
            }
            catch (Exception ex) { Logger.LogError("Не удалось создать начальную версию при добавлении", ex); }
            // Only the file's own directory is watched, non-recursively. Other files in the same
            // directory reuse an existing watcher.
            var folder = SafeGetDirectory(sourcePath);
            if (!string.IsNullOrEmpty(folder) && !_watchers.ContainsKey(folder))
                CreateWatcher(folder);
            RaiseChanged();
            return t;
        }

        public void RemoveTracking(TrackedFile t)
        {
            if (t == null) return;
            // Removal is by reference. Version files, the current copy and versions.txt stay on
            // disk.
            lock (_lock) _files.Remove(t);
            var folder = SafeGetDirectory(t.SourcePath);
            // The watcher is released only when no remaining tracked file lives in the same
            // directory. For example, with a.txt and b.txt in one folder, removing a.txt keeps the
            // watcher for b.txt.
            if (!string.IsNullOrEmpty(folder) && !_files.Any(f => string.Equals(SafeGetDirectory(f.SourcePath), folder, StringComparison.OrdinalIgnoreCase)))
            {
                if (_watchers.TryGetValue(folder, out var w))
                {
                    try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
                    _watchers.Remove(folder);
                }
            }
            Logger.LogInfo("Прекращено отслеживание: " + t.SourcePath);
            RaiseChanged();
        }

        // ====================================================================
        // Очистка * предпросмотр
        // ====================================================================

        public CleanupResult PreviewCleanup(int daysOld)
        {
            var res = new CleanupResult();
            // Counts exactly what ExecuteCleanup would remove, without touching disk. With daysOld
            // = 30 a version saved 31 days ago qualifies and one saved 29 days ago does not;
            // daysOld = 0 makes every unprotected, non-initial version a candidate. Protected
            // files, protected versions and initial versions are skipped.
            DateTime cutoff = DateTime.Now.AddDays(-daysOld);
            foreach (var t in GetAll())
            {
                if (t.IsProtected) continue;
                var del = t.Versions.Where(v => !v.IsInitial && !v.IsProtected && v.SavedAt < cutoff).ToList();
                if (del.Count > 0)
                {
                    // FilesProcessed counts files with at least one candidate. BytesFreed sums the
                    // sizes recorded at save time, not sizes read from disk.
                    res.FilesProcessed++;
                    res.VersionsDeleted += del.Count;
                    res.BytesFreed += del.Sum(v => v.Size);
                }
            }
            return res;
        }

        public CleanupResult ExecuteCleanup(int daysOld)
        {
            var res = new CleanupResult();
            DateTime cutoff = DateTime.Now.AddDays(-daysOld);
            foreach (var t in GetAll())
            {
                if (t.IsProtected) continue;
                // Materialized with ToList because the loop below removes from t.Versions, which
                // would otherwise break the enumeration.
                var del = t.Versions.Where(v => !v.IsInitial && !v.IsProtected && v.SavedAt < cutoff).ToList();
                if (del.Count == 0) continue;
                foreach (var v in del)
                {
                    try
                    {
                        // A version file already gone from disk is not an error, and its entry is
                        // still dropped. If deletion throws, the entry stays in Versions and only
                        // Errors grows.
                        string p = Path.Combine(t.ReceiveFolder, v.FileName);
                        if (LongPathHelper.FileExists(p)) LongPathHelper.DeleteFile(p);
                        t.Versions.Remove(v);
                        res.VersionsDeleted++;
                        res.BytesFreed += v.Size;
                        Logger.LogInfo("Удалена версия " + v.Number + " файла \"" + t.SourcePath + "\" (старше " + daysOld + " дней)");
                    }
                    catch (Exception ex) { res.Errors++; Logger.LogError("Не удалось удалить версию: " + v.FileName, ex); }
                }
                // The file counts as processed and gets a journal line even if some of its
                // deletions failed. The journal lists every candidate number.
                res.FilesProcessed++;
                AppendCleanupLog(t, del, daysOld);
            }
            // Raised once for the whole run, even when nothing was deleted.
            RaiseChanged();
            return res;
        }

        private void AppendCleanupLog(TrackedFile t, List<FileVersion> deleted, int daysOld)
        {
            // Journal failures are logged and swallowed, so deletions already made are still
            // reported in the result.
            try
            {
                string log = Path.Combine(t.ReceiveFolder, "versions.txt");
                // One line per file per run in the same versions.txt as saves and restores, marked
                // by its first field. Removing versions 2 and 5, for example, ends the line with
                // "2, 5".
                string line = "ОЧИСТКА | " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                              " | удалено версий: " + deleted.Count +
                              " | старше " + daysOld + " дней | номера: " +
                              string.Join(", ", deleted.Select(v => v.Number));
                File.AppendAllText(LongPathHelper.ToLongPath(log), line + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ex) { Logger.LogError("Не удалось записать журнал очистки", ex); }
        }

        // ====================================================================
        // Версии: сохранение * восстановление
        // ====================================================================

        public FileVersion SaveVersion(TrackedFile t, string comment)
        {
            if (t == null) throw new ArgumentNullException(nameof(t));
            // Versions are copied from the live source file, never from the current copy, so the
            // source must exist.
            if (!LongPathHelper.FileExists(t.SourcePath))
                throw new FileNotFoundException("Исходный файл не найден", t.SourcePath);

            LongPathHelper.CreateDirectory(t.ReceiveFolder);
            var srcInfo = new FileInfo(LongPathHelper.ToLongPath(t.SourcePath));
            // Refreshing the current copy first means that after a save it holds the same content
            // as the new version.
            UpdateCurrentCopy(t, srcInfo);

            int num = 1;
            // The next number is one above the highest existing number, not Count + 1. Versions 1,
            // 2 and 5 give 6, but if cleanup removed the top numbers they are reused: with only 1
            // left, the next is 2.
            if (t.Versions.Count > 0) num = t.Versions.Max(x => x.Number) + 1;
            string ext = Path.GetExtension(t.SourcePath);
            string baseName = Path.GetFileNameWithoutExtension(t.SourcePath);
            // For example, "report.docx" becomes "report (3).docx", and a source without an
            // extension becomes "report (3)".
            string versionFileName = string.Format("{0} ({1}){2}", baseName, num, ext);
            string versionPath = Path.Combine(t.ReceiveFolder, versionFileName);

            // Overwrites any file of that name, such as a leftover from a reused number.
            LongPathHelper.CopyFile(t.SourcePath, versionPath, true);

            var v = new FileVersion
            {
                Number = num,
                SavedAt = DateTime.Now,
                FileName = versionFileName,
                Comment = comment ?? "",
                Size = srcInfo.Length
            };
            t.Versions.Add(v);
            t.LastVersionAt = v.SavedAt;
            // Moving the baseline to the saved state makes the next ProcessFile see no change, so
            // the status stays Tracked rather than flipping to Modified.
            t.LastSeenSize = srcInfo.Length;
            t.LastSeenModified = srcInfo.LastWriteTime;
            t.Status = TrackedStatus.Tracked;

            AppendVersionLog(t, v);
            Logger.LogInfo(string.Format("Сохранена версия {0}: \"{1}\" → \"{2}\" | {3}",
                num, t.SourcePath, versionPath, comment));
            RaiseChanged();
            return v;
        }

        public FileVersion RestoreVersion(TrackedFile t, FileVersion version, bool saveCurrentAsNew, string comment)
        {
            if (t == null) throw new ArgumentNullException(nameof(t));
            if (version == null) throw new ArgumentNullException(nameof(version));
            // The live source must exist even though it is about to be overwritten, so a deleted
            // source cannot be restored through this method.
            if (!LongPathHelper.FileExists(t.SourcePath))
                throw new FileNotFoundException("Исходный файл не найден", t.SourcePath);
            LongPathHelper.CreateDirectory(t.ReceiveFolder);

            string src = Path.Combine(t.ReceiveFolder, version.FileName);
            if (!LongPathHelper.FileExists(src))
                throw new FileNotFoundException("Файл версии не найден", src);

            FileVersion newVersion = null;
            // The pre-restore content is kept as a new version before anything is overwritten.
            // That version is what the method returns, or null when none was requested.
            if (saveCurrentAsNew)
                newVersion = SaveVersion(t, "Сохранено перед восстановлением версии " + version.Number);

            var srcInfo = new FileInfo(LongPathHelper.ToLongPath(src));
            LongPathHelper.CopyFile(src, t.SourcePath, true);
            // переносим время изменения файла версии на восстановленный файл
            try { LongPathHelper.SetLastWriteTimeUtc(t.SourcePath, srcInfo.LastWriteTimeUtc); } catch { }

            // обновляем кэш
            var info = new FileInfo(LongPathHelper.ToLongPath(t.SourcePath));
            // Refreshing the baseline after the copy means the watcher event caused by this copy,
            // and the next periodic check, find no difference, so the status stays Tracked.
            t.LastSeenSize = info.Length;
            t.LastSeenModified = info.LastWriteTime;
            t.Status = TrackedStatus.Tracked;
            // The current copy is brought in line with the restored content as well.
            UpdateCurrentCopy(t, info);

            AppendRestoreLog(t, version, comment);
            Logger.LogInfo("Восстановлена версия " + version.Number + ": \"" + src + "\" → \"" + t.SourcePath + "\"");
            RaiseChanged();
            return newVersion;
        }

        // ====================================================================
        // Журнал версий (версии по каждому файлу в папке)
        // ====================================================================

        private void AppendVersionLog(TrackedFile t, FileVersion v)
        {
            try
            {
                string log = Path.Combine(t.ReceiveFolder, "versions.txt");
                // One pipe-separated line per save: number, local save time, version file name,
                // then the comment.
                string line = $"{v.Number} | {v.SavedAt:yyyy-MM-dd HH:mm:ss} | " + v.FileName + " | " + v.Comment;
                File.AppendAllText(LongPathHelper.ToLongPath(log), line + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ex) { Logger.LogError("Не удалось записать журнал версий", ex); }
        }

        private void AppendRestoreLog(TrackedFile t, FileVersion source, string comment)
        {
            try
            {
                string log = Path.Combine(t.ReceiveFolder, "versions.txt");
                // Restore lines name the source version number and the caller's comment, marked by
                // their first field.
                string line = "ВОССТАНОВЛЕНО | " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                              " | из версии " + source.Number + " | " + comment;
                File.AppendAllText(LongPathHelper.ToLongPath(log), line + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ex) { Logger.LogError("Не удалось записать журнал восстановления", ex); }
        }

        private void UpdateCurrentCopy(TrackedFile t, FileInfo info)
        {
            LongPathHelper.CreateDirectory(t.ReceiveFolder);
            // Skipped when CurrentCopyPath is the source itself, which would copy a file onto
            // itself.
            if (string.Equals(t.SourcePath, t.CurrentCopyPath, StringComparison.OrdinalIgnoreCase))
                return;
            // Copy failures propagate to the caller; only the timestamp step below is best-effort.
            // Giving the copy the source's write time keeps the two comparable by time.
            LongPathHelper.CopyFile(t.SourcePath, t.CurrentCopyPath, true);
            try { LongPathHelper.SetLastWriteTimeUtc(t.CurrentCopyPath, info.LastWriteTimeUtc); } catch { }
        }

        // ====================================================================
        // Папки
        // ====================================================================

        public TrackedFolder AddFolder(string sourceFolder, string receiveFolder)
        {
            if (!LongPathHelper.DirectoryExists(sourceFolder))
                throw new DirectoryNotFoundException("Папка не найдена: " + sourceFolder);

            // Recursive count and size serve as the starting baseline. The initial
            // SaveFolderVersion below overwrites them with a fresh count.
            var (count, size) = GetFolderStats(sourceFolder);
            var f = new TrackedFolder
            {
                SourcePath = sourceFolder,
                ReceiveFolder = receiveFolder,
                AddedAt = DateTime.Now,
                LastSeenModified = LongPathHelper.GetLastWriteTimeUtc(sourceFolder).ToLocalTime(),
                LastSeenSize = size,
                LastSeenFileCount = count,
                Status = TrackedStatus.Tracked
            };
            // The folder joins the list before the initial archive, so a failed first version
            // still leaves it tracked and watched.
            lock (_lock) _folders.Add(f);
            LongPathHelper.CreateDirectory(receiveFolder);

            // Создаём первую версию при добавлении (полный ZIP + комментарий
            // «Начальное состояние»), чтобы было с чем сравнивать дальше.
            try
            {
                var v = SaveFolderVersion(f, "Начальное состояние (автоматически при добавлении)");
                v.IsInitial = true;
            }
            catch (Exception ex) { Logger.LogError("Не удалось создать начальную версию папки", ex); }

            // The watcher attaches even if Start has not been called.
            CreateFolderWatcher(f);
            RaiseChanged();
            return f;
        }

        public void RemoveFolderTracking(TrackedFolder f)
        {
            if (f == null) return;
            // Removal is by reference. Archives, versions.txt and changed_files.txt remain in the
            // receive folder.
            lock (_lock) _folders.Remove(f);
            if (!string.IsNullOrEmpty(f.SourcePath) && _folderWatchers.TryGetValue(f.SourcePath, out var w))
            {
                try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
                _folderWatchers.Remove(f.SourcePath);
            }
            Logger.LogInfo("Прекращено отслеживание папки: " + f.SourcePath);
            RaiseChanged();
        }

        /// <summary>
        /// Подсчитывает количество файлов и общий размер в папке (рекурсивно).
        /// </summary>
        public static (int count, long size) GetFolderStats(string folderPath)
        {
            return SafeFileEnumerator.GetStats(folderPath, null);
        }

        /// <summary>
        /// Создаёт полную копию (ZIP-архив) текущего состояния отслеживаемой папки
        /// в папке приёма. Содержимое в ZIP хранится относительно исходной папки.
        /// </summary>
        public FolderVersion SaveFolderVersion(TrackedFolder f, string comment)
        {
            if (f == null) throw new ArgumentNullException(nameof(f));
            if (!LongPathHelper.DirectoryExists(f.SourcePath))
                throw new DirectoryNotFoundException("Исходная папка не найдена: " + f.SourcePath);
            LongPathHelper.CreateDirectory(f.ReceiveFolder);

            int num = 1;
            if (f.Versions.Count > 0) num = f.Versions.Max(x => x.Number) + 1;
            // Archives use the same highest-plus-one numbering as files, so versions 1 to 3 lead
            // to version_4.zip.
            string zipName = string.Format("version_{0}.zip", num);
            string zipPath = Path.Combine(f.ReceiveFolder, zipName);

            // ZipArchiveMode.Create cannot open an existing file, so a leftover archive with a
            // reused number is deleted first.
            if (LongPathHelper.FileExists(zipPath))
                LongPathHelper.DeleteFile(zipPath);

            int fileCount = 0;
            using (var archive = ZipFile.Open(LongPathHelper.ToLongPath(zipPath), ZipArchiveMode.Create))
            {
                foreach (string file in SafeFileEnumerator.EnumerateFiles(f.SourcePath))
                {
                    // Entry names are relative to the source folder and use forward slashes, the
                    // ZIP convention: "sub\a.txt" is stored as "sub/a.txt". Only files are
                    // enumerated, so empty directories get no entry and are not restored.
                    string rel = GetRelativePath(f.SourcePath, file).Replace('\\', '/');
                    // A file that cannot be read is logged and skipped, so the archive can hold
                    // fewer files than the folder.
                    try
                    {
                        archive.CreateEntryFromFile(LongPathHelper.ToLongPath(file), rel, CompressionLevel.Optimal);
                        fileCount++;
                    }
                    catch (Exception ex) { Logger.LogError("Не удалось добавить в архив версии: " + file, ex); }
                }
            }

            var arch = new FileInfo(LongPathHelper.ToLongPath(zipPath));
            // Stats come from a second enumeration after archiving. LastSeenFileCount can
            // therefore differ from FileCount when files were skipped or changed in between.
            var stats = SafeFileEnumerator.GetStats(f.SourcePath, null);
            var v = new FolderVersion
            {
                Number = num,
                SavedAt = DateTime.Now,
                ArchiveFileName = zipName,
                Comment = comment ?? "",
                Size = arch.Length,
                FileCount = fileCount
            };
            f.Versions.Add(v);
            f.LastVersionAt = v.SavedAt;
            f.LastSeenSize = stats.size;
            f.LastSeenFileCount = stats.count;
            try { f.LastSeenModified = LongPathHelper.GetLastWriteTimeUtc(f.SourcePath).ToLocalTime(); } catch { }
            f.Status = TrackedStatus.Tracked;

            AppendFolderVersionLog(f, v);
            Logger.LogInfo(string.Format("Сохранена версия папки {0}: \"{1}\" → \"{2}\" ({3} файлов, {4} байт) | {5}",
                num, f.SourcePath, zipPath, fileCount, arch.Length, comment));
            RaiseChanged();
            return v;
        }

        /// <summary>
        /// Восстанавливает папку из ZIP-версии: очищает исходную папку и
        /// распаковывает архив. Перед восстановлением (если запрошено)
        /// сохраняет текущее состояние как новую версию.
        /// </summary>
        public FolderVersion RestoreFolderVersion(TrackedFolder f, FolderVersion version, bool saveCurrentAsNew, string comment)
        {
            if (f == null) throw new ArgumentNullException(nameof(f));
            if (version == null) throw new ArgumentNullException(nameof(version));
            // A missing source folder is recreated rather than rejected, so a deleted folder can
            // still be restored.
            if (!LongPathHelper.DirectoryExists(f.SourcePath))
                LongPathHelper.CreateDirectory(f.SourcePath);

            string archivePath = Path.Combine(f.ReceiveFolder, version.ArchiveFileName);
            if (!LongPathHelper.FileExists(archivePath))
                throw new FileNotFoundException("Архив версии не найден", archivePath);

            FolderVersion newVersion = null;
            // With saveCurrentAsNew the current contents are zipped before anything is deleted.
            if (saveCurrentAsNew)
                newVersion = SaveFolderVersion(f, "Сохранено перед восстановлением версии " + version.Number);

            // The folder's watcher is paused while the restore clears and refills it, so its own
            // deletes and writes are not journaled and do not mark the folder Modified again.
            FileSystemWatcher watcher;
            lock (_lock) _folderWatchers.TryGetValue(f.SourcePath, out watcher);
            if (watcher != null) watcher.EnableRaisingEvents = false;
            try
            {
                // очищаем исходную папку
                try
                {
                    // Attributes are reset to Normal first so read-only files can be deleted. A
                    // file that still fails to delete is left and may be overwritten by
                    // extraction.
                    foreach (string file in SafeFileEnumerator.EnumerateFiles(f.SourcePath))
                    {
                        try { LongPathHelper.SetAttributes(file, FileAttributes.Normal); } catch { }
                        try { LongPathHelper.DeleteFile(file); } catch { }
                    }
                    // Each directory LongPathHelper.GetDirectories returns is then deleted
                    // recursively, again ignoring individual failures.
                    foreach (string dir in LongPathHelper.GetDirectories(f.SourcePath))
                    {
                        try { Directory.Delete(LongPathHelper.ToLongPath(dir), true); } catch { }
                    }
                }
                catch (Exception ex) { Logger.LogError("Не удалось очистить папку перед восстановлением", ex); throw; }

                // распаковываем архив
                using (var archive = ZipFile.OpenRead(LongPathHelper.ToLongPath(archivePath)))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // ZIP separators are mapped to the local separator. An entry like "sub/"
                        // has an empty Name, marking a directory entry, so it only gets its folder
                        // created.
                        string rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                        string dest = Path.Combine(f.SourcePath, rel);
                        string destDir = Path.GetDirectoryName(dest);
                        if (!string.IsNullOrEmpty(destDir))
                            LongPathHelper.CreateDirectory(destDir);
                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            // Existing files are overwritten. A failed entry is logged and
                            // extraction continues with the rest.
                            try { entry.ExtractToFile(LongPathHelper.ToLongPath(dest), true); }
                            catch (Exception ex) { Logger.LogError("Не удалось извлечь запись: " + entry.FullName, ex); }
                        }
                    }
                }
            }
            finally
            {
                // Re-enabled in finally, so a failed restore does not leave the folder unwatched.
                if (watcher != null) watcher.EnableRaisingEvents = true;
            }

            // Baselines and status are reset after extraction so the restored state counts as the
            // saved state.
            var stats = GetFolderStats(f.SourcePath);
            f.LastSeenSize = stats.size;
            f.LastSeenFileCount = stats.count;
            try { f.LastSeenModified = LongPathHelper.GetLastWriteTimeUtc(f.SourcePath).ToLocalTime(); } catch { }
            f.Status = TrackedStatus.Tracked;

            AppendFolderRestoreLog(f, version, comment);
            Logger.LogInfo("Восстановлена версия папки " + version.Number + ": \"" + archivePath + "\" → \"" + f.SourcePath + "\"");
            RaiseChanged();
            return newVersion;
        }

        /// <summary>Предпросмотр очистки для папок (тот же критерий: старше N дней).</summary>
        public CleanupResult PreviewFolderCleanup(int daysOld)
        {
            var res = new CleanupResult();
            DateTime cutoff = DateTime.Now.AddDays(-daysOld);
            foreach (var f in GetAllFolders())
            {
                if (f.IsProtected) continue;
                // Same criteria and counting as PreviewCleanup, but the sizes summed are archive
                // sizes.
                var del = f.Versions.Where(v => !v.IsInitial && !v.IsProtected && v.SavedAt < cutoff).ToList();
                if (del.Count > 0)
                {
                    res.FilesProcessed++;
                    res.VersionsDeleted += del.Count;
                    res.BytesFreed += del.Sum(v => v.Size);
                }
            }
            return res;
        }

        public CleanupResult ExecuteFolderCleanup(int daysOld)
        {
            var res = new CleanupResult();
            DateTime cutoff = DateTime.Now.AddDays(-daysOld);
            foreach (var f in GetAllFolders())
            {
                if (f.IsProtected) continue;
                // Materialized before the loop removes entries from f.Versions.
                var del = f.Versions.Where(v => !v.IsInitial && !v.IsProtected && v.SavedAt < cutoff).ToList();
                if (del.Count == 0) continue;
                foreach (var v in del)
                {
                    try
                    {
                        // An archive already missing from disk is dropped from the list without
                        // error; a deletion that throws keeps the entry and counts an error.
                        string p = Path.Combine(f.ReceiveFolder, v.ArchiveFileName);
                        if (LongPathHelper.FileExists(p)) LongPathHelper.DeleteFile(p);
                        f.Versions.Remove(v);
                        res.VersionsDeleted++;
                        res.BytesFreed += v.Size;
                        Logger.LogInfo("Удалена версия папки " + v.Number + " \"" + f.SourcePath + "\" (старше " + daysOld + " дней)");
                    }
                    catch (Exception ex) { res.Errors++; Logger.LogError("Не удалось удалить версию папки: " + v.ArchiveFileName, ex); }
                }
                // Each folder with candidates is counted and journaled even if some deletions
                // failed.
                res.FilesProcessed++;
                AppendFolderCleanupLog(f, del, daysOld);
            }
            RaiseChanged();
            return res;
        }

        // ---- журналы версий папок --------------------------------------------

        private void AppendFolderVersionLog(TrackedFolder f, FolderVersion v)
        {
            try
            {
                string log = Path.Combine(f.ReceiveFolder, "versions.txt");
                // Folder lines add the archive's file count and compressed byte size before the
                // comment.
                string line = $"{v.Number} | {v.SavedAt:yyyy-MM-dd HH:mm:ss} | " +
                              $"{v.ArchiveFileName} | {v.FileCount} файлов | {v.Size} байт | {v.Comment}";
                File.AppendAllText(LongPathHelper.ToLongPath(log), line + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ex) { Logger.LogError("Не удалось записать журнал версий папки", ex); }
        }

        private void AppendFolderRestoreLog(TrackedFolder f, FolderVersion source, string comment)
        {
            try
            {
                string log = Path.Combine(f.ReceiveFolder, "versions.txt");
                string line = "ВОССТАНОВЛЕНО | " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                              " | из версии " + source.Number + " | " + comment;
                File.AppendAllText(LongPathHelper.ToLongPath(log), line + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ex) { Logger.LogError("Не удалось записать журнал восстановления папки", ex); }
        }

        private void AppendFolderCleanupLog(TrackedFolder f, List<FolderVersion> deleted, int daysOld)
        {
            try
            {
                string log = Path.Combine(f.ReceiveFolder, "versions.txt");
                // Lists every candidate archive number for this folder in one line, shared with
                // save and restore lines in versions.txt.
                string line = "ОЧИСТКА | " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                              " | удалено версий: " + deleted.Count +
                              " | старше " + daysOld + " дней | номера: " +
                              string.Join(", ", deleted.Select(v => v.Number));
                File.AppendAllText(LongPathHelper.ToLongPath(log), line + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ex) { Logger.LogError("Не удалось записать журнал очистки папки", ex); }
        }

        private static string GetRelativePath(string root, string full)
        {
            // Appending the separator stops root "C:\Data" from matching "C:\Data2\x".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
            // For root "C:\Data" and "C:\Data\sub\a.txt" this yields "sub\a.txt". A path outside
            // the root falls back to its bare file name, which puts it at the archive root.
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return full.Substring(root.Length);
            return Path.GetFileName(full);
        }

        // ====================================================================
        // FileSystemWatcher
        // ====================================================================

        private void CreateWatcher(string folder)
        {
            // One watcher per folder: AddFile before Start, then Start, both ask for it.
            if (_watchers.ContainsKey(folder)) return;
            try
            {
                // Non-recursive, so only files directly in this directory raise events, and
                // OnFsEvent drops any that are not tracked.
                var w = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size |
                                   NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    InternalBufferSize = 65536,
                    EnableRaisingEvents = true
                };
                w.Changed += (s, e) => OnFsEvent(e.FullPath);
                w.Created += (s, e) => OnFsEvent(e.FullPath);
                w.Deleted += (s, e) => OnFsEvent(e.FullPath);
                // Both names are checked, so renaming a tracked file away and renaming another
                // file onto a tracked path each trigger processing.
                w.Renamed += (s, e) => { OnFsEvent(e.OldFullPath); OnFsEvent(e.FullPath); };
                w.Error += (s, e) => Logger.LogError("Ошибка watcher'а отслеживаемых файлов (" + folder + ")", e.GetException());
                _watchers[folder] = w;
            }
            catch (Exception ex) { Logger.LogError("Не удалось создать watcher для " + folder, ex); }
        }

        // ---- Отслеживание папок (журнал изменений) ----

        private void CreateFolderWatcher(TrackedFolder f)
        {
            if (f == null || string.IsNullOrEmpty(f.SourcePath)) return;
            // A folder missing at this point gets no watcher from this call.
            if (!Directory.Exists(f.SourcePath)) return;
            lock (_lock)
            {
                // The duplicate check runs under the lock because AddFolder callers and Start can
                // both request the same folder.
                if (_folderWatchers.ContainsKey(f.SourcePath)) return;
            }
            try
            {
                var w = new FileSystemWatcher(f.SourcePath)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                                   NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    InternalBufferSize = 65536,
                    EnableRaisingEvents = true
                };
                w.Changed += (s, e) => OnFolderFsEvent(f, "ИЗМЕНЁН", e.FullPath, null);
                w.Created += (s, e) => OnFolderFsEvent(f, "СОЗДАН", e.FullPath, null);
                w.Deleted += (s, e) => OnFolderFsEvent(f, "УДАЛЁН", e.FullPath, null);
                // Renames pass both paths so the journal line shows the old and the new name.
                w.Renamed += (s, e) => OnFolderFsEvent(f, "ПЕРЕИМЕНОВАН", e.OldFullPath, e.FullPath);
                w.Error += (s, e) => Logger.LogError("Ошибка watcher'а папки (" + f.SourcePath + ")", e.GetException());
                lock (_lock) _folderWatchers[f.SourcePath] = w;
            }
            catch (Exception ex) { Logger.LogError("Не удалось создать watcher папки: " + f.SourcePath, ex); }
        }

        private void OnFolderFsEvent(TrackedFolder f, string eventType, string fullPath, string newPath)
        {
            string key = f.SourcePath + "|" + fullPath;
            lock (_lock)
            {
                // Another event for the same path within 800 ms only restarts the countdown and is
                // otherwise discarded. The line written carries the first event's type and paths,
                // so a file created and then written several times in that window is journaled
                // once, as created.
                if (_folderDebounce.TryGetValue(key, out var t))
                {
                    t.Change(800, Timeout.Infinite);
                    return;
                }
                var timer = new Timer(_ =>
                {
                    lock (_lock)
                    {
                        // The timer removes and disposes its own entry under the lock, then writes
                        // the journal outside it, so file I/O does not hold the lock against new
                        // events.
                        if (_folderDebounce.TryGetValue(key, out var tt))
                        {
                            try { tt.Dispose(); } catch { }
                            _folderDebounce.Remove(key);
                        }
                    }
                    WriteChangedFileLog(f, eventType, fullPath, newPath);
                }, null, 800, Timeout.Infinite);
                _folderDebounce[key] = timer;
            }
        }

        // статические члены — один общий lock для всех папок для записи в changed_files.txt
        private static readonly object _logLock = new object();

        private void WriteChangedFileLog(TrackedFolder f, string eventType, string fullPath, string newPath)
        {
            try
            {
                string log = Path.Combine(f.ReceiveFolder, "changed_files.txt");
                // не логируем сами себя (мы можем писать в эту папку)
                if (string.Equals(fullPath, log, StringComparison.OrdinalIgnoreCase)) return;
                // The receive folder is recreated if it has been deleted since the folder was
                // added.
                LongPathHelper.CreateDirectory(f.ReceiveFolder);
                string relOld = MakeRelativePath(f.SourcePath, fullPath);
                string line;
                // Line format: local time, event type, and the path relative to the source folder,
                // with the new relative path appended for renames.
                if (newPath != null)
                {
                    string relNew = MakeRelativePath(f.SourcePath, newPath);
                    line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + eventType +
                           " | " + relOld + " → " + relNew;
                }
                else
                {
                    line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + eventType +
                           " | " + relOld;
                }
                lock (_logLock)
                {
                    File.AppendAllText(LongPathHelper.ToLongPath(log), line + Environment.NewLine, Encoding.UTF8);
                }
                // Any journaled change marks the folder Modified until the next save or restore
                // resets it to Tracked.
                f.LastSeenModified = DateTime.Now;
                f.Status = TrackedStatus.Modified;
            }
            catch (Exception ex) { Logger.LogError("Не удалось записать журнал изменений папки", ex); }
        }

        private static string MakeRelativePath(string root, string full)
        {
            try
            {
                // Unlike GetRelativePath, a path outside the root is returned whole. The catch
                // also returns the path unchanged when root is null.
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return full.Substring(root.Length);
                return full;
            }
            catch { return full; }
        }

        /// <summary>
        /// Возвращает содержимое журнала изменений отслеживаемой папки
        /// (или пустую строку, если журнала нет).
        /// </summary>
        public string ReadChangedFilesLog(TrackedFolder f)
        {
            // Every failure path returns an empty string, so a missing journal and an unreadable
            // one look alike except in the error log.
            if (f == null) return "";
            try
            {
                string log = Path.Combine(f.ReceiveFolder, "changed_files.txt");
                if (!LongPathHelper.FileExists(log)) return "";
                return File.ReadAllText(LongPathHelper.ToLongPath(log), Encoding.UTF8);
            }
            catch (Exception ex) { Logger.LogError("Не удалось прочитать журнал изменений", ex); return ""; }
        }

        private void OnFsEvent(string fullPath)
        {
            TrackedFile tracked;
            lock (_lock)
            {
                // Only exact tracked paths pass, ignoring case. Other files in the watched
                // directory are dropped here before any timer is created.
                tracked = _files.FirstOrDefault(f => string.Equals(f.SourcePath, fullPath, StringComparison.OrdinalIgnoreCase));
            }
            if (tracked == null) return;
            lock (_lock)
            {
                // A burst of events for one file collapses into a single ProcessFile call 500 ms
                // after the last event, so a save that writes several times triggers one copy.
                if (_debounce.TryGetValue(fullPath, out var t))
                {
                    t.Change(500, Timeout.Infinite);
                    return;
                }
                var timer = new Timer(_ =>
                {
                    lock (_lock)
                    {
                        if (_debounce.TryGetValue(fullPath, out var tt))
                        {
                            try { tt.Dispose(); } catch { }
                            _debounce.Remove(fullPath);
                        }
                    }
                    // This path does not raise TrackedFileChanged; listeners see the new status
                    // after the next periodic check or another change.
                    ProcessFile(tracked);
                }, null, 500, Timeout.Infinite);
                _debounce[fullPath] = timer;
            }
        }

        /// <summary>Периодическая проверка изменений в отслеживаемых файлах.</summary>
        private void PeriodicCheck()
        {
            try
            {
                List<TrackedFile> all;
                // The list is snapshotted under the lock and processed outside it, so slow copies
                // do not block watcher callbacks.
                lock (_lock) all = _files.ToList();
                foreach (var t in all)
                    ProcessFile(t);
                // Raised after every pass, even when nothing changed, so listeners refresh at
                // least every 60 seconds while running.
                RaiseChanged();
            }
            catch (Exception ex) { Logger.LogError("TrackedFileManager.PeriodicCheck", ex); }
        }

        /// <summary>
        /// Обновляет текущую копию при обнаружении изменения исходного файла.
        /// Версии НЕ создаются автоматически — только по явному нажатию
        /// «Сохранить версию».
        /// </summary>
        private void ProcessFile(TrackedFile t)
        {
            try
            {
                if (!LongPathHelper.FileExists(t.SourcePath))
                {
                    // A missing source switches to NotFound and is logged once; later checks
                    // return quietly while it stays missing.
                    if (t.Status != TrackedStatus.NotFound)
                    {
                        t.Status = TrackedStatus.NotFound;
                        Logger.LogInfo("Отслеживаемый файл не найден: " + t.SourcePath);
                    }
                    return;
                }
                var info = new FileInfo(LongPathHelper.ToLongPath(t.SourcePath));
                // A change means a different size or write time from the baseline.
                // LastSeenModified is kept as local time and converted to UTC for the comparison,
                // so a baseline of 14:00 local in UTC+3 compares against 11:00 UTC.
                bool changed = info.Length != t.LastSeenSize || info.LastWriteTimeUtc != t.LastSeenModified.ToUniversalTime();
                if (!changed)
                {
                    // A file that reappears with the same size and time as before it went missing
                    // comes back as Modified rather than NotFound.
                    if (t.Status == TrackedStatus.NotFound) t.Status = TrackedStatus.Modified;
                    return;
                }
                // Текущая копия синхронизируется всегда
                UpdateCurrentCopy(t, info);
                // The baseline moves forward so the same edit is not copied again by the next
                // event or check.
                t.LastSeenSize = info.Length;
                t.LastSeenModified = info.LastWriteTime;
                t.Status = TrackedStatus.Modified;
                Logger.LogInfo("Обновлена текущая копия: \"" + t.SourcePath + "\" → \"" + t.CurrentCopyPath + "\"");
            }
            catch (Exception ex)
            {
                // Any failure, such as a locked source during the copy, marks the file Error. The
                // baseline has not moved, so the next check retries the copy.
                t.Status = TrackedStatus.Error;
                Logger.LogError("Ошибка обработки отслеживаемого файла: " + t.SourcePath, ex);
            }
        }

        private void RaiseChanged()
        {
            // A local copy of the delegate stays callable even if a handler unsubscribes between
            // the check and the call. A throwing handler is logged and does not abort the
            // operation that raised the event.
            var h = TrackedFileChanged;
            if (h != null)
            {
                try { h(); } catch (Exception ex) { Logger.LogError("TrackedFileChanged handler", ex); }
            }
        }

        private static string SafeGetDirectory(string path)
        {
            // Returns null instead of throwing for null, empty or malformed paths.
            // Path.GetDirectoryName also gives null for a root such as "C:\", which callers treat
            // as no watchable directory.
            try { return string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path); }
            catch { return null; }
        }
    }
}
