using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FolderLock.Tests
{
    // Each test starts with no Paths.DataDir; a data folder that was there before is moved aside
    // and put back afterwards.
    public abstract class DataDirTest : IDisposable
    {
        private static readonly string Saved = Paths.DataDir + ".testsave";

        protected DataDirTest()
        {
            if (Directory.Exists(Paths.DataDir)) Directory.Move(Paths.DataDir, Saved);
        }

        public void Dispose()
        {
            if (Directory.Exists(Paths.DataDir)) Directory.Delete(Paths.DataDir, true);
            if (Directory.Exists(Saved)) Directory.Move(Saved, Paths.DataDir);
        }
    }
}
