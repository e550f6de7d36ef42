// ReSharper disable once CheckNamespace
using System;
using System.IO;

namespace ElteLix.AssetManagement.Library.ExtensionMethods
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Copies from the source's current position until Read returns 0, writing each chunk of up
        /// to 81,920 bytes as it is read; neither stream is flushed, rewound or closed here.
        /// </summary>
        public static void CopyTo(this Stream source, Stream destination)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (destination == null)
                throw new ArgumentNullException("destination");

            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
                destination.Write(buffer, 0, read);
        }
    }
}
