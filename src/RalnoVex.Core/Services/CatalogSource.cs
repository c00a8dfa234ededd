/*
 * Searches an update catalog for newer drivers for present devices, downloads the matching
 * packages and collects the INF files inside them. FetchAsync filters devices with WorthSearching
 * and keeps one device per first search term. It then runs one job per device, with at most three
 * running at once. The jobs share the INF list, the directory-to-entry map, the errors, the
 * pending list and a cache of package preparation tasks, all guarded by a single lock. A device
 * left unmatched after a candidate was rejected as too large is returned in Pending with that
 * entry.
 */
using RalnoVex.Core.Infra;
using RalnoVex.Core.Models;
using System.IO;

namespace RalnoVex.Core.Services;

/// <summary>Downloads catalog packages and extracts the INF data we need.</summary>
public sealed class CatalogSource
{
    private readonly UpdateCatalogClient _client;
    private readonly Log _log;

    public CatalogSource(UpdateCatalogClient client, Log log) { _client = client; _log = log; }

    public UpdateCatalogClient Client => _client;

    /// <summary>Categories we ask the catalog about for generic Microsoft drivers.</summary>
    private static readonly HashSet<DeviceCategory> VendorDriverCategories = new()
    {
        DeviceCategory.Display, DeviceCategory.Audio, DeviceCategory.Network, DeviceCategory.WiFi,
        DeviceCategory.Bluetooth, DeviceCategory.StorageController, DeviceCategory.Nvme, DeviceCategory.Chipset,
        DeviceCategory.Camera, DeviceCategory.Printer,
    };

