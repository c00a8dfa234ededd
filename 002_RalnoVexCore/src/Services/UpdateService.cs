using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>Result of installing one candidate.</summary>
public sealed record InstallItemResult(UpdateCandidate Candidate, bool Success, bool Changed, string NewVersion, string Message, bool Reboot);
/// <summary>Result of a whole install run (can be cancelled mid-way).</summary>
public sealed record InstallOutcome(List<InstallItemResult> Items, bool Cancelled, string? Error, OpResult? RestorePoint);
