using System;
using System.Collections.Generic;

namespace OneWaySync
{
    /// <summary>
    /// Отслеживаемая папка: версии в виде ZIP и журнал изменений в папке приёма.
    /// </summary>
    public class TrackedFolder
    {
        public string SourcePath { get; set; }
        public string ReceiveFolder { get; set; }
        public DateTime AddedAt { get; set; }
        public DateTime LastSeenModified { get; set; }
        public long LastSeenSize { get; set; }
        public int LastSeenFileCount { get; set; }
        public TrackedStatus Status { get; set; }
        public List<FolderVersion> Versions { get; set; } = new List<FolderVersion>();
        public DateTime LastVersionAt { get; set; }
        public bool IsProtected { get; set; }
    }
}
