/*
 * Gives each test its own folder under the system temp path, named with a new GUID so that tests
 * never share files. Write creates any missing parent folders before writing the text and returns
 * the full path. Dispose removes the whole tree.
 */
using System;
using System.IO;

namespace OneWaySync.Tests
{
    /// <summary>A temp folder for one test, removed afterwards.</summary>
    public sealed class TestFolder : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "ows_" + Guid.NewGuid().ToString("N"));

        public TestFolder() => Directory.CreateDirectory(Root);

        public string PathOf(string relative) => Path.Combine(Root, relative);

        public string Write(string relative, string content)
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            // All errors are swallowed so that cleanup never fails a test; a file still held open
            // leaves the folder behind.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
