using System.Drawing;

namespace OneWaySync.Properties
{
    /// <summary>
    /// Встроенные ресурсы. content_duplicate.ico — пустая иконка-заглушка вместо отсутствующей картинки.
    /// </summary>
    internal static class Resources
    {
        private static Icon _contentDuplicate;

        internal static Icon content_duplicate
        {
            get
            {
                // The icon is loaded on first use and then kept. The resource stream is closed
                // once the icon is built.
                if (_contentDuplicate == null)
                {
                    using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("OneWaySync.Properties.content_duplicate.ico"))
                        _contentDuplicate = new Icon(stream);
                }
                return _contentDuplicate;
            }
        }
    }
}
