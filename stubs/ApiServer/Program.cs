// STAND-IN for the hosted CCTV Tracker service, for local runs and tests: it answers the API that
// src/ApiClient.cs calls, with the service's rules, keeping its data in memory, seeded from
// accounts.json. Status events and heartbeats are recorded and printed as the service would record them.
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")), json)!;
var nextId = 1;
foreach (var d in accounts.SelectMany(a => a.Devices)) d.Id = nextId++;
var sessions = new Dictionary<string, Session>();
var records = new List<string>();
var gate = new object();

IResult Fail(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);
IResult? Expired(Account a) => DateTime.Parse(a.Plan.ExpiresAt) < DateTime.Today ? Fail(402, "plan_expired", $"Your plan expired on {a.Plan.ExpiresAt}.") : null;
object Answer(Session s) => new { token = s.Token, customer = new { company = s.Account.Company }, site = s.Account.Sites.Count > 1 ? s.Site : null, plan = s.Account.Plan, settings = s.Account.Settings };
Session Me(HttpContext c) => (Session)c.Items["session"]!;
void Record(string line) { lock (gate) records.Add(line); Console.WriteLine(line); }

app.MapPost("/api/login", (LoginBody b) =>
{
    var a = accounts.FirstOrDefault(x => x.Email.Equals(b.Email?.Trim(), StringComparison.OrdinalIgnoreCase) && x.Password == b.Password);
    if (a == null) return Fail(401, "wrong_login", "Wrong email or password.");
    if (Expired(a) is { } expired) return expired;
    var site = b.SiteId is { } id ? a.Sites.FirstOrDefault(s => s.Id == id) : a.Sites.Count == 1 ? a.Sites[0] : null;
    if (site == null) return Results.Json(new { code = "site_required", message = "Choose the site this computer monitors.", sites = a.Sites }, statusCode: 409);
    var session = new Session(Guid.NewGuid().ToString("N"), a, site);
    lock (gate) sessions[session.Token] = session;
    return Results.Json(Answer(session));
});

// Every other call needs a live token, and the plan is checked again on each.
var api = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
{
    var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
    Session? s;
    lock (gate) sessions.TryGetValue(auth.StartsWith("Bearer ") ? auth[7..] : "", out s);
    if (s == null) return Fail(401, "unauthorized", "Your session has ended. Please sign in again.");
    if (Expired(s.Account) is { } expired) return expired;
    ctx.HttpContext.Items["session"] = s;
    return await next(ctx);
});

api.MapGet("/session", (HttpContext c) => Results.Json(Answer(Me(c))));

api.MapPost("/logout", (HttpContext c) =>
{
    lock (gate) sessions.Remove(Me(c).Token);
    return Results.NoContent();
});

api.MapGet("/devices", (HttpContext c) =>
{
    var s = Me(c);
    lock (gate) return Results.Json(new { devices = s.Account.Devices.Where(d => d.SiteId == s.Site.Id).ToList() });
});

api.MapPost("/devices/bulk", (HttpContext c, BulkBody b) =>
{
    var s = Me(c);
    int added = 0, skipped = 0;
    var errors = new List<object>();
    lock (gate)
        for (var i = 0; i < b.Rows.Count; i++)
        {
            var r = b.Rows[i];
            var ip = r.Ip?.Trim() ?? "";
            string? error = null;
            if (ip == "") error = "The IP address is empty.";
            else if (!IsHost(ip)) error = $"\"{ip}\" is not an IPv4 address or host name.";
            else if (s.Account.Devices.Any(d => d.SiteId == s.Site.Id && d.Ip.Equals(ip, StringComparison.OrdinalIgnoreCase)))
            {
                skipped++;
                error = $"Already in the list: {ip}.";
            }
            else if (s.Account.Devices.Count >= s.Account.Plan.MaxIps) error = $"Your plan allows up to {s.Account.Plan.MaxIps} IPs.";
            if (error != null) { errors.Add(new { line = i + 1, message = error }); continue; }
            s.Account.Devices.Add(new Device
            {
                Id = nextId++, SiteId = s.Site.Id, Ip = ip, Name = string.IsNullOrWhiteSpace(r.Name) ? ip : r.Name.Trim(),
                Site = r.Site, Notes = r.Notes, CheckType = "ping",
            });
            added++;
        }
    return Results.Json(new { added, skipped, errors });
});

api.MapPut("/devices/{id:int}", (HttpContext c, int id, Device d) =>
{
    var s = Me(c);
    lock (gate)
    {
        var i = s.Account.Devices.FindIndex(x => x.Id == id && x.SiteId == s.Site.Id);
        if (i < 0) return Fail(404, "not_found", "That IP is not in this site's list.");
        d.Id = id;
        d.SiteId = s.Site.Id;
        s.Account.Devices[i] = d;
    }
    return Results.NoContent();
});

api.MapDelete("/devices/{id:int}", (HttpContext c, int id) =>
{
    var s = Me(c);
    lock (gate)
        if (s.Account.Devices.RemoveAll(x => x.Id == id && x.SiteId == s.Site.Id) == 0)
            return Fail(404, "not_found", "That IP is not in this site's list.");
    return Results.NoContent();
});

api.MapPost("/status", (HttpContext c, StatusBody b) =>
{
    var s = Me(c);
    foreach (var e in b.Events)
        Record($"status    {s.Account.Company} / {s.Site.Name}: device {e.DeviceId} {e.Status}" + (e.LatencyMs is { } ms ? $" ({ms} ms)" : "") + $" at {e.At}");
    return Results.NoContent();
});

api.MapPost("/heartbeat", (HttpContext c, HeartbeatBody b) =>
{
    var s = Me(c);
    var where = $"{s.Account.Company} / {s.Site.Name}";
    Record($"heartbeat {where}: {b.Up} up, {b.Down} down");
    if (b.Down > 0) Record($"ALERT     {where}: {b.Down} camera(s) still offline");
    if (b.Reason != null) Record($"stopped   {where}: monitoring stopped ({b.Reason})");
    return Results.NoContent();
});

app.Run();

static bool IsHost(string ip)
{
    var parts = ip.Split('.');
    return parts.All(p => p.Length > 0 && p.All(char.IsDigit))
        ? parts.Length == 4 && parts.All(p => byte.TryParse(p, out _))
        : Uri.CheckHostName(ip) == UriHostNameType.Dns;
}

record Site(int Id, string Name);
record Plan(string Name, int MaxIps, string ExpiresAt);
record Account(string Email, string Password, string Company, List<Site> Sites, Plan Plan, JsonElement Settings, List<Device> Devices);
record Session(string Token, Account Account, Site Site);
record LoginBody(string? Email, string? Password, int? SiteId);
record Row(string? Ip, string? Name, string? Site, string? Notes);
record BulkBody(List<Row> Rows);
record StatusEvent(int DeviceId, string Status, long? LatencyMs, string At);
record StatusBody(List<StatusEvent> Events);
record HeartbeatBody(int Up, int Down, string? Reason);

class Device
{
    public int Id { get; set; }
    public int SiteId { get; set; }
    public string Name { get; set; } = "";
    public string Ip { get; set; } = "";
    public string? Site { get; set; }
    public string? Notes { get; set; }
    public int MonitorEnabled { get; set; } = 1;
    public string CheckType { get; set; } = "ping";
    public int? CheckPort { get; set; }
}
