// NpuServer: stand-in for the company's print server: Web API, SignalR hub and file host;
// for local runs and tests only.
//
// Run from the repository root:
//   dotnet build stubs/NpuServer
//   dotnet stubs/NpuServer/bin/Debug/net10.0/NpuServer.dll --urls http://127.0.0.1:5080 --files stubs/NpuServer/files
//
// Every call is recorded in memory; GET /stub/calls lists them in order.
// POST /stub/send/{method} pushes its body (a string) to all hub clients.

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

// appsettings.json is copied beside the dll, so the dll's folder is the content root.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddSignalR();
builder.Services.AddSingleton<Store>();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var app = builder.Build();

var store = app.Services.GetRequiredService<Store>();
string filesDir = FindFilesFolder(app.Configuration["files"]);
string logsDir = Path.Combine(Path.GetDirectoryName(filesDir)!, "submitted-logs");
Directory.CreateDirectory(filesDir);
string speedTest = Path.Combine(filesDir, "speedtest.bin");
if (!File.Exists(speedTest))
    File.WriteAllBytes(speedTest, RandomNumberGenerator.GetBytes(1024 * 1024));
app.Logger.LogInformation("Files folder: {Files}; submitted logs go to: {Logs}", filesDir, logsDir);

// The hub only accepts requests carrying a key issued by validate (negotiate and connect alike).
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/PrintUtilityHub")
        && !store.IsKey(ctx.Request.Headers["AuthenticationToken"].ToString()))
    {
        store.Record("hub", "refused " + ctx.Request.Method + " " + ctx.Request.Path, "");
        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

// Downloads: any file under the files folder, always as application/octet-stream.
app.Use(async (ctx, next) =>
{
    await next();
    if (ctx.Request.Path.StartsWithSegments("/files/prnfiles"))
    {
        int status = ctx.Response.HasStarted ? ctx.Response.StatusCode : StatusCodes.Status404NotFound;
        store.Record("file", ctx.Request.Method + " " + ctx.Request.Path, status.ToString());
    }
});
var noTypes = new FileExtensionContentTypeProvider();
noTypes.Mappings.Clear();
app.UseStaticFiles(new StaticFileOptions
{
    RequestPath = "/files/prnfiles",
    FileProvider = new PhysicalFileProvider(filesDir),
    ContentTypeProvider = noTypes,
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream"
});

app.Map("/api/npu/{method}", async (string method, HttpContext ctx) =>
{
    string name = ctx.Request.Method + " " + ctx.Request.Path;
    bool isPost = HttpMethods.IsPost(ctx.Request.Method);
    if (isPost && method.Equals("submitLog", StringComparison.OrdinalIgnoreCase))
        return await SubmitLog(ctx.Request, name);

    string body = await ReadText(ctx.Request);
    JsonObject? json = Json.Object(body);
    switch (isPost ? method.ToLowerInvariant() : "")
    {
        case "validate":
            JsonObject result = Validate(json, ctx.Request);
            if (json != null && json["HashedPassword"] != null)
                json["HashedPassword"] = "";
            store.Record("api", name, json != null ? Json.Text(json) : body);
            return Results.Content(Json.Text(result), "application/json");
        case "updatejobstatus":
            store.Record("api", name, body);
            if (json == null) return Results.BadRequest("body is not a JSON object");
            store.SetStatus(json);
            return Results.Text("1");
        case "changeprinter":
            store.Record("api", name, body);
            if (json == null) return Results.BadRequest("body is not a JSON object");
            store.SetPrinter(json["PUMLogIDs"]?.ToString(), json["PrinterName"]?.ToString());
            return Results.Text("1");
        case "deletejobs":
            store.Record("api", name, body);
            if (json == null) return Results.BadRequest("body is not a JSON object");
            store.DeleteJobs(json["PUMLogIDs"]?.ToString());
            return Results.Text("1");
        case "updateuserprinters":
            store.Record("api", name, body);
            return Results.Text("1");
        case "searchjobs":
            store.Record("api", name, body);
            if (json == null) return Results.BadRequest("body is not a JSON object");
            string jobs = store.SearchJobs(Json.Int(json, "UserID") ?? 0, Json.Int(json, "Date") ?? 0, json["search"]?.ToString());
            return Results.Content(jobs, "application/json");
        default:
            store.Record("api", name, body);
            return Results.NotFound();
    }
});

app.MapHub<PrintUtilityHub>("/PrintUtilityHub");

app.MapPost("/stub/send/{method}", async (string method, HttpRequest request, IHubContext<PrintUtilityHub> hub) =>
{
    string body = await ReadText(request);
    store.Record("send", method, body);
    if (method.Equals("PrintLogResponse", StringComparison.OrdinalIgnoreCase) && Json.Object(body) is { } job)
        store.AddJob(job);
    await hub.Clients.All.SendAsync(method, body);
    return Results.Text(store.ConnectedCount.ToString());
});
app.MapGet("/stub/calls", () => store.Calls());

app.Run();

JsonObject Validate(JsonObject? request, HttpRequest http)
{
    var config = app.Configuration;
    string userName = request?["UserName"]?.ToString() ?? "";
    string hash = request?["HashedPassword"]?.ToString() ?? "";
    var user = config.GetSection("Users").GetChildren()
        .FirstOrDefault(u => string.Equals(u["Name"], userName, StringComparison.OrdinalIgnoreCase));
    if (user == null || hash != Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(user["Password"] ?? ""))))
        return new JsonObject { ["inUserID"] = 0 };

    string ownBase = http.Scheme + "://" + http.Host;
    string fileUrl = ownBase + "/files/prnfiles/";
    string latest = config["LatestVersion"] ?? "0.0.0.0";
    bool isNewer = Version.TryParse(request?["Version"]?.ToString(), out var sent)
                   && Version.TryParse(latest, out var latestVersion) && sent < latestVersion;
    return new JsonObject
    {
        ["inUserID"] = user.GetValue<int>("UserID"),
        ["tiUserType"] = user.GetValue<byte>("UserType"),
        ["stApplicationURL"] = fileUrl,
        ["stFileDomainURL"] = fileUrl,
        ["stSignalRURL"] = ownBase + "/",
        ["stHeaderKey"] = store.IssueKey(),
        ["flgIsNewVersionAvailable"] = isNewer,
        ["stNewVersionDownloadLink"] = isNewer ? fileUrl + config["UpdateFile"] : null,
        ["stVersion"] = isNewer ? latest : null,
        ["stSMTPServer"] = config["SmtpServer"],
        ["inSMTPPort"] = config.GetValue<int>("SmtpPort"),
        ["stSMTPUser"] = config["SmtpUser"],
        ["stSMTPPassword"] = config["SmtpPassword"],
        ["stErrorEmailID"] = config["ErrorEmailID"]
    };
}

