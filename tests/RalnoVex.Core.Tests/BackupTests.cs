/*
 * Tests the backup service in a disposable TestEnv sandbox, resolving services through env.Get.
 * The tests cover choosing packages by mode, creating a backup when every export fails, checking
 * files against their checksums, and listing and pruning backups. Each test builds its own
 * environment, so files and history never carry over between tests. Inv supplies a small inventory
 * with one device tied to one package, which several tests reuse.
 */
using System.IO.Compression;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.Core.Tests;

public class BackupTests
{
    /// <summary>
    /// One present device whose driver is oem3.inf, and one package with that published name whose
    /// device status is Started, so the package has a user.
    /// </summary>
    private static Inventory Inv() => new()
    {
        ScannedAt = DateTime.Now,
        System = new SystemInfo { ComputerName = "PC1", Architecture = "x64", Build = 22631 },
        Devices = [TestEnv.Device("PCI\\1", "PCI\\VEN_8086&DEV_1533", "oem3.inf", "1.0.0.0")],
        Packages = [TestEnv.Package("oem3.inf", "e1i.inf", "1.0.0.0", new DateTime(2020, 1, 1), deviceStatus: "Started")],
    };

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Create_records_a_package_that_did_not_export_and_leaves_a_verified_backup(bool zip)
    {
        using var env = new TestEnv();
        var backup = env.Get<IBackupService>();
        var inv = Inv();
        var root = env.Dir("dest");

        // The selection comes from SelectPackages in Full mode, so the single package in Inv is
        // the one attempted.
        var r = await backup.CreateAsync(inv, BackupMode.Full, backup.SelectPackages(inv, BackupMode.Full), root, zip, elevatedAlready: true);

        // pnputil is not on this machine: the export fails and the backup says so.
        Assert.False(r.Success);
        Assert.Equal("backup.none.exported", r.Message);
        // No package exported and one failed; with nothing exported, Success is false and the
        // message key is "backup.none.exported".
        Assert.Equal((0, 1), (r.Exported, r.Failed));
        var entry = Assert.Single(r.Manifest.Packages);
        Assert.False(entry.Exported);
        Assert.NotEmpty(entry.ExportMessage);
        // The entry records the names of the inventory devices that use the package, even when its
        // export failed.
        Assert.Equal(["Device PCI\\1"], entry.DeviceNames);
        // The zip flag alone decides whether the result is an archive or a folder.
        Assert.Equal(zip, r.Path.EndsWith(".zip"));

        var listed = Assert.Single(backup.ListBackups(root));
        Assert.Equal(zip, listed.IsZip);
        // The backup is still listed with a verified manifest although nothing exported, so the
        // manifest and checksums are written regardless.
        Assert.True(listed.Manifest.Verified);
        Assert.Equal("PC1", listed.Manifest.ComputerName);
        var h = Assert.Single(env.Get<IHistoryStore>().Recent(10, HistoryKind.Backup));
        Assert.False(h.Success);
        Assert.Equal("backup.none.exported", h.Message);
        // Any working folder used under Staging during creation is gone once CreateAsync returns.
        Assert.Empty(Directory.GetDirectories(env.Paths.Staging));
    }

    [Fact]
    public void SelectPackages_full_critical_and_by_name_or_category()
    {
        using var env = new TestEnv();
        var backup = env.Get<IBackupService>();
        var inv = Inv();
        var audio = TestEnv.Device("HDAUDIO\\1", "HDAUDIO\\FUNC_01&VEN_10EC&DEV_0236", "oem9.inf");
        audio.Category = DeviceCategory.Audio;
        inv.Devices.Add(audio);
        inv.Packages.Add(TestEnv.Package("oem9.inf", "rt.inf", "6.0", new DateTime(2021, 1, 1)));
        inv.Packages.Add(TestEnv.Package("oem10.inf", "old.inf", "1.0", new DateTime(2019, 1, 1)));

        // Full takes all three packages, including oem10.inf, which no device uses.
        Assert.Equal(3, backup.SelectPackages(inv, BackupMode.Full).Count);
        // Critical keeps only oem3.inf here; the audio package and the unused package are left
        // out.
        Assert.Equal(["oem3.inf"], backup.SelectPackages(inv, BackupMode.Critical).Select(p => p.PublishedName));
        // Selective with a category list keeps packages whose devices are in those categories.
        Assert.Equal(["oem9.inf"], backup.SelectPackages(inv, BackupMode.Selective, null, [DeviceCategory.Audio]).Select(p => p.PublishedName));
        // Names match published names without regard to case: "OEM10.INF" selects oem10.inf.
        Assert.Equal(["oem10.inf"], backup.SelectPackages(inv, BackupMode.Selective, ["OEM10.INF"]).Select(p => p.PublishedName));
    }

