using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace QuadeTec
{
    /// <summary>
    /// Sends a stream in chunks and reports (sent, total) after each one. The length is known up
    /// front, so the request carries Content-Length and the stream is read once, never buffered.
    /// </summary>
    public class ProgressableStreamContent : HttpContent
    {
        private const int ChunkSize = 1024 * 1024;
        private readonly Stream _content;
        private readonly Action<long, long> _progress;

        public ProgressableStreamContent(Stream content, Action<long, long> progress)
        {
            _content = content;
            _progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var buffer = new byte[ChunkSize];
            long total = _content.Length;
            long sent = 0;
            int bytesRead;
            while ((bytesRead = await _content.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await stream.WriteAsync(buffer, 0, bytesRead);
                sent += bytesRead;
                _progress(sent, total);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _content.Length;
            return true;
        }
    }
}