async Task<IResult> SubmitLog(HttpRequest request, string name)
{
    if (!request.HasFormContentType)
    {
        store.Record("api", name, await ReadText(request));
        return Results.BadRequest("expected multipart/form-data");
    }
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    string? savedName = null;
    if (file != null)
    {
        Directory.CreateDirectory(logsDir);
        string original = Path.GetFileName(file.FileName.Replace('\\', '/'));
        savedName = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "_"
                    + (original.Length > 0 ? original : "log.zip");
        await using var target = File.Create(Path.Combine(logsDir, savedName));
        await file.CopyToAsync(target);
    }
    var record = new JsonObject
    {
        ["messageBody"] = form["messageBody"].ToString(),
        ["username"] = form["username"].ToString(),
        ["machineName"] = form["machineName"].ToString(),
        ["file"] = savedName,
        ["size"] = file?.Length ?? 0
    };
    store.Record("api", name, Json.Text(record));
    return Results.Ok();
}

static async Task<string> ReadText(HttpRequest request)
{
    using var reader = new StreamReader(request.Body, Encoding.UTF8);
    return await reader.ReadToEndAsync();
}

// --files is taken relative to the current directory; without it, the files folder
// beside NpuServer.csproj (found by walking up from the dll) is used.
static string FindFilesFolder(string? given)
{
    if (!string.IsNullOrWhiteSpace(given))
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(given));
    for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
    {
        if (File.Exists(Path.Combine(dir.FullName, "NpuServer.csproj")))
            return Path.Combine(dir.FullName, "files");
    }
    return Path.Combine(AppContext.BaseDirectory, "files");
}

record Call(string Kind, string Name, string Body, DateTimeOffset At);

static class Json
{
    static readonly JsonNodeOptions Options = new() { PropertyNameCaseInsensitive = true };
    static readonly JsonSerializerOptions Output = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static JsonNode? Parse(string text)
    {
        try { return JsonNode.Parse(text, Options); }
        catch (JsonException) { return null; }
    }

    // Written without escaping '+', '<', '&' and the like (JSON stays valid; the client is not a browser).
    public static string Text(JsonNode node) => node.ToJsonString(Output);

