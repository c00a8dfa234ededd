/*
 * Defines plain data types describing a backup. BackupManifest records the source machine, the
 * backup mode, the packages held and a verification state. ChecksumFile maps file names to hashes.
 * BackupInfo and BackupRunResult are immutable records for a located backup and for the outcome of
 * a backup run.
 */
using System.IO.Compression;
using System.Text.Json;
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>
/// Backup manifest — describes the machine and the driver packages a backup holds.
/// </summary>
public sealed class BackupManifest
{
    /// <summary>
    /// Format and FormatVersion start with fixed values, so every new manifest carries them unless
    /// a caller overwrites them.
    /// </summary>
    public string Format { get; set; } = "RalnoVex Backup";
    public int FormatVersion { get; set; } = 1;
    public string AppVersion { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string ComputerName { get; set; } = "";
    public string Windows { get; set; } = "";
    public string Architecture { get; set; } = "";
    public int Build { get; set; }
    public int Ubr { get; set; }
    public string Id { get; set; } = "";
    public BackupMode Mode { get; set; }
    public List<BackupEntry> Packages { get; set; } = new();
    public string Note { get; set; } = "Contains exported third-party driver packages only: no manufacturer apps, firmware, settings or Windows inbox drivers.";

    /// <summary>
    /// Verified starts false and VerifiedAt starts null, so a new manifest counts as unverified
    /// until both are set.
    /// </summary>
    public bool Verified { get; set; }
    public DateTime? VerifiedAt { get; set; }
}

public sealed class ChecksumFile
{
    public string Algorithm { get; set; } = "SHA-256";
    /// <summary>
    /// The comparer is case-insensitive, so "Driver.inf" and "driver.inf" address the same entry.
    /// </summary>
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// What a backup folder (or .zip) holds.
/// </summary>
public sealed record BackupInfo(string Path, bool IsZip, BackupManifest Manifest, long SizeBytes);

/// <summary>
/// Cancelled defaults to false, so callers only pass it when a run was cancelled.
/// </summary>
public sealed record BackupRunResult(
    bool Success,
    string Path,
    BackupManifest Manifest,
    int Exported,
    int Failed,
    string Message,
    bool Cancelled = false);
