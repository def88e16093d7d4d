/*
 * Copies the rest of source into destination in chunks of up to bufferSize bytes, writing each
 * read's actual count until Read returns 0.
 */
using System.Data.Common;

namespace Renmera.Common
{
    public static class StreamExtensions
    {
        public static void CopyTo(this System.IO.Stream source,
            System.IO.Stream destination, int bufferSize)
        {
            int read;
            var buffer = new byte[bufferSize];

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
                destination.Write(buffer, 0, read);
        }
    }
}
