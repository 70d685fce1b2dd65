/*
 * File helpers on a folder and a file name.
 */
using System.IO;
using System.Linq;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECFile
    {
        public static void EnsureDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// The names, not paths, of the files in folder that match the wildcard pattern; none when
        /// the folder is missing.
        /// </summary>
        public static string[] List(string folder, string pattern)
        {
            if (!Directory.Exists(folder)) return new string[0];
            return Directory.GetFiles(folder, pattern).Select(Path.GetFileName).ToArray();
        }

        public static bool Exists(string folder, string name)
        {
            return File.Exists(Path.Combine(folder, name));
        }

        /// <summary>
        /// Writes to a temporary file beside the target, then moves it into place, so a reader
        /// never sees a half-written file.
        /// </summary>
        public static void WriteAtomic(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, text);
            File.Move(temporary, path, true);
        }

        public static void Delete(string folder, string name)
        {
            File.Delete(Path.Combine(folder, name));
        }
    }
}
