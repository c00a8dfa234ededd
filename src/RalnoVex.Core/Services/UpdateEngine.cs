/*
 * Collects driver update candidates for the devices in an inventory from Windows Update, the
 * update catalog, the local driver store and configured repository folders, and merges them into
 * one ranked list. CheckAsync runs the enabled sources in that order, records a status string per
 * source, then keeps one candidate per device and target version. MatchWindowsUpdate pairs offered
 * updates with device IDs, while MatchLocal indexes parsed INF files by model ID and filters
 * matches by device class, version and signature. PrepareCatalogAsync later downloads a catalog
 * entry that was only listed and matches its INFs against one device. Last holds the most recent
 * completed check.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using RalnoVex.Core.Models;
using RalnoVex.Core.Native;

namespace RalnoVex.Core.Services;

public sealed class UpdateEngine : IUpdateEngine
{
    private readonly ISettingsService _settings;
    private readonly Log _log;
    private readonly CatalogSource? _catalog;

    /// <summary>
    /// Upper bound on INFs gathered from repository folders; RepositoryInfs stops walking as soon
    /// as its list reaches this count, so LocalInfsScanned never exceeds it.
    /// </summary>
    public const int MaxRepositoryInfs = 20000;

    /// <summary>
    /// Anchored prefix pattern for IDs that name a concrete vendor and device; anything may follow
    /// the prefix, so "USB\VID_1234&amp;PID_ABCD&amp;REV_0001" matches too.
    /// </summary>
    private static readonly Regex DeviceSpecific = new(
        @"^(PCI\\VEN_[0-9A-F]{4}&DEV_[0-9A-F]{4}|USB\\VID_[0-9A-F]{4}&PID_[0-9A-F]{4}|HDAUDIO\\FUNC_[0-9A-F]{2}&VEN_[0-9A-F]{4}&DEV_[0-9A-F]{4}|ACPI\\VEN_[0-9A-Z]{4}&DEV_[0-9A-F]{4}|HID\\VID_[0-9A-F]{4}&PID_[0-9A-F]{4})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Assigned only at the end of CheckAsync, so a cancelled or failed check leaves the previous
    /// result in place.
    /// </summary>
    public UpdateScanResult? Last { get; private set; }

    public UpdateEngine(ISettingsService settings, Log log, CatalogSource? catalog = null)
    {
        _settings = settings;
        _log = log;
        _catalog = catalog;
    }

    public async Task<UpdateScanResult> CheckAsync(Inventory inv, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var s = _settings.Value;
        var res = new UpdateScanResult();
        // Only present devices whose instance ID is not in the exclusion list (case-insensitive)
        // are matched; disconnected ones are handled separately below.
        var devices = inv.Devices.Where(d => d.IsPresent && !s.ExcludedDevices.Contains(d.InstanceId, StringComparer.OrdinalIgnoreCase)).ToList();

        if (s.UseWindowsUpdate)
        {
            progress?.Report("upd.step.wu");
            WuSearchResult wu = await WindowsUpdateAgent.SearchDriversAsync(ct);
            // A failed search records the agent's error text but does not stop the remaining
            // sources.
            res.SourceStatus["wu"] = wu.Success ? "ok" : wu.Error;
            if (wu.Success)
            {
                res.Candidates.AddRange(MatchWindowsUpdate(wu.Updates, devices));
                // missing updates for disconnected devices surface as review-only
                var disconnected = inv.Devices.Where(d => !d.IsPresent && !s.ExcludedDevices.Contains(d.InstanceId, StringComparer.OrdinalIgnoreCase)).ToList();
                // Updates already paired with a present device are not offered again to
                // disconnected ones, and the GroupBy keeps one candidate per update ID even if
                // several disconnected devices match it.
                HashSet<string> matchedIds = res.Candidates.Select(c => c.WindowsUpdateId).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var c in MatchWindowsUpdate(wu.Updates.Where(u => !matchedIds.Contains(u.UpdateId)), disconnected).GroupBy(c => c.WindowsUpdateId).Select(g => g.First()))
                {
                    c.DeviceDisconnected = true;
                    c.Confidence = UpdateConfidence.Alternative;
                    c.Checks.Add("chk.disconnected");
                    res.Candidates.Add(c);
                }
            }
        }
        else res.SourceStatus["wu"] = "off";

        if (s.UseUpdateCatalog && _catalog != null)
        {
            progress?.Report("upd.step.catalog");
            try
            {
                // The size limit is CatalogMaxMb clamped to 10..4000 and converted to bytes; a
                // setting of 0 gives 10 MB (10,485,760 bytes) and 5000 gives 4000 MB.
                CatalogSource.Result cat = await _catalog.FetchAsync(devices, inv.System.Build,
                    Math.Clamp(s.CatalogMaxMb, 10, 4000) * 1024L * 1024L, progress, ct);
                res.CatalogSearches = cat.Searches;
                res.CatalogPackages = cat.Downloads;
                foreach (UpdateCandidate c in MatchLocal(cat.Infs, devices, UpdateSourceKind.UpdateCatalog, null))
                {
                    // Matched INFs are joined back to their catalog entry through the INF's
                    // directory, so the candidate carries the update ID, title and size; an INF
                    // with no directory looks up the empty key.
                    if (cat.EntryByInfDir.TryGetValue(Path.GetDirectoryName(c.InfPath) ?? "", out CatalogEntry? e))
                    {
                        c.CatalogUpdateId = e.UpdateId;
                        c.Title = e.Title;
                        c.DownloadBytes = e.SizeBytes;
                    }
                    res.Candidates.Add(c);
                }
                foreach ((DeviceInfo d, CatalogEntry e) in cat.Pending)
                {
                    // Listed-but-unverified entries become Alternative candidates unless the
                    // device already has a strong candidate; at this point only Windows Update and
                    // the catalog INFs above have run, so store and repository matches cannot
                    // suppress them.
                    if (res.Candidates.Any(c => c.DeviceInstanceId == d.InstanceId && c.IsStrong)) continue;
                    // Normalises the version text when it parses, otherwise keeps the catalog's
                    // raw string.
                    var ver = DriverVersion.ParseVersion(e.Version)?.ToString() ?? e.Version;
                    res.Candidates.Add(new UpdateCandidate
                    {
                        Key = "catalog-pending|" + d.InstanceId + "|" + e.UpdateId,
                        DeviceInstanceId = d.InstanceId, DeviceName = d.Name,
                        InstalledVersion = d.DriverVersion, InstalledDate = d.DriverDate,
                        AvailableVersion = ver, AvailableDate = e.LastUpdated,
                        Title = e.Title, Source = UpdateSourceKind.UpdateCatalog,
                        Confidence = UpdateConfidence.Alternative,
                        CatalogUpdateId = e.UpdateId, DownloadBytes = e.SizeBytes,
                        MatchedId = CatalogParser.SearchTerms(d).FirstOrDefault() ?? "",
                        Checks = { "chk.catalog.listed", "chk.catalog.verifylater" }
                    });
                }
                // The first error is reported only when no search ran at all; partial errors still
                // leave the status "ok".
                res.SourceStatus["catalog"] = cat.Searches == 0 && cat.Errors.Count > 0 ? cat.Errors[0] : "ok";
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any non-cancellation failure is recorded as the catalog status and logged, and
                // the check continues with the driver store.
                res.SourceStatus["catalog"] = ex.Message;
                _log.Error("catalog", "failed", ex.ToString());
            }
        }
        else res.SourceStatus["catalog"] = "off";

        if (s.UseDriverStore)
        {
            progress?.Report("upd.step.store");
            // INF parsing is blocking file work, so it runs on the thread pool.
            List<InfInfo> storeInfs = await Task.Run(() => StoreInfs(inv, ct), ct);
            res.Candidates.AddRange(MatchLocal(storeInfs, devices, UpdateSourceKind.DriverStore, inv.Packages));
            res.SourceStatus["store"] = "ok";
        }
        else res.SourceStatus["store"] = "off";

        // Folders that do not exist are dropped; if some were configured but none exist, the
        // status becomes "unavailable" instead of "off".
        var repos = s.RepositoryFolders.Where(Directory.Exists).ToList();
        if (repos.Count > 0)
        {
            progress?.Report("upd.step.repo");
            List<InfInfo> infs = await Task.Run(() => RepositoryInfs(repos, inv.System.Build, ct), ct);
            res.LocalInfsScanned = infs.Count;
            res.Candidates.AddRange(MatchLocal(infs, devices, UpdateSourceKind.LocalRepository, null));
            res.SourceStatus["repo"] = "ok";
        }
        else res.SourceStatus["repo"] = s.RepositoryFolders.Count == 0 ? "off" : "unavailable";

        // dedupe: same device + same target version from different sources → keep the best
        res.Candidates = res.Candidates
            .GroupBy(c => (c.DeviceInstanceId.ToUpperInvariant(), c.AvailableVersion))
            .Select(g => g.OrderBy(c => c.Confidence).ThenBy(c => c.Source).First())
            .OrderBy(c => c.Confidence).ThenBy(c => c.DeviceName)
            .ToList();

        _log.Info("updates", "check done", new { res.Candidates.Count, res.SourceStatus });
        Last = res;
        return res;
    }

    // pending catalog → download + verify on the inf that matches the device
    public async Task<UpdateCandidate?> PrepareCatalogAsync(UpdateCandidate pending, Inventory inv, CancellationToken ct)
    {
        // Returns null when there is no catalog source, no update ID, the device is no longer in
        // the inventory, or the download fails.
        if (_catalog == null || pending.CatalogUpdateId.Length == 0) return null;
        DeviceInfo? device = inv.Devices.FirstOrDefault(d => d.InstanceId.Equals(pending.DeviceInstanceId, StringComparison.OrdinalIgnoreCase));
        if (device == null) return null;
        // The entry is rebuilt from the candidate's own fields, and PrepareAsync gets
        // long.MaxValue as its size limit, so CatalogMaxMb does not apply to this explicit
        // download.
        CatalogEntry entry = new() { UpdateId = pending.CatalogUpdateId, Title = pending.Title, Version = pending.AvailableVersion, SizeBytes = pending.DownloadBytes };
        (string? dir, string fail) = await _catalog.Client.PrepareAsync(entry, long.MaxValue, ct);
        if (dir == null)
        {
            _log.Warn("catalog", "prepare failed", new { pending.CatalogUpdateId, reason = fail });
            return null;
        }
        // Every .inf under the prepared directory is parsed; files that fail to parse are dropped.
        List<string> infFiles = PathSafety.EnumerateFilesNoLinks(dir).Where(f => f.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)).ToList();
        var infs = new List<InfInfo>();
        foreach (string f in infFiles)
        {
            InfInfo? i = InfParser.TryParse(f, inv.System.Build);
            if (i != null) infs.Add(i);
        }
        // Only matches flagged MatchedByHardwareId are accepted, and the first by Confidence order
        // wins; catalog metadata is restamped afterwards because MatchLocal does not know it.
        UpdateCandidate? best = MatchLocal(infs, new[] { device }, UpdateSourceKind.UpdateCatalog, null)
            .Where(x => x.MatchedByHardwareId).OrderBy(x => x.Confidence).FirstOrDefault();
        if (best != null) { best.CatalogUpdateId = pending.CatalogUpdateId; best.Title = pending.Title; best.DownloadBytes = pending.DownloadBytes; }
        return best;
    }

    /// <summary>
    /// Rejects IDs containing "&amp;CC_" or "Class_" even when the prefix matches, so
    /// "PCI\VEN_1234&amp;DEV_ABCD&amp;CC_0300" counts as not device-specific.
    /// </summary>
    public static bool IsDeviceSpecificId(string id) => DeviceSpecific.IsMatch(id) && !id.Contains("&CC_", StringComparison.OrdinalIgnoreCase) && !id.Contains("Class_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lazily yields one candidate per update and device pair where the update's HardwareId equals
    /// one of the device's hardware or compatible IDs (case-insensitive); one update can yield
    /// candidates for several devices.
    /// </summary>
    internal static IEnumerable<UpdateCandidate> MatchWindowsUpdate(IEnumerable<WuDriverUpdate> updates, IReadOnlyList<DeviceInfo> devices)
    {
        foreach (WuDriverUpdate u in updates)
        {
            if (string.IsNullOrWhiteSpace(u.HardwareId)) continue;
            foreach (DeviceInfo d in devices)
            {
                string? hw = d.HardwareIds.FirstOrDefault(i => i.Equals(u.HardwareId, StringComparison.OrdinalIgnoreCase));
                string? cp = d.CompatibleIds.FirstOrDefault(i => i.Equals(u.HardwareId, StringComparison.OrdinalIgnoreCase));
                if (hw == null && cp == null) continue;
                var installed = new DriverVersion(d.DriverDate, DriverVersion.ParseVersion(d.DriverVersion));
                var avail = new DriverVersion(u.VerDate, DriverVersion.ParseVersion(u.Version));
                // Skips only when the device has a driver, both dates are known and the offered
                // date is an earlier calendar day; same-day or undated offers pass, and version
                // numbers are not compared here.
                if (d.HasDriver && installed.Date != null && u.VerDate != null && u.VerDate.Value.Date < installed.Date.Value.Date) continue; // wu older than installed
                yield return new UpdateCandidate
                {
                    Key = "wu|" + d.InstanceId + "|" + u.UpdateId,
                    DeviceInstanceId = d.InstanceId, DeviceName = d.Name,
                    InstalledVersion = d.DriverVersion, InstalledDate = d.DriverDate,
                    AvailableVersion = avail.Version?.ToString() ?? u.Version, AvailableDate = u.VerDate,
                    Provider = u.Provider.Length > 0 ? u.Provider : u.Manufacturer,
                    Title = u.Title, Source = UpdateSourceKind.WindowsUpdate,
                    Confidence = UpdateConfidence.Verified, MatchedId = hw ?? cp,
                    MatchedByHardwareId = hw != null,
                    ForMissingDriver = d.IsMissingDriver,
                    WindowsUpdateId = u.UpdateId, DownloadBytes = u.MaxDownloadSize,
                    SignatureInfo = "Microsoft Windows Update",
                    Checks = { "chk.wu.offered", hw != null ? "chk.hwid" : "chk.compatid", "chk.signed.wu" }
                };
            }
        }
    }

    /// <summary>
    /// Uses the package's StorePath, or derives a location from its published name; packages with
    /// no directory, a missing INF or an unparseable INF are skipped. PublishedName is copied so
    /// MatchLocal can recognise the running package and look up its signer.
    /// </summary>
    private static List<InfInfo> StoreInfs(Inventory inv, CancellationToken ct)
    {
        var list = new List<InfInfo>();
        foreach (DriverPackage p in inv.Packages)
        {
            ct.ThrowIfCancellationRequested();
            string dir = p.StorePath.Length > 0 ? p.StorePath : DeviceReader.DriverStoreLocation(p.PublishedName);
            if (dir.Length == 0) continue;
            string full = Path.Combine(dir, p.OriginalName);
            if (!File.Exists(full)) continue;
            InfInfo? info = InfParser.TryParse(full, inv.System.Build);
            if (info == null) continue;
            info.PublishedName = p.PublishedName;
            list.Add(info);
        }
        return list;
    }

    /// <summary>
    /// Walks every file under each root, keeping INFs that declare at least one model, and returns
    /// early once MaxRepositoryInfs is reached, even mid-folder.
    /// </summary>
    private static List<InfInfo> RepositoryInfs(IEnumerable<string> roots, int build, CancellationToken ct)
    {
        var list = new List<InfInfo>();
        foreach (string root in roots)
        foreach (string f in PathSafety.EnumerateFilesNoLinks(root))
        {
            ct.ThrowIfCancellationRequested();
            if (!f.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) continue;
            InfInfo? i = InfParser.TryParse(f, build);
            if (i?.Models is { Count: > 0 }) list.Add(i);
            if (list.Count >= MaxRepositoryInfs) return list;
        }
        return list;
    }

    // Shared by store/repository/catalog: conservative hardware-ID matching
    internal static IEnumerable<UpdateCandidate> MatchLocal(IReadOnlyList<InfInfo> infs, IReadOnlyList<DeviceInfo> devices,
        UpdateSourceKind source, IReadOnlyList<DriverPackage>? storePackages, Func<InfInfo, SignatureCheck>? verify = null)
    {
        // The verifier can be injected; by default each non-store INF is checked with
        // SignatureService.
        verify ??= SignatureService.VerifyCatalogForInf;
        // An INF listing several model IDs appears in several lists, and IDs are compared
        // case-insensitively.
        Dictionary<string, List<InfInfo>> byId = new(StringComparer.OrdinalIgnoreCase);
        foreach (InfInfo i in infs)
        foreach (string id in i.Models.Keys)
        {
            if (!byId.TryGetValue(id, out List<InfInfo>? l)) byId[id] = l = [];
            l.Add(i);
        }
        // Signature results are cached per INF path for this call only, so an INF matched by
        // several devices is verified once.
        Dictionary<string, SignatureCheck> sigCache = new(StringComparer.OrdinalIgnoreCase);
        foreach (DeviceInfo d in devices)
        {
            // Hardware IDs come before compatible IDs; combined with the per-device seen set, an
            // INF reachable by both is attributed to its hardware ID match.
            IEnumerable<(string Id, bool Hw)> ids = d.HardwareIds.Select(i => (i, true)).Concat(d.CompatibleIds.Select(i => (i, false)));
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var installed = new DriverVersion(d.DriverDate, DriverVersion.ParseVersion(d.DriverVersion));
            foreach ((string id, bool isHw) in ids)
            {
                if (!byId.TryGetValue(id, out List<InfInfo>? matches)) continue;
                foreach (InfInfo inf in matches)
                {
                    if (!seen.Add(inf.Path)) continue;
                    // A compatible ID still counts as precise when it names a concrete vendor and
                    // device, for example a PCI VEN/DEV prefix without a class code.
                    bool precise = isHw || IsDeviceSpecificId(id);
                    var checks = new List<string> { isHw ? "chk.hwid" : precise ? "chk.devid" : "chk.compatid", "chk.x64", "chk.os" };
                    if (source == UpdateSourceKind.DriverStore && inf.PublishedName.Equals(d.InfPath, StringComparison.OrdinalIgnoreCase))
                        continue; // own running package, not an update
                    // class sanity: same device class only (never suggest a different device class)
                    if (d.ClassGuid.Length > 0 && inf.ClassGuid.Length > 0 &&
                        !d.ClassGuid.Trim('{', '}').Equals(inf.ClassGuid.Trim('{', '}'), StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Reached when both classes agree after trimming braces, or when either side
                    // has no class GUID, in which case the check is not enforced.
                    checks.Add("chk.class");
                    bool newer = inf.Version.IsClearlyNewerThan(installed);
                    // A device with a driver needs a clearly newer INF; a device without a driver
                    // accepts any version.
                    if (d.HasDriver && !newer) continue;
                    checks.Add(d.HasDriver ? "chk.newer" : "chk.missing");
                    SignatureCheck sig;
                    if (source == UpdateSourceKind.DriverStore)
                    {
                        // already installed in the driver store: trust follows the signer of the installed package
                        var pkg = storePackages?.FirstOrDefault(p => p.PublishedName.Equals(inf.PublishedName, StringComparison.OrdinalIgnoreCase));
                        // Valid only when the matching store package has a non-empty signer; with
                        // no matching package the INF is treated as unsigned and skipped.
                        sig = new SignatureCheck(pkg?.Signer?.Length > 0, pkg?.Signer ?? "", "store");
                    }
                    else if (!sigCache.TryGetValue(inf.Path, out sig!)) sigCache[inf.Path] = sig = verify(inf);
                    if (!sig.Valid) continue;
                    checks.Add(source == UpdateSourceKind.UpdateCatalog ? "chk.signed.catalog" : "chk.signed");
                    // Reaching this point already requires a newer INF or a missing driver, so
                    // Confidence is Certified exactly when the match is precise. The title prefers
                    // the INF's model description for the matched ID, falling back to the file
                    // name.
                    yield return new UpdateCandidate
                    {
                        Key = $"{source}|{d.InstanceId}|{inf.Version.Version}|{Path.GetFileName(inf.Path)}",
                        DeviceInstanceId = d.InstanceId, DeviceName = d.Name,
                        InstalledVersion = d.DriverVersion, InstalledDate = d.DriverDate,
                        AvailableVersion = inf.Version.Version?.ToString() ?? "", AvailableDate = inf.Version.Date,
                        Provider = inf.Provider,
                        Title = inf.Models.TryGetValue(id, out string? m) ? m : Path.GetFileName(inf.Path),
                        Source = source,
                        Confidence = precise && (newer || !d.HasDriver)
                            ? UpdateConfidence.Certified
                            : UpdateConfidence.CompatibleLocal,
                        MatchedId = id, MatchedByHardwareId = precise,
                        ForMissingDriver = d.IsMissingDriver,
                        InfPath = source == UpdateSourceKind.DriverStore ? Path.Combine(Path.GetDirectoryName(inf.Path)!, Path.GetFileName(inf.Path)) : inf.Path,
                        SignatureInfo = sig.Signer,
                        Checks = checks
                    };
                }
            }
        }
    }
}
