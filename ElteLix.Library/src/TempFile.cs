using System;
using System.IO;

namespace ElteLix.Library
{
    /// <summary>
    /// A file in the temp folder that lives as long as this object: Create makes it, Dispose
    /// deletes it.
    /// </summary>
    public sealed class TempFile : IDisposable
    {
        private string fileName;

        public string Create()
        {
            fileName = Path.GetTempFileName();
            return fileName;
        }

        public void Dispose()
        {
            if (fileName != null)
            {
                try
                {
                    File.Delete(fileName);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                fileName = null;
            }
        }
    }
}
