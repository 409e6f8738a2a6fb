using System;
using System.Collections.Generic;
using System.IO;

namespace OneWaySync
{
    /// <summary>
    /// Отслеживаемый файл: текущая копия и версии в папке приёма.
    /// </summary>
    public class TrackedFile
    {
        public string SourcePath { get; set; }
        public string ReceiveFolder { get; set; }
        public DateTime AddedAt { get; set; }
        public DateTime LastSeenModified { get; set; }
        public long LastSeenSize { get; set; }
        public TrackedStatus Status { get; set; }
        public List<FileVersion> Versions { get; set; } = new List<FileVersion>();
        public DateTime LastVersionAt { get; set; }
        public bool IsProtected { get; set; }

        // Текущая копия — файл с тем же именем в папке приёма; не хранится.
        public string CurrentCopyPath => Path.Combine(ReceiveFolder, Path.GetFileName(SourcePath));
    }
}
