using System.Collections.Generic;
using System.IO;

namespace ElteLix.Library
{
    /// <summary>
    /// Lists files lazily, so a caller that stops early does not read a whole large folder.
    /// </summary>
    public static class FileSearcher
    {
        /// <summary>
        /// Every file under the folder, its subfolders included (FileSearchOptions.AllDirectories).
        /// </summary>
        public static IEnumerable<string> SearchForFiles(string path)
        {
            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories);
        }
    }
}
