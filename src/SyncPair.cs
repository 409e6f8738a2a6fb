using System.Collections.Generic;

namespace OneWaySync
{
    /// <summary>
    /// Пара синхронизации: исходная папка → TargetPath\{подпапка} или TargetPath\{подпапка}.zip.
    /// </summary>
    public class SyncPair
    {
        public string SourcePath { get; set; }
        public string TargetPath { get; set; }
        // Пустое имя — используется имя папки источника (см. SyncEngine.GetSubfolderName).
        public string SubfolderName { get; set; }
        // Локальные маски пары, добавляются к глобальным.
        public List<string> Exclusions { get; set; } = new List<string>();
        public bool DeleteEnabled { get; set; }
        public bool TargetIsArchive { get; set; }
    }
}
