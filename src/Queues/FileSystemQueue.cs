/*
 * Stores a queue's messages as files in one folder, one file per entry, named by the entry name,
 * and implements the QueueBase storage hooks: write, list, read and remove. The folder path is
 * fixed once in the constructor and created if it is missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MIROLIX.Flux.Queues
{
    /// <summary>
    /// Cola en la carpeta Location: un archivo por mensaje. Una Location relativa queda bajo la
    /// carpeta del worker.
    /// </summary>
    public class FileSystemQueue : QueueBase
    {
        private readonly string folder;

        public FileSystemQueue(string name, Dictionary<string, object> settings, string currentFolder) : base(name, QueueType.FileSystem, settings)
        {
            // Joined with a backslash, so a relative Location "q1" under "C:\w" gives "C:\w\q1".
            folder = Path.IsPathRooted(Location) ? Location : currentFolder + @"\" + Location;
            Directory.CreateDirectory(folder);
        }

        protected override void WriteEntry(string entryName, string json)
        {
            File.WriteAllText(folder + @"\" + entryName, json, Encoding.UTF8);
        }

        protected override IEnumerable<string> EntryNames()
        {
            return new DirectoryInfo(folder).GetFiles().Select(f => f.Name);
        }

        protected override string ReadEntry(string entryName)
        {
            string filePath = folder + @"\" + entryName;
            // A name whose file is gone by now gives null here and false in RemoveEntry, not an
            // exception.
            return File.Exists(filePath) ? File.ReadAllText(filePath, Encoding.UTF8) : null;
        }

        protected override bool RemoveEntry(string entryName)
        {
            string filePath = folder + @"\" + entryName;
            if (!File.Exists(filePath)) return false;
            File.Delete(filePath);
            return true;
        }
    }
}
