// Stand-in of Windows.Storage.Streams (a file's read stream, over a FileStream) and Windows.Storage.Search.
using System;
using System.IO;

namespace Windows.Storage.Streams
{
    /// <summary>
    /// Gives an opened file a disposable wrapper around its FileStream, and supplies the query
    /// enum.
    /// </summary>
    public interface IRandomAccessStreamWithContentType : IDisposable
    {
    }

    internal sealed class FileRandomAccessStream : IRandomAccessStreamWithContentType
    {
        internal FileRandomAccessStream(Stream stream)
        {
            Stream = stream;
        }

        internal Stream Stream { get; private set; }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }
}

namespace Windows.Storage.Search
{
    public enum CommonFileQuery
    {
        DefaultQuery = 0,
        OrderByName = 1
    }
}
