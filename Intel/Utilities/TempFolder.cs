using System;
using System.IO;

namespace Intel.Utilities
{
    /// <summary>
    /// A new empty folder under the temp path. Dispose deletes it with everything in it.
    /// </summary>
    public class TempFolder : Folder, IDisposable
    {
        private TempFolder(string path) : base(path) { }

        public static TempFolder Create()
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);

            return new TempFolder(path);
        }

        public void Dispose()
        {
            if (Directory.Exists(this.Path))
            {
                Directory.Delete(this.Path, true);
            }
        }
    }
}
