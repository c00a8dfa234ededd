/*
 * Service contracts that the core code is written against: backup, driver store, hardware
 * detection, history, inventory, rescue, restore, scheduling, settings, snapshots, system info and
 * updates. Implementations receive each other through their constructors, as RestoreService takes
 * an IBackupService and an IHistoryStore and calls its VerifyAsync. Progress goes through
 * IProgress tuples whose shape differs by service, and most of the async calls accept a
 * CancellationToken.
 */
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

public interface IBackupService
{
    /// <summary>
    /// Returns a package list in the same shape CreateAsync takes, so the two calls can be chained.
    /// </summary>
    IReadOnlyList<DriverPackage> SelectPackages(Inventory inv, BackupMode mode, IEnumerable<string>? publishedNames = null, IEnumerable<DeviceCategory>? categories = null);
    Task<BackupRunResult> CreateAsync(Inventory inv, BackupMode mode, IReadOnlyList<DriverPackage> packages, string destinationRoot, bool zip, IProgress<(string,int,int)>? progress = null, CancellationToken ct = default, bool elevatedAlready = false);
    List<BackupInfo> ListBackups(string root);
    Task<VerifyReport> VerifyAsync(string backupFolder, CancellationToken ct = default);
    List<string> ApplyRetention(string root, int keep, long maxBytes);
}

public interface IDriverStoreManager
{
    Task<List<(DriverPackage Pkg, OpResult Result)>> DeleteAsync(IReadOnlyList<DriverPackage> packages, IProgress<(int done, int total, string current)>? progress = null, CancellationToken ct = default);
    Task<JobResult> AddPackagesAsync(IEnumerable<string> infPaths, bool install, CancellationToken ct = default);
}

public interface IDriverStoreService
{
    Task<List<DriverPackage>> EnumerateAsync(CancellationToken ct = default);
    void ResolveSizes(IEnumerable<DriverPackage> packages, CancellationToken ct = default);
}

public interface IHardwareDetectionService
{
    List<DeviceInfo> Enumerate(bool includeDisconnected, IProgress<string>? progress = null, CancellationToken ct = default);
}

public interface IHistoryStore
{
    /// <summary>
    /// In HistoryStore each entry's id is one more than the largest stored id, and a failed write
    /// is logged rather than thrown to the caller.
    /// </summary>
    void Add(HistoryKind kind, bool success, string message, string device = "", string oldVersion = "", string newVersion = "", string detail = "", bool reboot = false);
    /// <summary>
    /// Newest first and at most limit entries; a null kind means all kinds.
    /// </summary>
    List<HistoryEntry> Recent(int limit = 500, HistoryKind? kind = null);
    /// <summary>
    /// Time of the newest successful entry of that kind, or null when there is none.
    /// </summary>
    DateTime? LastSuccessful(HistoryKind kind);
}

public interface IInventoryService
{
    Inventory? Current { get; }
    bool CurrentIsFromCache { get; }
    event EventHandler? Changed;
    Task<Inventory> ScanAsync(IProgress<string>? progress = null, CancellationToken ct = default);
    Inventory? LoadCached();
    HealthScore ComputeHealth(Inventory inv, int verifiedUpdates);
    DeviceHealth HealthOf(DeviceInfo d, IReadOnlySet<string> devicesWithVerifiedUpdate);
}

public interface IRescueService
{
    /// <summary>Rescue kit: the drivers of the chosen categories in one folder.</summary>
    Task<(BackupRunResult result, bool copiedPortable, string target)> CreateAsync(Inventory inv, IEnumerable<DeviceCategory> categories, string target, bool copyPortable, IProgress<(string, int, int)>? progress = null, CancellationToken ct = default);

    /// <summary>Adds the drivers in a folder to a Windows image.</summary>
    Task<JobResult> InjectOfflineAsync(string imageRoot, string driverFolder, CancellationToken ct = default);
}

/// <summary>
/// Calls follow one session: Open, VerifyAsync, CheckCompatibility, RestoreAsync, then Close.
/// CheckCompatibility reads the report VerifyAsync stored, so verifying first is what lets damaged
/// packages be marked. Close deletes an extracted copy.
/// </summary>
public interface IRestoreService
{
    RestoreSession Open(string path);
    Task VerifyAsync(RestoreSession s, CancellationToken ct = default);
    void CheckCompatibility(RestoreSession s, Inventory current);
    Task<RestoreOutcome> RestoreAsync(RestoreSession s, IEnumerable<RestoreItem> items, bool createRestorePoint, IProgress<(int,int,string)>? progress = null, CancellationToken ct = default);
    void Close(RestoreSession s);
}

public interface ISchedulerService
{
    Task<bool> TaskExistsAsync();
    Task<OperationResult> ApplyAsync(AppSettings s);
}

public interface ISettingsService
{
    AppSettings Value { get; }
    void Save();
    void Update(Action<AppSettings> change);
    event EventHandler? Changed;
}

public interface ISnapshotService
{
    SnapshotInfo Save(Inventory inv, string label);
    List<SnapshotInfo> List();
    Inventory? Load(string path);
    void Delete(string path);
}

public interface ISystemInfoService { SystemInfo Read(); }

public interface IUpdateEngine
{
    UpdateScanResult? Last { get; }
    Task<UpdateScanResult> CheckAsync(Inventory inv, IProgress<string>? progress = null, CancellationToken ct = default);
    Task<UpdateCandidate> PrepareCatalogAsync(UpdateCandidate pending, Inventory inv, CancellationToken ct);
}

public interface IUpdateInstaller
{
    Task<InstallOutcome> InstallAsync(IReadOnlyList<UpdateCandidate> items, bool restorePoint, IProgress<(int,int,string)>? progress = null, CancellationToken ct = default);
    Task<OpResult> RollbackAsync(DeviceInfo device, CancellationToken ct = default);
}
