using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>A backup entry considered for restore, with its compatibility verdict.</summary>
public sealed class RestoreItem
{
    public BackupEntry Entry { get; set; } = new();
    /// <summary>Full path to the backed-up .inf inside the extracted-backup folder.</summary>
    public string InfFullPath { get; set; } = "";
    public RestoreFit Fit { get; set; }
    public bool Signed { get; set; }
    /// <summary>Reason as a translation key, for display in the restore dialog.</summary>
    public string Reason { get; set; } = "";
    /// <summary>Instance IDs on this machine the package applies to.</summary>
    public List<string> MatchedDevices { get; set; } = new();
    /// <summary>Version of the package already installed on this machine, if any.</summary>
    public string InstalledVersion { get; set; } = "";
    /// <summary>
    /// Only Missing or Newer start ticked. Same, Older and NoDevice need the user to choose them.
    /// </summary>
    public bool SelectedByDefault =>
        Fit is RestoreFit.Missing or RestoreFit.Newer;
}

/// <summary>An opened, verified and matched restore session.</summary>
public sealed class RestoreSession
{
    public string SourcePath { get; set; } = "";
    /// <summary>Working folder the backup is read from.</summary>
    public string Folder { get; set; } = "";
    public BackupManifest Manifest { get; set; } = new();
    /// <summary>
    /// Null until VerifyAsync has run, in which case CheckCompatibility treats every file as
    /// intact.
    /// </summary>
    public VerifyReport? Verify { get; set; }
    public List<string> Warnings { get; set; } = new();
    public List<RestoreItem> Items { get; set; } = new();
    /// <summary>
    /// True only when Open unpacked a zip. It tells Close that Folder may be deleted.
    /// </summary>
    public bool Extracted { get; set; }
}

/// <summary>Outcome of a restore run, per item.</summary>
public sealed record RestoreOutcome(
    List<(RestoreItem Item, OpResult Result)> Results,
    bool Cancelled, string? Error)
{
    public int Succeeded => Results.Count(r => r.Result.Success);
    /// <summary>
    /// Counts skipped items too, since they carry a failed result.
    /// </summary>
    public int Failed => Results.Count(r => !r.Result.Success);
    public bool Reboot => Results.Any(r => r.Result.RebootRequired);
}
