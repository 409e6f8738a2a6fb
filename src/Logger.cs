using System;
using System.IO;
using System.Text;

namespace OneWaySync
{
    /// <summary>
    /// Журнал рядом с config.xml: события — в sync.log, ошибки — в sync_errors.log.
    /// Вызывается из таймеров и задач, поэтому запись под lock; сам никогда не бросает.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();
        private static readonly string _folder = Path.GetDirectoryName(SyncConfig.DefaultPath);

        public static void LogInfo(string message)
        {
            Write("sync.log", message);
        }

        public static void LogError(string message, Exception ex)
        {
            Write("sync_errors.log", ex == null ? message : message + " | " + ex);
        }

        private static void Write(string fileName, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + message + Environment.NewLine;
                lock (_lock)
                {
                    Directory.CreateDirectory(_folder);
                    File.AppendAllText(Path.Combine(_folder, fileName), line, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
