// Stand-in for the EllefenGuard backend (not the real server): users, tokens and events live in memory,
// the license is always unpaid, and the update comes from the settings UPDATE_VERSION and UPDATE_FILE.
using System.Collections.Concurrent;

var app = WebApplication.CreateBuilder(args).Build();
var users = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var tokens = new ConcurrentDictionary<string, string>();
var events = new List<Event>();

object Session(string email)
{
    var token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
    tokens[token] = email;
    return new { token, email };
}

string? UserOf(HttpRequest req) =>
    req.Headers.Authorization.ToString() is var auth && auth.StartsWith("Bearer ")
    && tokens.TryGetValue(auth["Bearer ".Length..], out var email) ? email : null;

IResult ForUser(HttpRequest req, Func<string, object?> answer) =>
    UserOf(req) is { } email ? Results.Ok(answer(email)) : Results.Unauthorized();

Event[] EventsOf(string email)
{
    lock (events) return events.Where(e => e.Email == email).OrderByDescending(e => e.created_at).ToArray();
}

object Add(string email, string type, string message)
{
    var ev = new Event(email, type, message, DateTime.UtcNow);
    lock (events) events.Add(ev);
    return new { ev.type, ev.message, ev.created_at };
}

app.MapPost("/api/register", (Credentials c) =>
    users.TryAdd(c.email, c.password) ? Results.Ok(Session(c.email)) : Results.Conflict());

app.MapPost("/api/login", (Credentials c) =>
    users.TryGetValue(c.email, out var password) && password == c.password ? Results.Ok(Session(c.email)) : Results.Unauthorized());

app.MapGet("/api/me", (HttpRequest req) =>
    ForUser(req, email => new { email, license_type = (string?)null, license_expires = (string?)null }));

app.MapPost("/api/events", (HttpRequest req, NewEvent e) => ForUser(req, email => Add(email, e.type, e.message)));

app.MapGet("/api/events", (HttpRequest req) =>
    ForUser(req, email => EventsOf(email).Select(e => new { e.type, e.message, e.created_at })));

app.MapPost("/api/threats", (HttpRequest req, Threat t) =>
    ForUser(req, email => Add(email, "threat", $"{t.threat_name}: {t.file_path} ({t.action})")));

app.MapGet("/api/stats", (HttpRequest req) => ForUser(req, email =>
{
    var mine = EventsOf(email);
    return new
    {
        threats = mine.Count(e => e.type == "threat"),
        last_scan = mine.FirstOrDefault(e => e.type == "scan")?.created_at.ToString("o")
    };
}));

app.MapGet("/api/update", (HttpRequest req, IConfiguration cfg) =>
    cfg["UPDATE_VERSION"] is { } version && File.Exists(cfg["UPDATE_FILE"])
        ? Results.Ok(new { version, url = $"{req.Scheme}://{req.Host}/api/update/file" })
        : Results.NotFound());

app.MapGet("/api/update/file", (IConfiguration cfg) =>
    File.Exists(cfg["UPDATE_FILE"]) ? Results.File(Path.GetFullPath(cfg["UPDATE_FILE"]!), "application/octet-stream") : Results.NotFound());

app.Run();

record Credentials(string email, string password);
record NewEvent(string type, string message);
record Threat(string file_path, string threat_name, string action);
record Event(string Email, string type, string message, DateTime created_at);
