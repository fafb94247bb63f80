/*
 * Wraps the backend's HTTP API in static methods: the read calls go through ReadAsync and the
 * event and threat posts through PostAsync, and both go through SendAsync. SendAsync resolves the
 * path against BaseAddress, adds the shared Token as a Bearer header and serializes any body as
 * JSON. It turns any exception into a null response. ReadAsync then gives null on a failure status
 * or unreadable JSON, and PostAsync gives true only for a success status.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace BelriVia
{
    public static class Api
    {
        public record AuthResult(string token, string email);
        public record MeResult(string? license_type, string? license_expires);
        public record StatsResult(int threats, string? last_scan);
        public record EventItem(string type, string message);

        private static readonly HttpClient Http = new();

        public static string? Token { get; set; }

        public static Uri BaseAddress =>
            new(Environment.GetEnvironmentVariable("ELLEFENGUARD_API") ?? "http://localhost:5055/");

        public static Task<AuthResult?> LoginAsync(string email, string password) =>
            ReadAsync<AuthResult>(HttpMethod.Post, "api/login", new { email, password });

        public static Task<AuthResult?> RegisterAsync(string email, string password) =>
            ReadAsync<AuthResult>(HttpMethod.Post, "api/register", new { email, password });

        public static Task<MeResult?> MeAsync() => ReadAsync<MeResult>(HttpMethod.Get, "api/me");

        public static Task<StatsResult?> StatsAsync() => ReadAsync<StatsResult>(HttpMethod.Get, "api/stats");

        public static Task<EventItem[]?> EventsAsync() => ReadAsync<EventItem[]>(HttpMethod.Get, "api/events");

        public static Task<bool> AddEventAsync(string type, string message) =>
            PostAsync("api/events", new { type, message });

        public static Task<bool> ReportThreatAsync(ScanHit hit) =>
            PostAsync("api/threats", new { file_path = hit.FilePath, threat_name = hit.ThreatName, action = hit.Action });

        private static async Task<bool> PostAsync(string path, object body)
        {
            using var res = await SendAsync(HttpMethod.Post, path, body);
            return res?.IsSuccessStatusCode == true;
        }

        internal static async Task<T?> ReadAsync<T>(HttpMethod method, string path, object? body = null) where T : class
        {
            using var res = await SendAsync(method, path, body);
            if (res is not { IsSuccessStatusCode: true }) return null;
            try { return await res.Content.ReadFromJsonAsync<T>(); }
            catch { return null; }
        }

        internal static async Task<HttpResponseMessage?> SendAsync(HttpMethod method, string path, object? body = null,
            HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
        {
            try
            {
                using var req = new HttpRequestMessage(method, new Uri(BaseAddress, path));
                // An absolute path replaces BaseAddress entirely, and the token goes only to URIs
                // under BaseAddress, so a download URL on another host is requested without it.
                if (Token != null && BaseAddress.IsBaseOf(req.RequestUri!)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                if (body != null) req.Content = JsonContent.Create(body);
                return await Http.SendAsync(req, completion);
            }
            catch { return null; }
        }
    }
}