    /// <summary>Whether a present device is worth asking the catalog about.</summary>
    internal static bool WorthSearching(DeviceInfo d)
    {
        // Devices with a missing driver or a problem are always searched. Otherwise a driver from
        // a non-Microsoft provider excludes the device, and the rest qualify only in the listed
        // categories.
        if (d.IsMissingDriver || d.HasProblem || !d.HasDriver) return true;
        if (d.DriverProvider.Length > 0 && !d.DriverProvider.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)) return false;
        return VendorDriverCategories.Contains(d.Category);
    }

    public async Task<Result> FetchAsync(
        IReadOnlyList<DeviceInfo> devices, int build, long maxBytes,
        IProgress<string>? progress, CancellationToken ct)
    {
        _client.Prune();

        var infs = new List<InfInfo>();
        var byDir = new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        int searches = 0, downloads = 0;

        // The semaphore caps concurrent searches and downloads at three, and lockObj guards every
        // shared collection below.
        var gate = new SemaphoreSlim(3);
        var lockObj = new object();

        // Each device tries the exact HardwareID first, then the generic fallback.
        var jobs = devices
            .Where(d => d.IsPresent && WorthSearching(d))
            .Select(d => (Device: d, Terms: CatalogParser.SearchTerms(d).ToList()))
            .Where(x => x.Terms.Count > 0)
            .GroupBy(x => x.Terms[0], StringComparer.OrdinalIgnoreCase) // same top term → same package
            .Select(g => g.First())
            .ToList();

        // The same downloadable package can match many devices — download it once and
        // share the result instead of downloading it once per device.
        var prepared = new Dictionary<string, Task<(string? Dir, string Fail)>>(StringComparer.OrdinalIgnoreCase);
        var pending = new List<(DeviceInfo Device, CatalogEntry Entry)>();
        int finished = 0;

        async Task ProcessJob((DeviceInfo Device, List<string> Terms) job)
        {
            // The wait sits outside the try, so a cancelled wait never releases a slot it did not
            // take.
            await gate.WaitAsync(ct);
            try
            {
                List<CatalogEntry> rows = new();
                // Terms are tried in order and the first non-empty result wins. A failed search
                // records its message and abandons this device, while finally still releases the
                // slot and reports progress.
                foreach (var term in job.Terms)
                {
                    try
                    {
                        rows = await _client.SearchAsync(term, ct);
                        Interlocked.Increment(ref searches);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    { lock (lockObj) errors.Add(ex.Message); return; }
                    if (rows.Count > 0) break;
                }

                var installed = DriverVersion.ParseVersion(job.Device.DriverVersion);
                // Rows must be drivers for this build with a parseable version that is newer than
                // the installed one, unless no version is known or no driver exists. At most three
                // are kept, highest version first. With installed 10.0.1 and rows 10.0.2, 10.0.1
                // and 9.0, only 10.0.2 survives.
                var candidates = rows
                    .Where(r => r.Classification.StartsWith("Drivers", StringComparison.OrdinalIgnoreCase)
                             && CatalogParser.AppliesTo(r.Products, build))
                    .Select(r => (Row: r, Version: DriverVersion.ParseVersion(r.Version)))
                    .Where(x => x.Version is not null && (installed is null || !job.Device.HasDriver || x.Version > installed))
                    .OrderByDescending(x => x.Version).ThenByDescending(x => x.Row.LastUpdated)
                    .Take(3)
                    .Select(x => x.Row)
                    .ToList();

                CatalogEntry? tooLarge = null;
                bool matched = false;
                foreach (var entry in candidates)
                {
                    Task<(string? Dir, string Fail)> prep;
                    lock (lockObj)
                    {
                        // The first job asking for an UpdateId starts PrepareAsync and stores the
                        // task. Later jobs await that same task, so concurrent devices share one
                        // preparation.
                        if (!prepared.TryGetValue(entry.UpdateId, out prep!))
                            prepared[entry.UpdateId] = prep = _client.PrepareAsync(entry, maxBytes, ct);
                    }
                    var result = await prep;
                    if (result.Dir is null)
                    {
                        // Only the first too-large entry is kept, which is the highest-ranked one.
                        if (result.Fail == "too-large" && tooLarge is null) tooLarge = entry;
                        _log.Info("catalog", "skip package", new { entry.UpdateId, entry.Title, reason = result.Fail });
                        continue;
                    }

                    // This counts each device's use of a prepared package, so a shared package can
                    // add more than one.
                    Interlocked.Increment(ref downloads);
                    // INF files that fail to parse or declare no models are dropped.
                    var parsed = PathSafety.EnumerateFilesNoLinks(result.Dir)
                        .Where(f => f.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                        .Select(f => InfParser.TryParse(f, build))
                        .OfType<InfInfo>()
                        .Where(i => i.Models.Count > 0)
                        .ToList();

                    lock (lockObj)
                    {
                        // INF paths are deduplicated case-insensitively. Each newly added INF maps
                        // its directory to the entry being processed.
                        foreach (var i in parsed)
                            if (!infs.Any(x => x.Path.Equals(i.Path, StringComparison.OrdinalIgnoreCase)))
                            { infs.Add(i); byDir[Path.GetDirectoryName(i.Path)!] = entry; }
                    }

                    // The loop stops at the first candidate whose INFs list one of the device's
                    // hardware IDs; otherwise it tries the next candidate.
                    if (parsed.Any(i => job.Device.HardwareIds.Any(h => i.Models.ContainsKey(h))))
                    { matched = true; break; }
                }

                // No suitable package was downloadable — maybe one existed but was too big.
                if (!matched && tooLarge is not null)
                    lock (lockObj) pending.Add((job.Device, tooLarge));
            }
            finally
            {
                gate.Release();
                // Progress is reported in finally, so failed and skipped jobs still advance the
                // count.
                progress?.Report(Loc.F("upd.step.catalog.n", Interlocked.Increment(ref finished), jobs.Count));
            }
        }

        await Task.WhenAll(jobs.Select(ProcessJob));

        // Only the first three errors are logged, but Result carries all of them.
        _log.Info("catalog", "fetch done",
            new { jobs = jobs.Count, searches, downloads, infs = infs.Count, errors = errors.Take(3) });
        return new Result(infs, byDir, searches, downloads, errors, pending);
    }

    public sealed record Result(
        List<InfInfo> Infs,
        Dictionary<string, CatalogEntry> EntryByInfDir,
        int Searches,
        int Downloads,
        List<string> Errors,
        List<(DeviceInfo Device, CatalogEntry Entry)> Pending);
}
