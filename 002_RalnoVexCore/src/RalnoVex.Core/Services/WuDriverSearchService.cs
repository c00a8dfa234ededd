namespace RalnoVex.Core.Services;

/// <summary>Result of a Windows Update driver search operation.</summary>
public sealed record WuSearchResult(bool Success, List<WuDriverUpdate>? Updates, string? Error);
