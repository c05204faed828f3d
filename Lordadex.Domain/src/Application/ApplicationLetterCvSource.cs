/*
 * Records which CV a letter uses: none, the application's linked one, or the default.
 */
namespace Lordadex.Domain.Application;

public enum ApplicationLetterCvSource
{
    None = 0,
    LinkedApplicationDocument = 1,
    DefaultUserDocument = 2
}
