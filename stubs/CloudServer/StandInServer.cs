// Stand-in for the Cylania cloud backend: every HTTP/WebSocket endpoint the app calls, on one local server.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cylania.Stubs.CloudServer;

public static class StandInServer
{
    private static readonly Dictionary<string, string> FullCodes = new() { ["en"] = "en_GB", ["de"] = "de_DE", ["fr"] = "fr_FR", ["es"] = "es_ES", ["ar"] = "ar_SA" };
    private static readonly HttpClient PageClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();

        var data = Path.Combine(AppContext.BaseDirectory, "Data");
        var translator = new Translator(Path.Combine(data, "dictionaries"));
        var speech = new Speech();
        var files = new ConcurrentDictionary<string, byte[]>();
        var pages = new ConcurrentDictionary<string, string>();
        var analytics = new List<JsonElement>();

        var api = app.MapGroup("v2/api/v3");
        api.MapPost("translate", (HttpRequest request, TranslateRequest body) =>
        {
            var auth = request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth[7..].Trim().Length == 0)
                return Results.Json(new { err = "Missing bearer token.", result = (string?)null }, statusCode: 401);
            try
            {
                var text = body.Data ?? "";
                return Results.Json(new { err = (string?)null, result = translator.Resolve(Translator.BaseCode(body.From), Translator.BaseCode(body.To), text)(text) });
            }
            catch (NotSupportedException ex)
            {
                return Results.Json(new { err = ex.Message, result = (string?)null });
            }
        });
        api.MapGet("getLanguages", () => Results.Json(new
        {
            result = translator.Languages.Select(code => new
            {
                full_code = FullCodes.GetValueOrDefault(code, $"{code}_{code.ToUpperInvariant()}"),
                modes = new[]
                {
                    new { name = "Speech synthesis", value = speech.CanSpeak(code) },
                    new { name = "Speech recognition", value = speech.CanRecognize(code) },
                },
            }),
        }));
        api.MapGet("textToSpeech", async (string? lang, string? text, double? rate, CancellationToken ct) =>
        {
            var code = Translator.BaseCode(lang ?? "en_GB");
            if (!speech.CanSpeak(code))
                return Error($"Speech synthesis is not supported for {lang}.", 400);
            if (string.IsNullOrWhiteSpace(text))
                return Error("No text to speak.", 400);
            return Results.File(await speech.SpeakAsync(code, text, rate ?? 1, ct), "audio/wav");
        });
        api.MapPost("speechToText", async (HttpRequest request, CancellationToken ct) =>
        {
            if (!request.HasFormContentType)
                return Error("A multipart form is required.", 400);
            var form = await request.ReadFormAsync(ct);
            var code = Translator.BaseCode(form["lang"].ToString());
            if (!speech.CanRecognize(code))
                return Error($"Speech recognition is not supported for {form["lang"]}.", 400);
            if (form.Files["file"] is not { } file)
                return Error("No audio file.", 400);
            using var audio = new MemoryStream();
            await file.CopyToAsync(audio, ct);
            try
            {
                return Results.Json(new { result = await speech.RecognizeAsync(code, audio.ToArray(), ct) });
            }
            catch (InvalidDataException ex)
            {
                return Error(ex.Message, 400);
            }
        });

        app.Map("translateDocument", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var ct = context.RequestAborted;
            if (await ReceiveTextAsync(socket, ct) is not { } message)
                return;
            object reply;
            try
            {
                using var json = JsonDocument.Parse(message);
                var root = json.RootElement;
                var extension = (root.GetProperty("extension").GetString() ?? "").TrimStart('.').ToLowerInvariant();
                var bytes = Convert.FromBase64String(root.GetProperty("image").GetString() ?? "");
                await SendAsync(socket, new { type = "progressLog", result = new { data = 50 } }, ct);
                var output = translator.TranslateDocument(bytes, extension,
                    Translator.BaseCode(root.GetProperty("from").GetString()), Translator.BaseCode(root.GetProperty("to").GetString()));
                var name = $"{Guid.NewGuid():N}.{extension}";
                files[name] = output;
                reply = new { type = "finalResponse", result = $"/files/{name}" };
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                reply = new { err = ex.Message };
            }
            await SendAsync(socket, reply, ct);
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", ct); }
            catch (WebSocketException) { } // the client may already have gone
        });
        app.MapGet("cylaniaParseDocumentStatic/files/{name}", (string name) =>
            files.TryGetValue(name, out var bytes) ? Results.File(bytes, "application/octet-stream", name) : Results.NotFound());

        app.MapPost("translateWebpageAPI/", async (HttpRequest request, WebPageRequest body, CancellationToken ct) =>
        {
            string html;
            try
            {
                html = await PageClient.GetStringAsync(body.Url, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                return Error($"Could not fetch {body.Url}: {ex.Message}", 502);
            }
            try
            {
                var id = Guid.NewGuid().ToString("N");
                var copy = translator.Resolve(Translator.BaseCode(body.From), Translator.BaseCode(body.To), html)(html);
                // Served from here, the copy's relative links and resources still resolve against the original site; a link opens as a new page to translate.
                var head = Regex.Match(copy, "<head\\b[^>]*>", RegexOptions.IgnoreCase);
                pages[id] = copy.Insert(head.Success ? head.Index + head.Length : 0, $"<base href=\"{WebUtility.HtmlEncode(body.Url)}\" target=\"_blank\">");
                return Results.Json(new { result = $"{Root(request)}translatedPage/{id}" });
            }
            catch (NotSupportedException ex)
            {
                return Error(ex.Message, 400);
            }
        });
        app.MapGet("translatedPage/{id}", (string id) =>
            pages.TryGetValue(id, out var html) ? Results.Content(html, "text/html; charset=utf-8") : Results.NotFound());

        var models = app.MapGroup("v2/static");
        models.MapGet("catalog.json", () => Results.Json(translator.ModelLanguages.Select(code =>
        {
            var (zip, installed) = translator.BuildModel(code);
            return new
            {
                id = code,
                languageCode = code,
                displayName = Translator.DisplayName(code),
                version = "1",
                downloadSizeBytes = zip.LongLength,
                installedSizeBytes = installed,
                downloadRelativePath = $"models/{code}.zip",
            };
        })));
        models.MapGet("models/{code}.zip", (string code) =>
            translator.ModelLanguages.Contains(code) ? Results.File(translator.BuildModel(code).Zip, "application/zip", $"{code}.zip") : Results.NotFound());

        async Task<IResult> Record(HttpRequest request)
        {
            try
            {
                var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
                lock (analytics)
                    analytics.Add(JsonSerializer.SerializeToElement(new { path = request.Path.Value, body }));
                return Results.Json(new { status = 1 });
            }
            catch (JsonException ex)
            {
                return Error(ex.Message, 400);
            }
        }
        app.MapPost("posthog/batch/", Record);
        app.MapPost("alias", Record);
        app.MapGet("test/analytics", () =>
        {
            lock (analytics)
                return Results.Json(analytics.ToList());
        });

        app.MapGet("api/app/config", (HttpRequest request, string? appKey) =>
        {
            if (string.IsNullOrWhiteSpace(appKey))
                return Error("appKey is required.", 400);
            var text = File.ReadAllText(Path.Combine(data, "remote-config.json")).Replace("{root}", Root(request));
            return Results.Json(JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }));
        });

        Accounts.Map(app, new Accounts());
        return app;
    }

    private static string Root(HttpRequest request) => $"{request.Scheme}://{request.Host}/";

    private static IResult Error(string message, int status) => Results.Json(new { err = message }, statusCode: status);

    private static async Task<string?> ReceiveTextAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    private static Task SendAsync(WebSocket socket, object message, CancellationToken ct)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, ct);

    private sealed record TranslateRequest(string? From, string? To, string? Data);

    private sealed record WebPageRequest(string? Url, string? From, string? To);
}
