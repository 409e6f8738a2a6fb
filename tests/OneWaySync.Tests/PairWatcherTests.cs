using System;
using System.IO;
using System.Threading;
using Xunit;

namespace OneWaySync.Tests
{
    public class PairWatcherTests
    {
        [Fact]
        public void Watcher_CopiesRenamesAndDeletesInTheTarget()
        {
            using (var t = new TestFolder())
            {
                Directory.CreateDirectory(t.PathOf("src"));
                var pair = new SyncPair { SourcePath = t.PathOf("src"), TargetPath = t.PathOf("dst"), DeleteEnabled = true };
                var engine = new SyncEngine();
                engine.SetGlobalExclusions(ExclusionMatcher.GetDefaultMasks());
                using (var watcher = new PairWatcher(engine, pair))
                {
                    watcher.Start();
                    string target = t.PathOf("dst/src");

                    t.Write("src/a.txt", "one");
                    t.Write("src/skip.tmp", "masked");
                    Assert.True(WaitFor(() => File.Exists(Path.Combine(target, "a.txt"))));

                    File.Move(t.PathOf("src/a.txt"), t.PathOf("src/b.txt"));
                    Assert.True(WaitFor(() => File.Exists(Path.Combine(target, "b.txt")) && !File.Exists(Path.Combine(target, "a.txt"))));

                    File.Delete(t.PathOf("src/b.txt"));
                    Assert.True(WaitFor(() => !File.Exists(Path.Combine(target, "b.txt"))));
                    Assert.False(File.Exists(Path.Combine(target, "skip.tmp")));
                }
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                if (DateTime.Now > until) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
