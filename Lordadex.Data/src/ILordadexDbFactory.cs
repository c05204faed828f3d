namespace Lordadex.Data;

/// <summary>
/// Gives callers an LordadexContext without building one themselves.
/// </summary>
public interface ILordadexDbFactory
{
    LordadexContext Create();
}
