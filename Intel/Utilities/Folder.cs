using System.IO;
using System.Linq;

namespace Intel.Utilities
{
    /// <summary>
    /// A folder on disk, named by its path.
    /// </summary>
    public class Folder
    {
        public string Path { get; private set; }

        public Folder(string path)
        {
            this.Path = path;
        }

        /// <summary>
        /// Creates the subfolder, and any folder above it, when it does not exist yet.
        /// </summary>
        public Folder GetSubfolder(string name)
        {
            return new Folder(Directory.CreateDirectory(System.IO.Path.Combine(this.Path, name)).FullName);
        }

        public string[] GetFiles(bool notFullPath)
        {
            string[] files = Directory.GetFiles(this.Path);

            return notFullPath ? files.Select(file => System.IO.Path.GetFileName(file)).ToArray() : files;
        }

        /// <summary>
        /// Copies every file and subfolder into the destination, replacing files of the same name.
        /// </summary>
        public void CopyContentsTo(Folder destination)
        {
            foreach (string file in Directory.GetFiles(this.Path))
            {
                File.Copy(file, System.IO.Path.Combine(destination.Path, System.IO.Path.GetFileName(file)), true);
            }

            foreach (string directory in Directory.GetDirectories(this.Path))
            {
                new Folder(directory).CopyContentsTo(destination.GetSubfolder(System.IO.Path.GetFileName(directory)));
            }
        }
    }
}
