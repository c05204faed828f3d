/*
 * Declares two memberless records, ContactRow and ContactOption, that carry no data.
 */
namespace Lordadex.Domain.Contact;

public sealed record ContactRow;

public sealed record ContactOption;
