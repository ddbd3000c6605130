using System;
using System.IO;

// Mono makes the user's data-protection key on first use; tests run in parallel on a new machine
// could each make their own and then fail to read what another protected.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarroNo.Tests
{
    /// <summary>
    /// A new empty folder under the system's temporary folder, removed on dispose.
    /// </summary>
    internal sealed class TestFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "garrono-" + Guid.NewGuid().ToString("N"));

        public TestFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string this[string name]
        {
            get { return System.IO.Path.Combine(Path, name); }
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
