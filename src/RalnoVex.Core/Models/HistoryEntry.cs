/*
 * Immutable record of one logged event: its kind, device, version change, outcome, messages and
 * reboot need.
 */
using RalnoVex.Core.Services;

namespace RalnoVex.Core.Models;

public sealed record HistoryEntry(
    long Id,
    DateTime Time,
    HistoryKind Kind,
    bool Success,
    string Device,
    string OldVersion,
    string NewVersion,
    string Message,
    string Detail,
    bool RebootRequired);
