using System;
using System.IO;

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
