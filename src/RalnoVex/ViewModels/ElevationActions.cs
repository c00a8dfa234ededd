/*
 * Adapts the inventory and elevation services to IElevationActions: a rescan delegates to the
 * inventory scan, and a device rescan sends a single "scan-devices" operation to the elevation
 * client.
 */
using RalnoVex.Core.Services;

namespace RalnoVex.ViewModels;

public sealed class ElevationActions : IElevationActions
{
    private readonly IInventoryService _inv;
    private readonly ElevationClient _elev;
    public ElevationActions(IInventoryService inv, ElevationClient elev) { _inv = inv; _elev = elev; }
    public Task RescanAsync(CancellationToken ct = default) => _inv.ScanAsync(null, ct);
    public Task<JobResult> WindowsRescanDevicesAsync(CancellationToken ct = default)
        => _elev.RunAsync(new[] { new ElevatedOp { Kind = "scan-devices", Label = "scan" } }, null, ct);
}
