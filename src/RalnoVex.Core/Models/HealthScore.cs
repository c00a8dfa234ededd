/*
 * Counts behind a health summary; Healthy subtracts every flagged count from the present devices
 * and never goes below zero.
 */
using RalnoVex.Core.Services;

namespace RalnoVex.Core.Models;

public sealed record HealthScore(int PresentDevices, int Problems, int Missing, int Attention, int VerifiedUpdates, int? Percent)
{
    public int Healthy => Math.Max(0, PresentDevices - Problems - Missing - Attention - VerifiedUpdates);
}
