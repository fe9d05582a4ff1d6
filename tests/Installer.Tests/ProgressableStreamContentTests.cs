/*
 * Uploads a temporary file of random bytes through ProgressableStreamContent to an HttpListener
 * that serves one request. It then checks that the server got every byte and a Content-Length, and
 * that progress rose to (length, length).
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace QuadeTec.Tests
{
    public class ProgressableStreamContentTests
    {
        [Fact]
        public async Task Upload_SendsWholeFileWithContentLengthAndRisingProgress()
        {
            string filePath = Path.GetTempFileName();
            // 3 MiB plus 12345 bytes spans more than three 1 MiB chunks, so progress must be
            // reported more than once.
            var data = new byte[3 * 1024 * 1024 + 12345];
            // A fixed seed gives the same content on every run.
            new Random(7).NextBytes(data);
            File.WriteAllBytes(filePath, data);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();

            long receivedLength = -1;
            var received = new MemoryStream();
            var serverTask = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                // HttpListener reports -1 here when the request has no Content-Length, so the
                // later equality shows the length was actually sent.
                receivedLength = context.Request.ContentLength64;
                await context.Request.InputStream.CopyToAsync(received);
                context.Response.StatusCode = 200;
                context.Response.Close();
            });

            var calls = new List<(long Sent, long Total)>();
            try
            {
                // Opened as MainWindow opens the file to upload.
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 2 * 1024 * 1024, true))
                using (var client = new HttpClient())
                {
                    // The progress callback may run off the test thread, so it locks the list.
                    var request = new HttpRequestMessage(HttpMethod.Put, url)
                    {
                        Content = new ProgressableStreamContent(fileStream, (sent, total) => { lock (calls) calls.Add((sent, total)); })
                    };
                    using var response = await client.SendAsync(request);
                    response.EnsureSuccessStatusCode();
                }
                // Awaiting the server task ensures the body is fully copied before the asserts.
                await serverTask;
            }
            finally
            {
                File.Delete(filePath);
            }

            Assert.Equal(data.Length, receivedLength);
            Assert.Equal(data, received.ToArray());
            Assert.True(calls.Count > 1);
            for (int i = 1; i < calls.Count; i++) Assert.True(calls[i].Sent >= calls[i - 1].Sent);
            // The last call must show the whole file sent, out of the file's full length.
            Assert.Equal((data.Length, data.Length), (calls[^1].Sent, calls[^1].Total));
        }
    }
}
