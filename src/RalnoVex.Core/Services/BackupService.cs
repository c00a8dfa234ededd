/*
 * Builds and manages driver backups. CreateAsync exports the chosen packages into a per-run
 * staging folder and writes a manifest, an export log, system and device JSON and SHA-256
 * checksums there. It then publishes the result to the destination as a folder or zip, verifies
 * the published copy and records the outcome in history. Exports that fail in the first pass are
 * retried once through the elevation client when the process is not elevated. VerifyAsync
 * re-hashes files against Checksums.json; zip backups are first extracted to a temporary folder
 * through SafeZip. ListBackups reads manifests from folders and zips, and ApplyRetention deletes
 * the oldest of them.
 */
using System.IO.Compression;
using System.Text.Json;
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

public sealed class BackupService : IBackupService
{
    private readonly AppPaths _paths;
    private readonly ElevationClient _elevation;
    /// <summary>
    /// Built in the constructor rather than injected. It runs the first export pass, while
    /// _elevation is used only for the retry of failed items.
    /// </summary>
    private readonly ElevatedExecutor _executor;
    private readonly IHistoryStore _history;
    private readonly Log _log;

    public BackupService(AppPaths paths, ElevationClient elevation, IHistoryStore history, Log log)
    {
        _paths = paths; _elevation = elevation; _history = history; _log = log;
        _executor = new ElevatedExecutor(log);
    }

    /// <summary>
    /// Full returns every package and ignores the filters. Critical replaces any given categories
    /// with CriticalCategories. The result is the packages whose published name is in the union of
    /// the explicit names and the InfPath of third-party devices in the selected categories. For
    /// example, names ["oem3.inf"] plus a third-party WiFi device with InfPath oem7.inf in Critical
    /// mode gives the oem3 and oem7 packages.
    /// </summary>
    public IReadOnlyList<DriverPackage> SelectPackages(Inventory inv, BackupMode mode,
        IEnumerable<string>? publishedNames = null, IEnumerable<DeviceCategory>? categories = null)
    {
        switch (mode)
        {
            case BackupMode.Full: return inv.Packages;
            case BackupMode.Critical: categories = CriticalCategories; break;
        }
        // Matching is case-insensitive; when both names and categories are null, the result is
        // empty.
        var names = new HashSet<string>(publishedNames ?? [], StringComparer.OrdinalIgnoreCase);
        if (categories != null)
        {
            var cats = categories.ToHashSet();
            foreach (var d in inv.Devices.Where(d => d.IsThirdParty && cats.Contains(d.Category)))
                names.Add(d.InfPath);
        }
        return inv.Packages.Where(p => names.Contains(p.PublishedName)).ToList();
    }

