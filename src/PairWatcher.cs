using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace OneWaySync
{
    /// <summary>
    /// Синхронизация пары в реальном времени: FileSystemWatcher на исходной папке
    /// (с подпапками), события по одному пути сводятся в одно действие через 500 мс
    /// тишины и передаются helper'ам SyncEngine для watcher'а.
    /// </summary>
    public class PairWatcher : IDisposable
    {
        private readonly object _lock = new object();
        // Действия выполняются по одному: запись в один и тот же архив не бывает параллельной.
        private readonly object _processLock = new object();
        private readonly SyncEngine _engine;
        private readonly SyncPair _pair;
        private readonly Dictionary<string, Timer> _debounce = new Dictionary<string, Timer>(StringComparer.OrdinalIgnoreCase);
        private FileSystemWatcher _watcher;

        public PairWatcher(SyncEngine engine, SyncPair pair)
        {
            _engine = engine;
            _pair = pair;
        }

        public void Start()
        {
            if (_watcher != null) return;
            try
            {
                var w = new FileSystemWatcher(_pair.SourcePath)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                                   NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    InternalBufferSize = 65536
                };
                // Файлы, записанные в новую папку сразу после её создания, watcher может не увидеть:
                // созданная папка копируется вместе с содержимым.
                w.Created += (s, e) => Schedule(e.FullPath, true);
                w.Changed += (s, e) => Schedule(e.FullPath, false);
                w.Deleted += (s, e) => Schedule(e.FullPath, false);
                w.Renamed += (s, e) => OnRenamed(e.OldFullPath, e.FullPath);
                w.Error += (s, e) => Logger.LogError("Ошибка watcher'а пары (" + _pair.SourcePath + ")", e.GetException());
                w.EnableRaisingEvents = true;
                _watcher = w;
            }
            catch (Exception ex) { Logger.LogError("Не удалось создать watcher пары: " + _pair.SourcePath, ex); }
        }

        public void Dispose()
        {
            if (_watcher != null)
            {
                try { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); } catch { }
                _watcher = null;
            }
            lock (_lock)
            {
                foreach (var t in _debounce.Values) { try { t.Dispose(); } catch { } }
                _debounce.Clear();
            }
        }

        private void OnRenamed(string oldPath, string newPath)
        {
            try
            {
                // Переименование внутри папки-цели повторяется как есть, если старое имя уже лежит
                // в цели. Иначе (временный файл редактора, ещё не скопированный или исключённый;
                // новое имя под маской) новое имя копируется, а старое удаляется из цели.
                string oldTarget = _engine.GetTargetPath(_pair, oldPath);
                if (_pair.DeleteEnabled && !_pair.TargetIsArchive && !IsExcluded(oldPath) && !IsExcluded(newPath) &&
                    (LongPathHelper.FileExists(oldTarget) || LongPathHelper.DirectoryExists(oldTarget)))
                {
                    _engine.RenameFile(oldTarget, _engine.GetTargetPath(_pair, newPath));
                    return;
                }
                Schedule(newPath, true);
                // Старое имя уходит из цели (его пути уже нет в источнике).
                if (_pair.DeleteEnabled) Schedule(oldPath, false);
            }
            catch (Exception ex) { Logger.LogError("Ошибка переименования в паре: \"" + oldPath + "\" → \"" + newPath + "\"", ex); }
        }

        private void Schedule(string path, bool withContents)
        {
            lock (_lock)
            {
                if (_debounce.TryGetValue(path, out var t))
                {
                    t.Change(500, Timeout.Infinite);
                    return;
                }
                var timer = new Timer(_ =>
                {
                    lock (_lock)
                    {
                        if (_debounce.TryGetValue(path, out var tt))
                        {
                            try { tt.Dispose(); } catch { }
                            _debounce.Remove(path);
                        }
                    }
                    lock (_processLock) Process(path, withContents);
                }, null, 500, Timeout.Infinite);
                _debounce[path] = timer;
            }
        }

        /// <summary>
        /// Действие выбирается по тому, что лежит по пути сейчас: файл копируется, папка
        /// создаётся (новая или переименованная — с копией всех файлов), исчезнувший путь удаляется
        /// из цели, если у пары включено удаление.
        /// </summary>
        private void Process(string path, bool withContents)
        {
            try
            {
                if (IsExcluded(path)) return;
                if (LongPathHelper.FileExists(path))
                {
                    _engine.CopyFileToPair(path, _pair);
                }
                else if (LongPathHelper.DirectoryExists(path))
                {
                    _engine.CreateDirectory(path, _pair);
                    if (withContents)
                        foreach (string file in SafeFileEnumerator.EnumerateFiles(path, _engine.GetMasksForPair(_pair)))
                            _engine.CopyFileToPair(file, _pair);
                }
                else if (_pair.DeleteEnabled)
                {
                    _engine.DeleteFileFromPair(_pair, GetRelativePath(path));
                }
            }
            catch (Exception ex) { Logger.LogError("Ошибка синхронизации изменения: " + path, ex); }
        }

        // Маски проверяются по пути внутри источника, как и при полной синхронизации.
        private bool IsExcluded(string path) => ExclusionMatcher.IsExcluded(GetRelativePath(path), _engine.GetMasksForPair(_pair));

        private string GetRelativePath(string path) => _engine.GetRelativePath(_pair.SourcePath, path);
    }
}
