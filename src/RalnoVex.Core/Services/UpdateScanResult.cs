/*
 * Holds the outcome of an update scan: the candidates, counts from the local and catalog sources,
 * the time of the check and per-source status text.
 */
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>Outcome of an update scan.</summary>
public sealed class UpdateScanResult
{
    public List<UpdateCandidate> Candidates { get; set; } = new();
    /// <summary>
    /// Verified is recomputed on each access and keeps strong candidates whose device is still
    /// connected.
    /// </summary>
    public IEnumerable<UpdateCandidate> Verified => Candidates.Where(c => c.IsStrong && !c.DeviceDisconnected);

    public int LocalInfsScanned { get; set; }
    public int CatalogSearches { get; set; }
    public int CatalogPackages { get; set; }

    public DateTime CheckedAt { get; set; } = DateTime.Now;

    /// <summary>What each source said, for the UI.</summary>
    public Dictionary<string, string> SourceStatus { get; set; } = new();
}
