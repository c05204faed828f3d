// Stand-in servers for the AI providers and Teamtailor, on 127.0.0.1 (see StubServer).
// Usage: dotnet run --project stubs/Lordadex.Stubs -- [port] [api-key]   (port 0 picks a free one)
using Lordadex.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 0;
var key = args.Length > 1 ? args[1] : StubServer.DefaultApiKey;
await using var server = await StubServer.StartAsync(port, key);
Console.WriteLine($"Lordadex stand-ins listening on {server.BaseUrl} (API key '{server.ApiKey}'). Ctrl+C stops.");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