    public async Task<BackupRunResult> CreateAsync(Inventory inv, BackupMode mode, IReadOnlyList<DriverPackage> packages,
        string destinationRoot, bool zip, IProgress<(string, int, int)>? progress = null,
        CancellationToken ct = default, bool elevatedAlready = false)
    {
        // An empty selection returns before any staging folder is created.
        if (packages.Count == 0)
            return new BackupRunResult(false, "", null, 0, 0, "backup.nothing");
        // The id is to the second and names the staging folder; the display name is to the minute
        // and is sanitized before use as a path.
        var id = $"{DateTime.Now:yyyyMMdd-HHmmss}";
        var name = PathSafety.Sanitize($"RalnoVex Backup {inv.System.ComputerName} {DateTime.Now:yyyy-MM-dd HHmm}");
        var staging = Path.Combine(_paths.Staging, id);
        Directory.CreateDirectory(Path.Combine(staging, "Drivers"));
        Directory.CreateDirectory(Path.Combine(staging, "Logs"));
        // The finally block deletes staging on every path, success included, and ignores errors
        // from that delete.
        try
        {
            // Creates one export op per package, each writing into its own FolderName subfolder
            // under Drivers.
            var ops = packages.Select(p => new ElevatedOp
            {
                Kind = "export", Target = p.PublishedName, Label = p.OriginalName,
                Destination = Path.Combine(staging, "Drivers", FolderName(p)),
            }).ToList();
            progress?.Report(("backup.step.export", 0, ops.Count));
            // Adapts elevation-client progress to the caller's tuple; it is passed only to the
            // retry call.
            var prog = new Progress<(int Done, int Total, string Label)>(x => progress?.Report(("backup.step.export", x.Done, x.Total)));
            var job = await _executor.RunAsync(
                new ElevatedJob { Ops = ops, ResultFile = Path.Combine(_paths.Jobs, $"inline-{Guid.NewGuid():N}.result.json") },
                (d, t, l) => progress?.Report(("backup.step.export", d, t)), ct);
            // A job-level error aborts the run and counts every package as failed.
            if (job.Error.Length > 0)
                return new BackupRunResult(false, "", null, 0, packages.Count, job.Error);

            // Per-item degradation: anything that failed gets retried elevated once
            // (when we're not already elevated). One prompt for the failed subset only.
            var failedOps = ops.Where(o => job.Results.FirstOrDefault(r => r.Target.Equals(o.Target, StringComparison.OrdinalIgnoreCase))?.Success is not true).ToList();
            // An op counts as failed when it has no result for its target or Success is not true.
            // If the process is already elevated, these stay failed and are recorded as such in
            // the manifest.
            if (failedOps.Count > 0 && !elevatedAlready && !Elevation.IsElevated)
            {
                _log.Info("backup", "retrying export elevated", new { failedOps.Count });
                // Clean partial folders from the non-elevated pass before retrying.
                foreach (var o in failedOps)
                    try { if (Directory.Exists(o.Destination)) Directory.Delete(o.Destination, true); } catch { }
                var retry = await _elevation.RunAsync(failedOps, prog, ct);
                // Cancelling the prompt aborts only when every op had failed; otherwise the run
                // continues and the retried items stay failed.
                if (retry.Cancelled && failedOps.Count == ops.Count)
                    return new BackupRunResult(false, "", null, 0, 0, "elev.cancelled", true);
                // Retry results replace earlier ones for the same target, so the lookup below sees
                // the retry outcome.
                foreach (var r in retry.Results)
                {
                    job.Results.RemoveAll(x => x.Target.Equals(r.Target, StringComparison.OrdinalIgnoreCase));
                    job.Results.Add(r);
                }
            }

            progress?.Report(("backup.step.manifest", 0, 1));
            var manifest = new BackupManifest
            {
                AppVersion = AppVersion, Id = id, CreatedAt = DateTime.Now,
                ComputerName = inv.System.ComputerName,
                Windows = (inv.System.WindowsName + " " + inv.System.DisplayVersion).Trim(),
                Build = inv.System.Build, Ubr = inv.System.Ubr, Architecture = inv.System.Architecture,
                Mode = mode,
            };
            // Per-entry export outcome is recorded both in the manifest and in Logs/export.log.
            var exportLog = new List<string>();
            foreach (var p in packages)
            {
                var r = job.Results.FirstOrDefault(x => x.Target.Equals(p.PublishedName, StringComparison.OrdinalIgnoreCase));
                var relFolder = "Drivers/" + FolderName(p);
                var absFolder = Path.Combine(staging, "Drivers", FolderName(p));
                // Prefer the INF whose name equals OriginalName (pnputil suffixes may differ); fall back to the only .inf.
                string? inf = null;
                // If the export folder is missing, inf stays null and the entry is recorded as not
                // exported.
                if (Directory.Exists(absFolder))
                    inf = PathSafety.EnumerateFilesNoLinks(absFolder).FirstOrDefault(f =>
                               Path.GetFileName(f).Equals(p.OriginalName, StringComparison.OrdinalIgnoreCase))
                          ?? PathSafety.EnumerateFilesNoLinks(absFolder).FirstOrDefault(f => f.EndsWith(".inf", StringComparison.OrdinalIgnoreCase));
                var hw = inv.Devices.Where(d => d.InfPath.Equals(p.PublishedName, StringComparison.OrdinalIgnoreCase)).ToList();
                // Exported needs both a successful result and a found INF. ExportMessage is "no
                // result", "no INF exported", or the code and message of a failure. At most two
                // hardware IDs are taken per matching device.
                var entry = new BackupEntry
                {
                    PublishedName = p.PublishedName, OriginalName = p.OriginalName,
                    Provider = p.Provider, ClassName = p.ClassName, ClassGuid = p.ClassGuid,
                    Version = p.Version, Date = p.Date, Signer = p.Signer,
                    Folder = relFolder,
                    Inf = inf == null ? "" : Path.GetRelativePath(absFolder, inf).Replace('\\', '/'),
                    Exported = r?.Success == true && inf != null,
                    ExportMessage = r == null ? "no result" : (r.Success ? (inf == null ? "no INF exported" : "") : $"{r.Code} {r.Message}".Trim()),
                    DeviceNames = hw.Select(d => d.Name).Distinct().ToList(),
                    DeviceHardwareIds = hw.SelectMany(d => d.HardwareIds.Take(2)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    SizeBytes = Directory.Exists(absFolder) ? PathSafety.DirectorySize(absFolder) : 0,
                };
                manifest.Packages.Add(entry);
                // Tab-separated, with newlines in the tool output flattened so each package stays
                // on one line.
                exportLog.Add($"{p.PublishedName}\t{p.OriginalName}\t{(entry.Exported ? "OK" : "FAILED")}\t{entry.ExportMessage}\t{r?.Output?.Replace('\n', ' ')}");
            }
            await File.WriteAllLinesAsync(Path.Combine(staging, "Logs", "export.log"), exportLog, ct);
            await File.WriteAllTextAsync(Path.Combine(staging, "SystemInfo.json"), JsonSerializer.Serialize(inv.System, Json), ct);
            await File.WriteAllTextAsync(Path.Combine(staging, "DriverInventory.json"),
                JsonSerializer.Serialize(inv.Devices.Where(d => d.IsPresent), Json), ct);

            progress?.Report(("backup.step.hash", 0, 1));
            // Hashing runs before Manifest.json exists, and HashTreeAsync skips Manifest.json and
            // Checksums.json anyway. That lets the manifest be rewritten after verification
            // without invalidating the checksums.
            var sums = await HashTreeAsync(staging, ct);
            await File.WriteAllTextAsync(Path.Combine(staging, "Checksums.json"), JsonSerializer.Serialize(sums, Json), ct);
            // Write the manifest once; re-write only if verification flips the flag (zip branch handles that separately).
            await File.WriteAllTextAsync(Path.Combine(staging, "Manifest.json"), JsonSerializer.Serialize(manifest, Json), ct);

            progress?.Report(("backup.step.copy", 0, 1));
            Directory.CreateDirectory(destinationRoot);
            var dest = Path.Combine(destinationRoot, name);
            // On a name clash, the first six hex characters of a new GUID are appended.
            if (Directory.Exists(dest) || File.Exists(dest + ".zip"))
                dest = dest + "-" + Guid.NewGuid().ToString("N")[..6];
            string finalPath;
            if (zip)
            {
                finalPath = dest + ".zip";
                // The archive is built under a .partial name, so ListBackups, which scans only
                // *.zip, never sees it half-written.
                var tmpZip = finalPath + ".partial";
                ZipFile.CreateFromDirectory(staging, tmpZip, CompressionLevel.Optimal, includeBaseDirectory: false);
                File.Move(tmpZip, finalPath);  // atomic
            }
            else
            {
                // The folder is copied under a .partial name, which ListBackups skips.
                CopyTree(staging, dest + ".partial", ct);
                Directory.Move(dest + ".partial", dest);  // atomic on same volume
                finalPath = dest;
            }

            progress?.Report(("backup.step.verify", 0, 1));
            // Checks the published copy, not staging.
            var report = zip ? await VerifyZipAsync(finalPath, ct) : await VerifyAsync(finalPath, ct);
            var exported = manifest.Packages.Count(p => p.Exported);
            var failed = manifest.Packages.Count - exported;
            // A failed check leaves the backup at finalPath and returns its path with Verified
            // still false; the serialized report goes to history.
            if (!report.Ok)
            {
                _history.Add(HistoryKind.Backup, false, "backup.verify.failed", "", "", "", JsonSerializer.Serialize(report));
                return new BackupRunResult(false, finalPath, manifest, exported, failed, "backup.verify.failed");
            }
            // The copy on disk holds the manifest with Verified false, so it is rewritten below
            // with the flag set.
            manifest.Verified = true; manifest.VerifiedAt = DateTime.Now;
            if (zip)
            {
                // Write Manifest.json into the archive (append an entry rather than rebuild).
                using (var za = ZipFile.Open(finalPath, ZipArchiveMode.Update))
                {
                    // Any existing entry is deleted first, so the archive keeps a single
                    // Manifest.json.
                    za.GetEntry("Manifest.json")?.Delete();
                    var manifestEntry = za.CreateEntry("Manifest.json");
                    await using var s = manifestEntry.Open();
                    await JsonSerializer.SerializeAsync(s, manifest, Json, ct);
                }
            }
            else
            {
                await File.WriteAllTextAsync(Path.Combine(finalPath, "Manifest.json"), JsonSerializer.Serialize(manifest, Json), ct);
            }
            // At least one exported package counts as success. The message is backup.done, or
            // backup.partial when some packages failed.
            var ok = exported > 0;
            _history.Add(HistoryKind.Backup, ok, ok ? "backup.done" : "backup.none.exported", "", "", "",
                $"{finalPath}\n{exported} ok, {failed} failed");
            return new BackupRunResult(ok, finalPath, manifest, exported, failed,
                ok ? (failed == 0 ? "backup.done" : "backup.partial") : "backup.none.exported");
        }
        catch (OperationCanceledException) { return new BackupRunResult(false, "", null, 0, 0, "op.cancelled", true); }
        catch (Exception ex)
        {
            // Any other exception is logged and added to history, and all packages are counted as
            // failed.
            _log.Error("backup", "backup failed", ex.ToString());
            _history.Add(HistoryKind.Backup, false, "backup.failed", "", "", "", ex.Message);
            return new BackupRunResult(false, "", null, 0, packages.Count, ex.Message);
        }
        finally { try { Directory.Delete(staging, true); } catch { } }
    }

    /// <summary>
    /// Joins the extension-less published and original names before sanitizing; oem12.inf and
    /// netwifi.inf give "oem12_netwifi".
    /// </summary>
    internal static string FolderName(DriverPackage p)
        => PathSafety.Sanitize(Path.GetFileNameWithoutExtension(p.PublishedName) + "_" + Path.GetFileNameWithoutExtension(p.OriginalName));

    /// <summary>
    /// Sorts files case-insensitively and keys them by forward-slash relative path. Only the
    /// root-level Manifest.json and Checksums.json are skipped; files with those names in
    /// subfolders are hashed.
    /// </summary>
    internal static async Task<ChecksumFile> HashTreeAsync(string root, CancellationToken ct)
    {
        var sums = new ChecksumFile();
        var files = PathSafety.EnumerateFilesNoLinks(root).OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            var rel = Path.GetRelativePath(root, f).Replace('\\', '/');
            if (rel == "Manifest.json" || rel == "Checksums.json") continue;
            sums.Files[rel] = await Sha256Async(f, ct);
        }
        return sums;
    }

