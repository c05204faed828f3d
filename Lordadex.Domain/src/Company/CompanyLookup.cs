/*
 * Declares CompanyLookup, a memberless record whose instances all compare equal.
 */
namespace Lordadex.Domain.Company;

public sealed record CompanyLookup;
