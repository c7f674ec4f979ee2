// Stand-in for the courts API server that the courts screen searches. It serves the court types
// and a search of courts (type filter, case-insensitive "contains" on the name, limit/offset
// paging, total count) from courts.json, and refuses any request without the bearer token it was
// started with (COURTS_API_TOKEN, as an environment variable or --COURTS_API_TOKEN=...).
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var token = builder.Configuration["COURTS_API_TOKEN"];
if (string.IsNullOrWhiteSpace(token))
    throw new InvalidOperationException("Задайте токен: переменная окружения COURTS_API_TOKEN или аргумент --COURTS_API_TOKEN=...");
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:5080");
var app = builder.Build();

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "courts.json")))!;
var types = data["courtTypes"]!.AsArray();
// Each court names its type by code; the answer carries the whole type with its КБК.
var courts = data["courts"]!.AsArray().Select(node =>
{
    var court = node!.DeepClone().AsObject();
    court["courtType"] = types.First(type => (string?)type!["code"] == (string?)node["courtType"])!.DeepClone();
    return court;
}).ToList();

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization.ToString() != "Bearer " + token)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapGet("/api/court-types", () => types);

app.MapPost("/api/courts/search", (SearchRequest request) =>
{
    var matches = courts
        .Where(court => request.CourtType is null || (string?)court["courtType"]!["code"] == request.CourtType)
        .Where(court => string.IsNullOrEmpty(request.Name?.Value)
            || ((string?)court["name"] ?? "").Contains(request.Name.Value, StringComparison.OrdinalIgnoreCase))
        .ToList();
    return new { items = matches.Skip(request.Offset).Take(request.Limit), total = matches.Count };
});

app.Run();

record SearchRequest(int Limit, int Offset, string? CourtType, NameMatch? Name);

record NameMatch(string Value, string Match);