    /// <summary>
    /// Streams the file asynchronously with a 64 KB buffer and returns the hash as lowercase hex.
    /// </summary>
    public static async Task<string> Sha256Async(string file, CancellationToken ct = default)
    {
        await using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        return Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct));
    }

    /// <summary>
    /// Copies files only, so empty directories are not recreated. Because overwrite is false, an
    /// existing target file throws; cancellation is checked before each file.
    /// </summary>
    private static void CopyTree(string src, string dst, CancellationToken ct)
    {
        foreach (var f in PathSafety.EnumerateFilesNoLinks(src))
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(dst, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(f, target, overwrite: false);
        }
    }

    /// <summary>
    /// A missing or invalid manifest only clears ManifestOk and does not stop the hash check.
    /// Missing checksums or another algorithm stop it with an error. Missing files are not counted
    /// in FilesChecked, but mismatched ones are. Any exception ends up in Error rather than being
    /// thrown.
    /// </summary>
    public async Task<VerifyReport> VerifyAsync(string backupFolder, CancellationToken ct = default)
    {
        var rep = new VerifyReport();
        try
        {
            var mpath = Path.Combine(backupFolder, "Manifest.json");
            var manifest = ReadManifest(mpath);
            rep.ManifestOk = manifest != null;
            var sumsPath = Path.Combine(backupFolder, "Checksums.json");
            if (!File.Exists(sumsPath)) { rep.Error = "no-checksums"; return rep; }
            var sums = JsonSerializer.Deserialize<ChecksumFile>(await File.ReadAllTextAsync(sumsPath, ct)) ?? new ChecksumFile();
            // Version gate — refuse to verify against unknown hash algorithms.
            if (!sums.Algorithm.Equals("SHA-256", StringComparison.OrdinalIgnoreCase))
            { rep.Error = "unknown-algorithm"; return rep; }
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (rel, hash) in sums.Files)
            {
                ct.ThrowIfCancellationRequested();
                var abs = PathSafety.SafeCombine(backupFolder, rel);
                // Stores the normalized relative path, so listed names still match the enumeration
                // below when separators differ.
                listed.Add(Path.GetRelativePath(backupFolder, abs).Replace('\\', '/'));
                if (!File.Exists(abs)) { rep.Missing.Add(rel); continue; }
                var h = await Sha256Async(abs, ct);
                if (!string.Equals(h, hash, StringComparison.OrdinalIgnoreCase)) rep.Mismatched.Add(rel);
                rep.FilesChecked++;
            }
            // Every file on disk that is not in the checksum list is reported as unlisted, except
            // the two root-level metadata files.
            foreach (var f in PathSafety.EnumerateFilesNoLinks(backupFolder))
            {
                var rel = Path.GetRelativePath(backupFolder, f).Replace('\\', '/');
                if (rel != "Manifest.json" && rel != "Checksums.json" && !listed.Contains(rel))
                    rep.Unlisted.Add(rel);
            }
        }
        catch (Exception ex) { rep.Error = ex.Message; }
        return rep;
    }

    private async Task<VerifyReport> VerifyZipAsync(string zipPath, CancellationToken ct)
    {
        // Extracts into a uniquely named folder under staging, which is deleted afterwards;
        // extraction failures become the report's Error.
        var tmp = Path.Combine(_paths.Staging, "verify-" + Guid.NewGuid().ToString("N"));
        try { SafeZip.Extract(zipPath, tmp); return await VerifyAsync(tmp, ct); }
        catch (Exception ex) { return new VerifyReport { Error = ex.Message }; }
        finally { try { Directory.Delete(tmp, true); } catch { } }
    }

    public static BackupManifest? ReadManifest(string file)
    {
        try
        {
            // Returns null for a missing file, one over 50 MiB, unreadable JSON or a Format other
            // than "RalnoVex Backup".
            if (!File.Exists(file) || new FileInfo(file).Length > 50 * 1024 * 1024) return null;
            var m = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(file), Json);
            return m?.Format == "RalnoVex Backup" ? m : null;
        }
        catch { return null; }
    }

    /// <summary>Read just Manifest.json out of a zip backup without extracting the whole archive.</summary>
    public static BackupManifest? ReadManifestFromZip(string zip)
    {
        try
        {
            using var za = ZipFile.OpenRead(zip);
            var e = za.GetEntry("Manifest.json");
            // The size limit is checked against the entry's uncompressed Length before it is read.
            if (e is null || e.Length > 50 * 1024 * 1024) return null;
            using var s = e.Open();
            var m = JsonSerializer.Deserialize<BackupManifest>(s, Json);
            return m?.Format == "RalnoVex Backup" ? m : null;
        }
        catch { return null; }
    }

    public List<BackupInfo> ListBackups(string root)
    {
        var list = new List<BackupInfo>();
        if (!Directory.Exists(root)) return list;
        foreach (var d in Directory.GetDirectories(root))
        {
            // Skips unfinished .partial copies and reparse points; only entries with a valid
            // manifest are listed.
            if (d.EndsWith(".partial") || PathSafety.IsReparsePoint(d)) continue;
            var m = ReadManifest(Path.Combine(d, "Manifest.json"));
            if (m != null) list.Add(new BackupInfo(d, false, m, PathSafety.DirectorySize(d)));
        }
        foreach (var f in Directory.GetFiles(root, "*.zip"))
        {
            var m = ReadManifestFromZip(f);
            if (m != null) list.Add(new BackupInfo(f, true, m, new FileInfo(f).Length));
        }
        // Newest first by manifest CreatedAt, which ApplyRetention relies on.
        return list.OrderByDescending(b => b.Manifest.CreatedAt).ToList();
    }

    public List<string> ApplyRetention(string root, int keep, long maxBytes)
    {
        var removed = new List<string>();
        var all = ListBackups(root);
        long total = all.Sum(b => b.SizeBytes);
        // Keep the most recent first-slot; delete oldest first.
        for (int i = all.Count - 1; i >= 1; i--)
        {
            var b = all[i];
            // Stops at the first index below keep once the total fits within maxBytes. With five
            // backups, keep 3 and a total within the limit, indexes 4 and 3 are deleted and the
            // loop stops at 2. Over the size limit it keeps deleting newer backups, down to index
            // 1. A failed delete does not lower the total, so the loop moves on to the next one.
            if (i < keep && total <= maxBytes) break;
            try
            {
                if (b.IsZip) File.Delete(b.Path); else Directory.Delete(b.Path, true);
                total -= b.SizeBytes;
                removed.Add(b.Path);
            }
            catch (Exception ex) { _log.Warn("backup", "retention delete failed", new { b.Path, ex.Message }); }
        }
        return removed;
    }

    /// <summary>
    /// Stamped into each new manifest.
    /// </summary>
    public static string AppVersion { get; set; } = "1.0.0";

    /// <summary>
    /// Used when the mode is Critical, replacing any caller categories.
    /// </summary>
    public static readonly DeviceCategory[] CriticalCategories =
    [
        DeviceCategory.Network, DeviceCategory.WiFi, DeviceCategory.StorageController,
        DeviceCategory.Nvme, DeviceCategory.Chipset, DeviceCategory.Bluetooth,
    ];

    /// <summary>
    /// Indented output with enums as strings, used for writing and reading manifests and the other
    /// JSON files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}

