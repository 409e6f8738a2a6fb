using System;

namespace OneWaySync
{
    /// <summary>
    /// Сохранённая версия отслеживаемого файла: "имя (N).ext" в папке приёма.
    /// </summary>
    public class FileVersion
    {
        public int Number { get; set; }
        public DateTime SavedAt { get; set; }
        public string FileName { get; set; }
        public string Comment { get; set; }
        public long Size { get; set; }
        public bool IsInitial { get; set; }
        public bool IsProtected { get; set; }
    }
}