    public static JsonObject? Object(string text) => Parse(text) as JsonObject;

    // Accepts a JSON number or a string holding one.
    public static int? Int(JsonObject json, string name)
    {
        if (json[name] is not JsonValue value) return null;
        if (value.TryGetValue(out int number)) return number;
        return int.TryParse(value.ToString(), out number) ? number : null;
    }
}

// Everything the stub remembers: the call list, issued hub keys and jobs.
class Store
{
    readonly object gate = new();
    readonly List<Call> calls = new();
    readonly HashSet<string> keys = new();
    readonly HashSet<string> connections = new();
    readonly SortedDictionary<int, JsonObject> jobs = new();

    public void Record(string kind, string name, string body)
    {
        lock (gate) calls.Add(new Call(kind, name, body, DateTimeOffset.Now));
    }

    public Call[] Calls() { lock (gate) return calls.ToArray(); }

    public string IssueKey()
    {
        string key = Guid.NewGuid().ToString();
        lock (gate) keys.Add(key);
        return key;
    }

    public bool IsKey(string key) { lock (gate) return keys.Contains(key); }

    public void Connected(string id, bool isConnected)
    {
        lock (gate) { if (isConnected) connections.Add(id); else connections.Remove(id); }
    }

    public int ConnectedCount { get { lock (gate) return connections.Count; } }

    public void AddJob(JsonObject job)
    {
        if (Json.Int(job, "PUMLogID") is int id)
            lock (gate) jobs[id] = job;
    }

    // Body is a JobPrintMessage: its "PUMLogId" matches the job's "PUMLogID" (names ignore case).
    public void SetStatus(JsonObject message)
    {
        if (Json.Int(message, "PUMLogId") is not int id) return;
        lock (gate)
        {
            if (!jobs.TryGetValue(id, out var job)) return;
            job["Status"] = message["Status"]?.DeepClone();
            job["stStatus"] = message["stStatus"]?.DeepClone();
        }
    }

    public void SetPrinter(string? ids, string? printerName)
    {
        lock (gate)
            foreach (int id in ParseIds(ids))
                if (jobs.TryGetValue(id, out var job))
                    job["PrinterName"] = printerName;
    }

    public void DeleteJobs(string? ids)
    {
        lock (gate)
            foreach (int id in ParseIds(ids))
                jobs.Remove(id);
    }

    public string SearchJobs(int userId, int date, string? search)
    {
        lock (gate)
        {
            var found = jobs.Where(pair => Json.Int(pair.Value, "UserID") == userId
                                           && DateOf(pair.Value) == date
                                           && (string.IsNullOrEmpty(search)
                                               || pair.Key.ToString().Contains(search)
                                               || (pair.Value["PrnFileName"]?.ToString() ?? "")
                                                   .Contains(search, StringComparison.OrdinalIgnoreCase)))
                            .Select(pair => pair.Value.DeepClone());
            return Json.Text(new JsonArray(found.ToArray()));
        }
    }

    // SubmittedOn as yyyyMMdd, taking the date as written (no time zone shift).
    static int DateOf(JsonObject job)
    {
        string? text = job["SubmittedOn"]?.ToString();
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var at))
            return 0;
        return at.Year * 10000 + at.Month * 100 + at.Day;
    }

    static IEnumerable<int> ParseIds(string? ids) =>
        (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                   .Select(part => int.TryParse(part, out int id) ? id : -1)
                   .Where(id => id >= 0);
}

class PrintUtilityHub(Store store) : Hub
{
    public override Task OnConnectedAsync()
    {
        var headers = Context.GetHttpContext()?.Request.Headers;
        store.Connected(Context.ConnectionId, true);
        store.Record("hub", "connected", Json.Text(new JsonObject
        {
            ["ConnectionId"] = Context.ConnectionId,
            ["UserID"] = headers?["UserID"].ToString(),
            ["MachineName"] = headers?["MachineName"].ToString()
        }));
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        store.Connected(Context.ConnectionId, false);
        store.Record("hub", "disconnected", Json.Text(new JsonObject
        {
            ["ConnectionId"] = Context.ConnectionId,
            ["Error"] = exception?.Message
        }));
        return base.OnDisconnectedAsync(exception);
    }

    public string CheckIFNPUConnected(string json)
    {
        store.Record("hub", "CheckIFNPUConnected", json);
        return "online";
    }

    public void UpdateJobStatus(string json)
    {
        store.Record("hub", "UpdateJobStatus", json);
        if (Json.Object(json) is { } message)
            store.SetStatus(message);
    }
}
