// Stand-in for the outside HTTP servers that BotPane talks to, on loopback only:
//   POST /licence/{activate|validate|deactivate}  the licence server; it always refuses.
//   POST /chat/completions                       an OpenAI-style chat endpoint; 401 without a bearer
//                                                key, otherwise a reply computed from the request.
//   GET  /feed/{file}                            the update feed: the files of the --feed folder.
// Start: dotnet run --project stubs/StandInServer -- --urls http://127.0.0.1:5080 --feed <folder>
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.MapPost("/licence/{action}", (string action) =>
    Results.Json(new { error = $"The stand-in licence server refuses every {action} request." }, statusCode: StatusCodes.Status403Forbidden));

app.MapPost("/chat/completions", async (HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length <= "Bearer ".Length)
    {
        return Results.Json(new { error = new { message = "No API key was sent. Give a bearer key." } }, statusCode: StatusCodes.Status401Unauthorized);
    }

    var body = await JsonNode.ParseAsync(request.Body);
    var prompt = body?["messages"]?.AsArray().LastOrDefault(message => (string?)message?["role"] == "user")?["content"]?.ToString();
    if (string.IsNullOrWhiteSpace(prompt))
    {
        return Results.Json(new { error = new { message = "The request has no user message." } }, statusCode: StatusCodes.Status400BadRequest);
    }

    var words = prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    var reply = $"{body?["model"]} heard {words.Length} words; the last is \"{words[^1].Trim('.', '!', '?')}\".";
    return Results.Json(new { choices = new[] { new { index = 0, message = new { role = "assistant", content = reply } } } });
});

if (builder.Configuration["feed"] is { Length: > 0 } feed)
{
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(feed)),
        RequestPath = "/feed",
        ServeUnknownFileTypes = true
    });
}

app.Run();
