/*
 * Declares an empty case task record that has no members.
 */
namespace Lordadex.Contracts.casetask;

public sealed record CaseTaskDto;
