// Stand-in for the NationalInstruments.Core.IO library, which can't be had: only the members that
// the compiler calls, each handing on to System.IO.
using System.IO;

namespace NationalInstruments.Core.IO
{
    /// <summary>
    /// Path operations.
    /// </summary>
    public static class LongPath
    {
        /// <summary>
        /// The character that separates directories in a path.
        /// </summary>
        public static readonly char DirectorySeparatorChar = Path.DirectorySeparatorChar;

        /// <summary>
        /// Combines two paths.
        /// </summary>
        public static string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        /// <summary>
        /// Returns the file name of a path without its extension.
        /// </summary>
        public static string GetFileNameWithoutExtension(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// Changes the extension of a path; null removes it.
        /// </summary>
        public static string ChangeExtension(string path, string extension)
        {
            return Path.ChangeExtension(path, extension);
        }

        /// <summary>
        /// Gets a value indicating whether a path has an extension.
        /// </summary>
        public static bool HasExtension(string path)
        {
            return Path.HasExtension(path);
        }

        /// <summary>
        /// Gets a value indicating whether a path is rooted.
        /// </summary>
        public static bool IsPathRooted(string path)
        {
            return Path.IsPathRooted(path);
        }

        /// <summary>
        /// Returns the absolute path of a path.
        /// </summary>
        public static string GetFullPath(string path)
        {
            return Path.GetFullPath(path);
        }
    }

    /// <summary>
    /// File operations.
    /// </summary>
    public static class LongPathFile
    {
        /// <summary>
        /// Gets a value indicating whether a file exists.
        /// </summary>
        public static bool Exists(string path)
        {
            return File.Exists(path);
        }
    }

    /// <summary>
    /// Directory operations.
    /// </summary>
    public static class LongPathDirectory
    {
        /// <summary>
        /// Creates a directory and its parents, unless they exist.
        /// </summary>
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Returns the current directory.
        /// </summary>
        public static string GetCurrentDirectory()
        {
            return Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// Returns the paths of the files in a directory whose names match a search pattern.
        /// </summary>
        public static string[] GetFiles(string directory, string searchPattern)
        {
            return Directory.GetFiles(directory, searchPattern);
        }
    }
}
