using System;

namespace OneWaySync
{
    /// <summary>
    /// Сохранённая версия отслеживаемой папки: version_N.zip в папке приёма.
    /// </summary>
    public class FolderVersion
    {
        public int Number { get; set; }
        public DateTime SavedAt { get; set; }
        public string ArchiveFileName { get; set; }
        public string Comment { get; set; }
        public long Size { get; set; }
        public int FileCount { get; set; }
        public bool IsInitial { get; set; }
        public bool IsProtected { get; set; }
    }
}
