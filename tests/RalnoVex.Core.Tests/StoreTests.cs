/*
 * Tests driver-store analysis: rating packages for cleanup risk, and parsing pnputil output in XML
 * and in text form. It also tests saving, listing, comparing and deleting snapshots, and writing
 * CSV, HTML and JSON reports. Old and New are two fixed dates used to make older and newer
 * versions of one package.
 */
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.Core.Tests;

public class StoreTests
{
    private static readonly DateTime Old = new(2020, 1, 1), New = new(2024, 1, 1);

    [Fact]
    public void Cleanup_rates_every_branch()
    {
        // Packages are grouped by original INF name and provider, so a newer member of the same
        // group counts as a replacement.
        var packages = new List<DriverPackage>
        {
            TestEnv.Package("oem1.inf", "used.inf", "1.0", Old, cls: "Media", deviceStatus: "Started"),
            TestEnv.Package("oem2.inf", "gone.inf", "1.0", Old, cls: "Media", deviceStatus: "Disconnected"),
            TestEnv.Package("oem3.inf", "gone.inf", "2.0", New, cls: "Media", deviceStatus: "Disconnected"),
            TestEnv.Package("oem4.inf", "lone.inf", "1.0", Old, cls: "Media", deviceStatus: "Disconnected"),
            TestEnv.Package("oem5.inf", "snd.inf", "1.0", Old, cls: "Media"),
            TestEnv.Package("oem6.inf", "snd.inf", "2.0", New, cls: "Media", deviceStatus: "Started"),
            TestEnv.Package("oem7.inf", "nic.inf", "1.0", Old, cls: "Net"),
            TestEnv.Package("oem8.inf", "nic.inf", "2.0", New, cls: "Net", deviceStatus: "Started"),
            TestEnv.Package("oem9.inf", "spare.inf", "1.0", Old, cls: "Media"),
            TestEnv.Package("oem10.inf", "disk.inf", "1.0", Old, cls: "DiskDrive"),
            // Same INF name from another vendor is no replacement.
            TestEnv.Package("oem11.inf", "spare.inf", "9.0", New, provider: "Other", cls: "Media"),
        };

        var rated = CleanupAnalyzer.Analyze(packages).ToDictionary(c => c.Package.PublishedName);

        // A Started device makes the package Blocked.
        Assert.Equal((CleanupRisk.Blocked, "clean.reason.inuse"), (rated["oem1.inf"].Risk, rated["oem1.inf"].ReasonKey));
        // Disconnected, with a newer same-name package, gives Medium and records the newer
        // version.
        Assert.Equal((CleanupRisk.Medium, "clean.reason.disconnected.newer"), (rated["oem2.inf"].Risk, rated["oem2.inf"].ReasonKey));
        Assert.Equal("2.0", rated["oem2.inf"].NewerVersion);
        // Disconnected, with no other version, gives High.
        Assert.Equal((CleanupRisk.High, "clean.reason.disconnected.only"), (rated["oem4.inf"].Risk, rated["oem4.inf"].ReasonKey));
        // Unused and older than a same-name package in the Media class gives Low.
        Assert.Equal((CleanupRisk.Low, "clean.reason.older"), (rated["oem5.inf"].Risk, rated["oem5.inf"].ReasonKey));
        // The same case in the Net class is raised to Medium with the "critical" reason.
        Assert.Equal((CleanupRisk.Medium, "clean.reason.older.critical"), (rated["oem7.inf"].Risk, rated["oem7.inf"].ReasonKey));
        // Unused with no replacement gives Medium for Media and High for DiskDrive; oem11 does not
        // replace oem9 because its provider differs.
        Assert.Equal((CleanupRisk.Medium, "clean.reason.unused.only"), (rated["oem9.inf"].Risk, rated["oem9.inf"].ReasonKey));
        Assert.Equal((CleanupRisk.High, "clean.reason.unused.only"), (rated["oem10.inf"].Risk, rated["oem10.inf"].ReasonKey));
        Assert.Equal("clean.usage.disconnected", rated["oem2.inf"].UsageKey);
        // Analyze returns the packages ordered from the lowest risk up.
        Assert.Equal(CleanupRisk.Low, CleanupAnalyzer.Analyze(packages)[0].Risk);   // safest first
    }

