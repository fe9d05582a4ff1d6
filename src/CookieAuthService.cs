using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace QuadeTec
{
    /// <summary>
    /// Session login against the company server. The session lives in the cookie that the server
    /// sets on /auth/login; the "DownloaderClient" handler holds the same CookieContainer, so every
    /// later request of that client carries it.
    /// </summary>
    public class CookieAuthService
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly CookieContainer _cookieContainer;
        private readonly string _username;
        private readonly string _password;
        private readonly string _baseUrl;

        public CookieAuthService(IHttpClientFactory httpClientFactory, CookieContainer cookieContainer, string username, string password, string baseUrl)
        {
            _httpClientFactory = httpClientFactory;
            _cookieContainer = cookieContainer;
            _username = username;
            _password = password;
            _baseUrl = baseUrl;
        }

        public async Task AuthenticateAsync()
        {
            var client = _httpClientFactory.CreateClient("DownloaderClient");
            using (var response = await client.PostAsJsonAsync($"{_baseUrl}/auth/login", new { username = _username, password = _password }))
            {
                response.EnsureSuccessStatusCode();
            }

            // A success without a session cookie would leave every later request unauthenticated.
            if (_cookieContainer.GetCookies(new Uri(_baseUrl)).Count == 0)
            {
                throw new HttpRequestException("Servidor nao retornou o cookie de sessao.");
            }
        }

        /// <summary>
        /// Logs in again with the kept credentials, which gives a fresh session cookie.
        /// </summary>
        public Task RenewSessionAsync() => AuthenticateAsync();

        /// <summary>
        /// Logs in again only when /auth/check says the session is no longer valid.
        /// </summary>
        public async Task EnsureAuthenticatedAsync()
        {
            var client = _httpClientFactory.CreateClient("DownloaderClient");
            using (var response = await client.GetAsync($"{_baseUrl}/auth/check"))
            {
                if (response.IsSuccessStatusCode) return;
            }
            await AuthenticateAsync();
        }
    }
}
