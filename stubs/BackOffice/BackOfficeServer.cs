// Stand-in for the company's back-office API, written from the DrariTro app's calls.
// Users, routes and settings come from JSON files in the data folder (--data <folder> or
// config key Data; default <content root>/Data); posted data is stored under <data>/received/.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace BackOffice;

public static class BackOfficeServer
{
    const int ExpiresIn = 1209600; // 14 days
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    record User(string UserName, string Password);
    record ImageLink(int DocumentId, string? ImagePath);

    /// <summary>The data folder the app uses (absolute path).</summary>
    public static string DataFolder(WebApplication app) => app.Configuration["Data"]!;

    /// <summary>Builds the app with all endpoints mapped; args as for WebApplication.CreateBuilder
    /// (--urls, --data, ...). Call Run() or StartAsync(); after StartAsync app.Urls holds the bound URLs.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var root = builder.Environment.ContentRootPath;
        var data = builder.Configuration["Data"]
            ?? new[] { Path.Combine(root, "Data"), Path.Combine(AppContext.BaseDirectory, "../../../Data") }
                .FirstOrDefault(d => File.Exists(Path.Combine(d, "users.json"))) ?? Path.Combine(root, "Data");
        data = Path.GetFullPath(data, root);
        builder.Configuration["Data"] = data;
        var app = builder.Build();

        var tokens = new ConcurrentDictionary<string, DateTime>();
        var counter = 0;
        T Read<T>(string file) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(data, file)), Web)!;
        string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine([data, "received", .. parts])).FullName;
        Task Save(string name, string text) => File.WriteAllTextAsync(Path.Combine(Dir(),
            $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref counter):D4}.json"), text);
        static async Task<string> Body(HttpRequest r) => await new StreamReader(r.Body).ReadToEndAsync();

        // Every /api call needs a bearer token this process issued and that has not expired.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/api"))
            {
                var auth = ctx.Request.Headers.Authorization.ToString();
                if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                    || !tokens.TryGetValue(auth[7..].Trim(), out var expiry) || expiry < DateTime.UtcNow)
                {
                    ctx.Response.StatusCode = 401;
                    return;
                }
            }
            await next();
        });

        // An OAuth password grant: the credentials come as a form, as application/x-www-form-urlencoded.
        app.MapPost("/token", async (HttpRequest r) =>
        {
            var form = r.HasFormContentType ? await r.ReadFormAsync() : FormCollection.Empty;
            var ok = form["grant_type"] == "password" && Read<List<User>>("users.json").Any(u =>
                string.Equals(u.UserName, form["username"], StringComparison.OrdinalIgnoreCase) && u.Password == form["password"]);
            if (!ok)
                return Results.BadRequest(new { error = "invalid_grant", error_description = "The user name or password is incorrect." });
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            tokens[token] = DateTime.UtcNow.AddSeconds(ExpiresIn);
            return Results.Json(new { access_token = token, token_type = "bearer", expires_in = ExpiresIn });
        });

        // All order groups; the app itself keeps the groups whose AppEmailAddress is the user.
        app.MapGet("/api/values/1", () => Results.Text(File.ReadAllText(Path.Combine(data, "routes.json")), "application/json"));
        app.MapGet("/api/settings", () => Results.Text(File.ReadAllText(Path.Combine(data, "settings.json")), "application/json"));

        foreach (var (path, name) in new[] { ("/api/values/1", "values"), ("/api/gps", "gps"),
            ("/api/TemperatureLogging", "TemperatureLogging"), ("/api/DeviceLog", "DeviceLog"), ("/api/LoggerOutput", "LoggerOutput") })
            app.MapPost(path, async (HttpRequest r) => { await Save(name, await Body(r)); return Results.Ok(); });

        // Multipart field pODImageFiles; the app quotes name and filename, so quotes are stripped.
        app.MapPost("/api/PODImageUpload", async (HttpRequest r) =>
        {
            IFormCollection form;
            try { form = await r.ReadFormAsync(); }
            catch (Exception e) when (e is InvalidOperationException or IOException or InvalidDataException) { return Results.Text("Expected multipart/form-data: " + e.Message, statusCode: 400); }
            var saved = new List<string>();
            foreach (var file in form.Files)
            {
                var fileName = file.FileName.Trim('"', '\\', ' ');
                fileName = fileName[(fileName.LastIndexOfAny(['/', '\\']) + 1)..];
                if (fileName.Length == 0) continue;
                await using var stream = File.Create(Path.Combine(Dir("images"), fileName));
                await file.CopyToAsync(stream);
                saved.Add(fileName);
            }
            return Results.Ok(saved);
        });

        // Links uploaded images to documents: 400 naming the first file that was not uploaded.
        app.MapPost("/api/PODImageProcess", async (HttpRequest r) =>
        {
            var text = await Body(r);
            List<ImageLink>? links;
            try { links = JsonSerializer.Deserialize<List<ImageLink>>(text, Web); }
            catch (JsonException) { links = null; }
            if (links is null || links.Count == 0)
                return Results.Text("Expected [{ \"DocumentId\": 1, \"ImagePath\": \"file.jpg\" }]", statusCode: 400);
            var missing = links.Select(l => Path.GetFileName(l.ImagePath ?? ""))
                .FirstOrDefault(n => n.Length == 0 || !File.Exists(Path.Combine(data, "received", "images", n)));
            if (missing is not null)
                return Results.Text($"Image not uploaded: '{missing}'", statusCode: 400);
            await Save("PODImageProcess", JsonSerializer.Serialize(links));
            return Results.Ok();
        });

        return app;
    }
}
