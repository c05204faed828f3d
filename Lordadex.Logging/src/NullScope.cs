namespace Lordadex.Logging;

/// <summary>
/// A no-op disposable scope that accepts any state and allocates nothing.
/// </summary>
public sealed class NullScope : IDisposable
{
    /// <inheritdoc/>
    public void Dispose()
    {
    }

    /// <summary>
    /// The singleton <see cref="NullScope"/> instance.
    /// </summary>
    public static NullScope Instance { get; } = new NullScope();
}
