using Lordadex.Stubs;

namespace Lordadex.Tests.Domain;

/// <summary>Starts the stand-in server in process on a free loopback port.</summary>
public sealed class StubFixture : IAsyncLifetime
{
    public StubServer Server { get; private set; } = null!;

    public async Task InitializeAsync() => Server = await StubServer.StartAsync();

    public async Task DisposeAsync() => await Server.DisposeAsync();
}
