using RalnoVex.Core.Services;

namespace RalnoVex.ViewModels;

/// <summary>Rescans the pages share: our own inventory, and Windows' device rescan (elevated).</summary>
public interface IElevationActions
{
    Task RescanAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the job outcome as a JobResult; both methods default to no cancellation.
    /// </summary>
    Task<JobResult> WindowsRescanDevicesAsync(CancellationToken ct = default);
}