    [Fact]
    public async Task Create_with_nothing_selected_does_nothing()
    {
        using var env = new TestEnv();
        // An empty selection returns early with Success false and the key "backup.nothing".
        var r = await env.Get<IBackupService>().CreateAsync(Inv(), BackupMode.Selective, [], env.Dir("dest"), false, elevatedAlready: true);
        Assert.False(r.Success);
        Assert.Equal("backup.nothing", r.Message);
    }

    [Fact]
    public async Task Verify_finds_a_changed_a_missing_and_an_extra_file()
    {
        using var env = new TestEnv();
        var folder = await TestEnv.WriteBackup(env.Dir("b"), new BackupManifest { CreatedAt = DateTime.Now }, new()
        {
            ["Drivers/a/a.inf"] = "a", ["Drivers/b/b.inf"] = "b", ["Drivers/c/c.sys"] = "c",
        });
        var backup = env.Get<IBackupService>();
        // A freshly written backup verifies clean before anything is changed.
        Assert.True((await backup.VerifyAsync(folder)).Ok);

        File.WriteAllText(Path.Combine(folder, "Drivers/a/a.inf"), "changed");
        File.Delete(Path.Combine(folder, "Drivers/b/b.inf"));
        File.WriteAllText(Path.Combine(folder, "Drivers/c/extra.dll"), "x");
        var rep = await backup.VerifyAsync(folder);

        Assert.False(rep.Ok);
        Assert.Equal(["Drivers/a/a.inf"], rep.Mismatched);
        Assert.Equal(["Drivers/b/b.inf"], rep.Missing);
        Assert.Equal(["Drivers/c/extra.dll"], rep.Unlisted);
        // FilesChecked counts listed files that were present: a and c make 2. b is reported
        // missing and is not counted, and extra.dll appears only as unlisted.
        Assert.Equal(2, rep.FilesChecked);
    }

    [Fact]
    public async Task Verify_refuses_a_listed_path_outside_the_backup_and_a_missing_checksum_file()
    {
        using var env = new TestEnv();
        var folder = await TestEnv.WriteBackup(env.Dir("b"), new BackupManifest(), new() { ["x.inf"] = "x" });
        // The checksum list is replaced with one naming a path that climbs out of the backup
        // folder; verification stops with an error instead of reading that path.
        File.WriteAllText(Path.Combine(folder, "Checksums.json"), """{"Algorithm":"SHA-256","Files":{"../outside.txt":"00"}}""");
        Assert.StartsWith("Path escapes", (await env.Get<IBackupService>().VerifyAsync(folder)).Error);

        File.Delete(Path.Combine(folder, "Checksums.json"));
        Assert.Equal("no-checksums", (await env.Get<IBackupService>().VerifyAsync(folder)).Error);
    }

    [Fact]
    public async Task List_and_retention_keep_the_newest_and_respect_the_size_limit()
    {
        using var env = new TestEnv();
        var root = env.Dir("dest");
        // Four backups b1 to b4, each with one 1000-character file, whose CreatedAt grows with i.
        for (int i = 1; i <= 4; i++)
            await TestEnv.WriteBackup(Path.Combine(root, "b" + i), new BackupManifest { CreatedAt = new DateTime(2026, 1, i) },
                new() { ["Drivers/x/x.inf"] = new string('x', 1000) });
        Directory.CreateDirectory(Path.Combine(root, "not-a-backup"));
        Directory.CreateDirectory(Path.Combine(root, "b5.partial"));
        // A folder without a manifest and one ending in ".partial" are not listed; b6.zip is a
        // copy of b4 and shares its CreatedAt.
        ZipFile.CreateFromDirectory(Path.Combine(root, "b4"), Path.Combine(root, "b6.zip"));
        var backup = env.Get<IBackupService>();

        // Newest first by manifest CreatedAt; the zip is listed next to the folder it copies.
        Assert.Equal(["b4", "b6.zip", "b3", "b2", "b1"], backup.ListBackups(root).Select(b => Path.GetFileName(b.Path)));

        // Keeping 3 of the 5 listed backups removes the two oldest, b1 and b2.
        var removed = backup.ApplyRetention(root, 3, long.MaxValue);
        Assert.Equal(["b1", "b2"], removed.Select(Path.GetFileName));
        // b6.zip and b3 are removed. b4 stays, even though on its own it is also over the 1-byte
        // limit.
        removed = backup.ApplyRetention(root, 10, 1);   // over the size limit: all but the newest go
        Assert.Equal(2, removed.Count);
        Assert.Equal(["b4"], backup.ListBackups(root).Select(b => Path.GetFileName(b.Path)));
    }
}