/// <summary>
/// Extracts an archive while enforcing an entry-count limit, a size limit and path containment.
/// </summary>
public static class SafeZip
{
    /// <summary>Reject oversized/zip-bomb archives and any path traversal on extraction.</summary>
    public const long MaxTotalBytes = 20L * 1024 * 1024 * 1024;  // 20 GB
    public const int MaxEntries = 200_000;

    public static void Extract(string zip, string destination)
    {
        Directory.CreateDirectory(destination);
        using var za = ZipFile.OpenRead(zip);
        // The entry count is checked before anything is extracted.
        if (za.Entries.Count > MaxEntries) throw new InvalidDataException("too many entries");
        long total = 0;
        foreach (var e in za.Entries)
        {
            // Sums the declared uncompressed sizes. It throws once the running total passes the
            // limit, which can happen after earlier entries are already on disk.
            total += e.Length;
            if (total > MaxTotalBytes) throw new InvalidDataException("archive too large");
            // Each entry path goes through SafeCombine before anything is written.
            var dest = PathSafety.SafeCombine(destination, e.FullName.Replace('/', Path.DirectorySeparatorChar));
            // Entries whose names end in '/' are directories.
            if (e.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(dest);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Because overwrite is false, a duplicate entry name throws.
            e.ExtractToFile(dest, overwrite: false);
        }
    }
}
