using System;
using System.IO;
using Xunit;

// The stores are static, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PokerWaitList.Tests
{
    /// <summary>A fresh data folder for one test class, made the program's data folder.</summary>
    public sealed class TestFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "waitlist-tests-" + Guid.NewGuid().ToString("N"));

        public TestFolder()
        {
            Directory.CreateDirectory(Path);
            SessionData.DataDirectory = Path;
        }

        public void Dispose() { Directory.Delete(Path, true); }
    }
}
