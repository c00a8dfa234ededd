namespace RalnoVex.Core.Services;

/// <summary>Where the program keeps its data. The folders are created on construction.</summary>
public sealed class AppPaths
{
    public string DataRoot { get; }
    public string Logs => Path.Combine(DataRoot, "Logs");
    public string Cache => Path.Combine(DataRoot, "Cache");
    public string Staging => Path.Combine(DataRoot, "Staging");
    /// <summary>Elevated job results; <see cref="JobValidator"/> insists on the name "Jobs".</summary>
    public string Jobs => Path.Combine(DataRoot, "Jobs");
    public string Snapshots => Path.Combine(DataRoot, "Snapshots");
    public string Settings => Path.Combine(DataRoot, "settings.json");
    public string History => Path.Combine(DataRoot, "history.jsonl");
    public string LastInventory => Path.Combine(DataRoot, "last-inventory.json");
    public string DefaultBackupRoot { get; }

    /// <summary>
    /// A null argument falls back to LocalApplicationData\RalnoVex for data and
    /// MyDocuments\"RalnoVex Backups" for backups.
    /// </summary>
    public AppPaths(string? dataRoot = null, string? defaultBackupRoot = null)
    {
        DataRoot = dataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVex");
        DefaultBackupRoot = defaultBackupRoot
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RalnoVex Backups");
        // Only these folders are created. DefaultBackupRoot is not created here, and neither are
        // the settings, history and inventory files.
        foreach (var d in new[] { DataRoot, Logs, Cache, Staging, Jobs, Snapshots })
            Directory.CreateDirectory(d);
    }
}
