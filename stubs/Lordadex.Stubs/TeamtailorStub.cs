// Part of the stand-in server (see StubServer): Teamtailor's two upload calls. POST /v1/files keeps
// the file in memory and hands back a transient URI; POST /v1/uploads links that file to a
// candidate. Both want "Authorization: Token token=<key>" and X-Api-Version.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Lordadex.Stubs;

public sealed class TeamtailorStub(string apiKey)
{
    public sealed record StoredUpload(string Id, string CandidateId, string FileName, byte[] Content);

    private readonly ConcurrentDictionary<string, byte[]> _files = new();
    private readonly ConcurrentDictionary<string, StoredUpload> _uploads = new();

    public IReadOnlyCollection<StoredUpload> Uploads => _uploads.Values.ToList();

    internal void Map(WebApplication app)
    {
        app.MapPost("/v1/files", async (HttpRequest request) =>
        {
            if (Refusal(request) is { } refused)
            {
                return refused;
            }

            var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
            if (file is null)
            {
                return StubServer.Error(422, "A file part named 'file' is required.");
            }

            using var content = new MemoryStream();
            await file.CopyToAsync(content);
            var id = Guid.NewGuid().ToString("N");
            _files[id] = content.ToArray();
            return Results.Json(new { uri = $"{Origin(request)}/transient/{id}" }, statusCode: 201);
        });

        app.MapPost("/v1/uploads", async (HttpRequest request) =>
        {
            if (Refusal(request) is { } refused)
            {
                return refused;
            }

            var data = (await JsonNode.ParseAsync(request.Body))?["data"];
            var transientUri = data?["attributes"]?["transient-uri"]?.GetValue<string>() ?? string.Empty;
            var fileName = data?["attributes"]?["file-name"]?.GetValue<string>();
            var candidate = data?["relationships"]?["candidate"]?["data"];
            var fileId = transientUri[(transientUri.LastIndexOf('/') + 1)..];
            if (data?["type"]?.GetValue<string>() != "uploads"
                || candidate?["type"]?.GetValue<string>() != "candidates"
                || candidate["id"]?.GetValue<string>() is not { Length: > 0 } candidateId
                || string.IsNullOrWhiteSpace(fileName)
                || !_files.TryRemove(fileId, out var bytes))
            {
                return StubServer.Error(422, "An upload needs a known transient-uri, a file-name and a candidate.");
            }

            var upload = new StoredUpload((_uploads.Count + 1).ToString(), candidateId, fileName, bytes);
            _uploads[upload.Id] = upload;
            // Results.Json sends application/json, while Teamtailor's JSON:API answers use
            // application/vnd.api+json.
            return Results.Json(new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["id"] = upload.Id,
                    ["type"] = "uploads",
                    ["attributes"] = new JsonObject
                    {
                        ["url"] = $"{Origin(request)}/uploads/{upload.Id}/{Uri.EscapeDataString(fileName)}",
                        ["file-name"] = fileName,
                    },
                },
            }, statusCode: 201);
        });
    }

    private IResult? Refusal(HttpRequest request)
    {
        if (request.Headers.Authorization.ToString() != $"Token token={apiKey}")
        {
            return StubServer.Error(401, "Unauthorized.");
        }

        return string.IsNullOrWhiteSpace(request.Headers["X-Api-Version"])
            ? StubServer.Error(406, "X-Api-Version header is required.")
            : null;
    }

    private static string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";
}
