/*
 * Tests CookieAuthService end to end against a local HTTP listener that mimics login and session
 * check. The service and the test helpers share one CookieContainer, and DownloaderClient is built
 * the way App builds it. Each test gets a fresh server, container and factory, because xUnit
 * creates a new instance of the class per test and disposes it afterwards. AuthCheckAsync and
 * SessionCookie read the same container the service fills, so the asserts see what later app
 * requests would send.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace QuadeTec.Tests
{
    public class CookieAuthServiceTests : IDisposable
    {
        /// <summary>
        /// Plays the company server on 127.0.0.1: /auth/login sets a session cookie for the known
        /// credentials (or answers 200 without one when SetCookie is off), /auth/check answers 200
        /// only with a live session cookie.
        /// </summary>
        private sealed class FakeAuthServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly HashSet<string> _liveSessions = new HashSet<string>();
            public string BaseUrl { get; }
            public bool SetCookie { get; set; } = true;

            public FakeAuthServer()
            {
                // Binding a TcpListener to port 0 makes the OS pick a free port. It is released
                // right away so HttpListener can take it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                BaseUrl = $"http://127.0.0.1:{port}";
                _listener.Prefixes.Add(BaseUrl + "/");
                _listener.Start();
                // The serve loop runs on a pool thread and is not awaited. It ends when Dispose
                // closes the listener.
                _ = Task.Run(ServeAsync);
            }

            public void DropSessions()
            {
                lock (_liveSessions) _liveSessions.Clear();
            }

            private async Task ServeAsync()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once the listener is closed, which ends the loop.
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }

                    var request = context.Request;
                    var response = context.Response;
                    // Any request not matched below, including a login with wrong credentials,
                    // gets 401.
                    response.StatusCode = 401;
                    if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/auth/login")
                    {
                        var body = await JsonDocument.ParseAsync(request.InputStream);
                        if (body.RootElement.GetProperty("username").GetString() == "tecnico" &&
                            body.RootElement.GetProperty("password").GetString() == "senha123")
                        {
                            response.StatusCode = 200;
                            if (SetCookie)
                            {
                                // A new random value per login lets the renewal test tell the old
                                // and new cookies apart.
                                string session = Guid.NewGuid().ToString("N");
                                // The set is shared with DropSessions, which runs on the test
                                // thread, hence the locks.
                                lock (_liveSessions) _liveSessions.Add(session);
                                response.AddHeader("Set-Cookie", $"session={session}; Path=/");
                            }
                        }
                    }
                    else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/auth/check")
                    {
                        // The cookie comes from the Cookie header that the client's
                        // CookieContainer adds.
                        string? session = request.Cookies["session"]?.Value;
                        lock (_liveSessions)
                        {
                            if (session != null && _liveSessions.Contains(session)) response.StatusCode = 200;
                        }
                    }
                    // Closing sends the response with the status chosen above.
                    response.Close();
                }
            }

            public void Dispose() => _listener.Close();
        }

        private readonly FakeAuthServer _server = new FakeAuthServer();
        private readonly CookieContainer _cookieContainer = new CookieContainer();
        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// The handler uses the same CookieContainer field that CreateService passes to the
        /// service, so cookies set during login are visible to SessionCookie.
        /// </summary>
        public CookieAuthServiceTests()
        {
            // "DownloaderClient" as App builds it.
            var services = new ServiceCollection();
            services.AddHttpClient("DownloaderClient", client => client.Timeout = Timeout.InfiniteTimeSpan)
                    .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { CookieContainer = _cookieContainer });
            _httpClientFactory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        }

        public void Dispose() => _server.Dispose();

        private CookieAuthService CreateService(string password = "senha123") =>
            new CookieAuthService(_httpClientFactory, _cookieContainer, "tecnico", password, _server.BaseUrl);

        /// <summary>
        /// Goes through the same named client, so the session cookie is sent and the status shows
        /// whether the server still accepts it.
        /// </summary>
        private async Task<HttpStatusCode> AuthCheckAsync()
        {
            using var response = await _httpClientFactory.CreateClient("DownloaderClient").GetAsync(_server.BaseUrl + "/auth/check");
            return response.StatusCode;
        }

        private string? SessionCookie() => _cookieContainer.GetCookies(new Uri(_server.BaseUrl))["session"]?.Value;

        [Fact]
        public async Task Login_WithRightCredentials_KeepsSessionCookieForLaterRequests()
        {
            await CreateService().AuthenticateAsync();

            Assert.NotNull(SessionCookie());
            Assert.Equal(HttpStatusCode.OK, await AuthCheckAsync());
        }

        [Fact]
        public async Task Login_WithWrongCredentials_ThrowsAndLeavesNoCookie()
        {
            // The 401 makes EnsureSuccessStatusCode throw, and the server sets no cookie.
            await Assert.ThrowsAsync<HttpRequestException>(() => CreateService("errada").AuthenticateAsync());

            Assert.Null(SessionCookie());
        }

        [Fact]
        public async Task Login_AcceptedWithoutSessionCookie_Throws()
        {
            // Login now answers 200 with no Set-Cookie, so only the cookie count check in
            // AuthenticateAsync can make it throw.
            _server.SetCookie = false;

            await Assert.ThrowsAsync<HttpRequestException>(() => CreateService().AuthenticateAsync());
        }

        [Fact]
        public async Task RenewSession_GivesFreshCookieAfterServerDroppedSession()
        {
            var service = CreateService();
            await service.AuthenticateAsync();
            string? oldSession = SessionCookie();
            // The client still holds the old cookie, but the server no longer counts it as live.
            _server.DropSessions();

            await service.RenewSessionAsync();

            // The new Set-Cookie, with the same name and path, replaces the old value in the
            // container.
            Assert.NotEqual(oldSession, SessionCookie());
            Assert.Equal(HttpStatusCode.OK, await AuthCheckAsync());
        }

        [Fact]
        public async Task EnsureAuthenticated_AfterServerDroppedSession_LogsInAgain()
        {
            var service = CreateService();
            await service.AuthenticateAsync();
            _server.DropSessions();
            // Confirms the session is dead first, so the last assert proves
            // EnsureAuthenticatedAsync logged in again rather than finding a valid session.
            Assert.Equal(HttpStatusCode.Unauthorized, await AuthCheckAsync());

            await service.EnsureAuthenticatedAsync();

            Assert.Equal(HttpStatusCode.OK, await AuthCheckAsync());
        }
    }
}