    [Fact]
    public void Pnputil_xml_gives_packages_with_their_devices()
    {
        // DriverVersion holds a date and a version separated by a space, and each device carries
        // its own status.
        var xml = """
            <?xml version="1.0"?>
            <PnpUtil>
              <Driver DriverName="oem12.inf">
                <OriginalName>rt640x64.inf</OriginalName>
                <ProviderName>Realtek</ProviderName>
                <ClassName>Net</ClassName>
                <ClassGuid>{4d36e972-e325-11ce-bfc1-08002be10318}</ClassGuid>
                <DriverVersion>06/21/2023 10.63.1014.2023</DriverVersion>
                <SignerName>Microsoft Windows Hardware Compatibility Publisher</SignerName>
                <Devices>
                  <Device InstanceId="PCI\VEN_10EC&amp;DEV_8168\01"><DeviceDescription>Realtek PCIe GbE</DeviceDescription><Status>Started</Status></Device>
                  <Device InstanceId="PCI\VEN_10EC&amp;DEV_8168\02"><DeviceDescription>Realtek PCIe GbE</DeviceDescription><Status>Disconnected</Status></Device>
                </Devices>
              </Driver>
              <Driver DriverName="oem13.inf"><OriginalName>old.inf</OriginalName><DriverVersion>1/2/2019 1.0</DriverVersion></Driver>
            </PnpUtil>
            """;
        var list = DriverStoreService.ParseXml(xml);

        Assert.Equal(2, list.Count);
        var p = list[0];
        // The date is read as month/day/year and split from the version text.
        Assert.Equal(("oem12.inf", "rt640x64.inf", "Realtek", "10.63.1014.2023", new DateTime(2023, 6, 21)),
            (p.PublishedName, p.OriginalName, p.Provider, p.Version, p.Date!.Value));
        Assert.Equal(2, p.Devices.Count);
        // One Started device makes the package in use by a present device; a driver with no
        // Devices element is not in use.
        Assert.True(p.InUseByPresentDevice);
        Assert.False(list[1].InUse);
        Assert.Equal(new DateTime(2019, 1, 2), list[1].Date);
    }

    [Fact]
    public void Pnputil_text_gives_packages_and_skips_other_blocks()
    {
        // Blocks are separated by blank lines; the header block and the two-field block at the end
        // are skipped.
        var text = "Microsoft PnP Utility\r\n\r\n" +
                   "Published Name:     oem4.inf\r\nOriginal Name:      nvhda.inf\r\nProvider Name:      NVIDIA\r\nClass Name:         Media\r\n" +
                   "Class GUID:         {4d36e96c-e325-11ce-bfc1-08002be10318}\r\nDriver Version:     01/05/2024 1.4.0.1\r\nSigner Name:        Microsoft Windows Hardware Compatibility Publisher\r\n\r\n" +
                   "Published Name:     oem5.inf\r\nOriginal Name:      short.inf\r\n";
        var p = Assert.Single(DriverStoreService.ParseText(text));
        Assert.Equal(("oem4.inf", "nvhda.inf", "NVIDIA", "Media", "1.4.0.1", new DateTime(2024, 1, 5)),
            (p.PublishedName, p.OriginalName, p.Provider, p.ClassName, p.Version, p.Date!.Value));
        Assert.StartsWith("Microsoft Windows", p.Signer);
    }

