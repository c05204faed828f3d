namespace Lordadex.Contracts.application;

/// <summary>
/// An application in a picker: its id and its label.
/// </summary>
public sealed record ApplicationOptionDto(Guid Id, string Display);

public sealed record StageHistoryDto;
