// Stand-in for the signage server: it answers a device's screen by its token (screens.json) and
// serves media/{file} to a known token.
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
var screens = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "screens.json")))!.AsObject();

app.MapGet("/api/screens/token/{token}", (string token) =>
    screens[token] is { } screen ? Results.Content(screen.ToJsonString(), "application/json") : Results.NotFound());

app.MapGet("/media/{file}", (string file, string? token) =>
{
    var path = Path.Combine(AppContext.BaseDirectory, "media", file);
    return token != null && screens.ContainsKey(token) && File.Exists(path)
        ? Results.File(path, "image/png") : Results.NotFound();
});

app.Run();