    [Fact]
    public void Snapshots_save_list_compare_and_delete()
    {
        using var env = new TestEnv();
        var snaps = env.Get<ISnapshotService>();
        // GONE is not present, so it is left out of the device count and of the removed devices.
        var before = new Inventory
        {
            ScannedAt = new DateTime(2026, 1, 1, 10, 0, 0),
            Devices = [TestEnv.Device("A", "X", "oem1.inf", "1.0"), TestEnv.Device("B", "Y"), TestEnv.Device("GONE", "Z", present: false)],
            Packages = [TestEnv.Package("oem1.inf", "a.inf", "1.0", Old)],
        };
        var after = new Inventory
        {
            ScannedAt = new DateTime(2026, 2, 1, 10, 0, 0),
            Devices = [TestEnv.Device("A", "X", "oem2.inf", "2.0"), TestEnv.Device("C", "W", problem: 28)],
            Packages = [TestEnv.Package("oem2.inf", "a.inf", "2.0", New)],
        };
        // A's problem code changes, which counts as one status change next to its driver change.
        after.Devices[0].ProblemCode = 10;

        var saved = snaps.Save(before, "before update");
        snaps.Save(after, "");
        var list = snaps.List();
        // The snapshot saved later, which was also scanned later, is listed first; an empty label
        // is kept as it is.
        Assert.Equal(["", "before update"], list.Select(s => s.Label));
        // Two devices: the absent one is not counted.
        Assert.Equal(2, list[1].Devices);

        // Comparing the loaded "before" with "after": C added, B removed, A's driver changed, and
        // the packages swapped.
        var cmp = SnapshotService.Compare(snaps.Load(saved.Path)!, after);
        Assert.Equal(["C"], cmp.AddedDevices.Select(d => d.InstanceId));
        Assert.Equal(["B"], cmp.RemovedDevices.Select(d => d.InstanceId));
        Assert.Equal("2.0", Assert.Single(cmp.DriverChanged).After.DriverVersion);
        Assert.Single(cmp.StatusChanged);
        Assert.Equal(["oem2.inf"], cmp.AddedPackages.Select(p => p.PublishedName));
        Assert.Equal(["oem1.inf"], cmp.RemovedPackages.Select(p => p.PublishedName));
        // Comparing an inventory with itself gives an empty result.
        Assert.True(SnapshotService.Compare(after, after).Empty);

        var outside = Path.Combine(env.Root, "keep.json");
        File.WriteAllText(outside, "{}");
        // A path outside the snapshot store is left alone.
        snaps.Delete(outside);
        Assert.True(File.Exists(outside));
        snaps.Delete(saved.Path);
        Assert.Single(snaps.List());
        // Saving writes a "snap.saved" history entry.
        Assert.Equal("snap.saved", env.Get<IHistoryStore>().Recent(10, HistoryKind.Snapshot)[0].Message);
    }

    [Fact]
    public void Reports_csv_html_and_json()
    {
        using var env = new TestEnv();
        var inv = new Inventory
        {
            ScannedAt = DateTime.Now,
            System = new SystemInfo { ComputerName = "PC<1>", Build = 22631, Ubr = 4460 },
            Devices = [TestEnv.Device("A", "PCI\\VEN_1", "oem1.inf", "1.0"), TestEnv.Device("B", "PCI\\VEN_2", problem: 43), TestEnv.Device("OFF", "X", present: false)],
        };
        inv.Devices[0].Name = "Quote \"NIC\"";
        var csv = Path.Combine(env.Root, "r.csv");
        var html = Path.Combine(env.Root, "r.html");
        var json = Path.Combine(env.Root, "r.json");

        ReportService.WriteCsv(inv, csv);
        // The translator turns each key into "[key]", so the page shows keys such as "[prob.43]"
        // directly.
        ReportService.WriteHtml(inv, env.Get<IInventoryService>().ComputeHealth(inv, 0), html, k => "[" + k + "]");
        ReportService.WriteJson(inv, json);

        var lines = File.ReadAllLines(csv);
        Assert.Equal(3, lines.Length);   // header and the two present devices
        // Fields are quoted and inner quotes doubled; the next assertion shows semicolons as
        // separators.
        Assert.Contains("\"Quote \"\"NIC\"\"\"", lines[2]);
        Assert.Contains("\"Problem\";43", lines[1]);
        var page = File.ReadAllText(html);
        // The computer name is HTML-escaped.
        Assert.Contains("PC&lt;1&gt;", page);
        // Build and UBR are joined with a dot.
        Assert.Contains("22631.4460", page);
        Assert.Contains("[prob.43]", page);
        // One of the two present devices is healthy, so the page shows 50%.
        Assert.Contains("50%", page);
        // The JSON holds the category as its enum name.
        Assert.Contains("\"Category\": \"Network\"", File.ReadAllText(json));
    }
}
