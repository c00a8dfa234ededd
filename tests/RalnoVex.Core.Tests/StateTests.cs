/*
 * Tests stored and computed state: history that survives reloading, settings that survive
 * reloading or fall back to defaults, health counts and the rating of each device, and the
 * localized string tables. The stores are built a second time on the same env paths, to show the
 * data comes back from disk and not from memory.
 */
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.Core.Tests;

public class StateTests
{
    [Fact]
    public void History_survives_a_new_instance_and_filters_by_kind()
    {
        using var env = new TestEnv();
        var first = new HistoryStore(env.Paths, env.Get<Log>());
        first.Add(HistoryKind.Backup, true, "backup.done", detail: "one");
        first.Add(HistoryKind.Backup, false, "backup.failed");
        first.Add(HistoryKind.Update, true, "upd.result.installed", "NIC", "1.0", "2.0", "inf", reboot: true);
        // A torn last line is appended; the second store still loads the three complete entries.
        File.AppendAllText(env.Paths.History, "{torn\n");

        var second = new HistoryStore(env.Paths, env.Get<Log>());
        var all = second.Recent();
        // Ids follow the order of adding, 1 to 3, and Recent returns the newest first.
        Assert.Equal([3L, 2L, 1L], all.Select(e => e.Id));
        var upd = all[0];
        Assert.Equal((HistoryKind.Update, "NIC", "1.0", "2.0", true), (upd.Kind, upd.Device, upd.OldVersion, upd.NewVersion, upd.RebootRequired));
        Assert.Equal(2, second.Recent(10, HistoryKind.Backup).Count);
        Assert.Single(second.Recent(1));
        // The latest successful backup is entry 1, because entry 2 failed; a kind with no
        // successes gives null.
        Assert.Equal(all[2].Time, second.LastSuccessful(HistoryKind.Backup));
        Assert.Null(second.LastSuccessful(HistoryKind.Restore));
    }

    [Fact]
    public void Settings_survive_a_new_instance_and_a_broken_file_gives_defaults()
    {
        using var env = new TestEnv();
        var s = env.Get<ISettingsService>();
        int changed = 0;
        s.Changed += (_, _) => changed++;
        s.Update(v => { v.Schedule = ScheduleFrequency.Weekly; v.ExcludedDevices.Add("PCI\\1"); v.Theme = ThemeChoice.Dark; });
        // One Update call with three changes raises Changed once.
        Assert.Equal(1, changed);

        var again = new SettingsService(env.Paths, env.Get<Log>()).Value;
        Assert.Equal((ScheduleFrequency.Weekly, ThemeChoice.Dark), (again.Schedule, again.Theme));
        Assert.Equal(["PCI\\1"], again.ExcludedDevices);

        // An unparsable settings file yields defaults: schedule Off and UseWindowsUpdate true.
        File.WriteAllText(env.Paths.Settings, "{ not json");
        var fresh = new SettingsService(env.Paths, env.Get<Log>()).Value;
        Assert.Equal(ScheduleFrequency.Off, fresh.Schedule);
        Assert.True(fresh.UseWindowsUpdate);
    }

    [Fact]
    public void Health_counts_problems_missing_and_attention_of_present_devices()
    {
        using var env = new TestEnv();
        var inv = env.Get<IInventoryService>();
        var devices = new List<DeviceInfo>
        {
            TestEnv.Device("ok1", "A", "oem1.inf"), TestEnv.Device("ok2", "B", "net.inf"), TestEnv.Device("ok3", "C", "hid.inf"),
            TestEnv.Device("ok4", "D", "usb.inf"), TestEnv.Device("ok5", "E", "disk.inf"),
            TestEnv.Device("bad", "F", "oem2.inf", problem: ProblemCodes.FailedStart),
            TestEnv.Device("missing", "G", problem: ProblemCodes.FailedInstall),
            TestEnv.Device("off", "H", "oem3.inf", problem: ProblemCodes.Disabled),
            TestEnv.Device("phantom", "I", "oem4.inf", problem: ProblemCodes.Phantom),
            TestEnv.Device("gone", "J", "oem5.inf", problem: ProblemCodes.FailedStart, present: false),
        };
        // Ten devices, and "gone" is not present, so 9 are present. The one problem is "bad";
        // "missing" has no driver and counts as Missing; "off" is disabled and counts as
        // Attention. "phantom" is in none of these counts or in Healthy.
        var h = inv.ComputeHealth(new Inventory { Devices = devices }, verifiedUpdates: 1);

        Assert.Equal((9, 1, 1, 1, 1), (h.PresentDevices, h.Problems, h.Missing, h.Attention, h.VerifiedUpdates));
        // The expected percent is 55, with 5 healthy devices out of 9 present.
        Assert.Equal(55, h.Percent);
        Assert.Equal(5, h.Healthy);
        // An empty inventory gives a null percent rather than zero.
        Assert.Null(inv.ComputeHealth(new Inventory(), 0).Percent);

        var withUpdate = new HashSet<string> { "ok1" };
        // The update set is keyed by the first argument given to TestEnv.Device, so "ok1" marks
        // devices[0].
        Assert.Equal(DeviceHealth.UpdateAvailable, inv.HealthOf(devices[0], withUpdate));
        Assert.Equal(DeviceHealth.Problem, inv.HealthOf(devices[5], withUpdate));
        Assert.Equal(DeviceHealth.Attention, inv.HealthOf(devices[7], withUpdate));
        // The phantom device and the absent device that has a problem both rate Good.
        Assert.Equal(DeviceHealth.Good, inv.HealthOf(devices[8], withUpdate));
        Assert.Equal(DeviceHealth.Good, inv.HealthOf(devices[9], withUpdate));
        // An empty class GUID gives Unknown.
        var unknown = TestEnv.Device("u", "K", classGuid: "");
        Assert.Equal(DeviceHealth.Unknown, inv.HealthOf(unknown, withUpdate));
        // An oemN.inf driver counts as third-party, and net.inf does not.
        Assert.True(devices[0].IsThirdParty);
        Assert.False(devices[1].IsThirdParty);
        // Disabled is kept apart from HasProblem.
        Assert.True(devices[7].IsDisabled && !devices[7].HasProblem);
    }

    [Fact]
    public void String_table_loads_through_Loc_and_fills_placeholders()
    {
        // Every language has every English key, with the English value's placeholders.
        var en = Loc.LoadTable("en");
        // Each language must have exactly the English keys, and for each key the same placeholders
        // in any order.
        foreach (var lang in Loc.Languages)
        {
            var table = Loc.LoadTable(lang);
            Assert.Equal(en.Keys.Order(), table.Keys.Order());
            foreach (var (key, value) in table) Assert.Equal((key, Placeholders(en[key])), (key, Placeholders(value)));
        }

        // Loc.Instance is shared, so the language is saved and restored in finally.
        var language = Loc.Instance.Language;
        try
        {
            Loc.Instance.SetLanguage("en");
            Assert.Equal("Back up 3 driver packages to D:\\B?", Loc.F("bk.confirm", 3, "D:\\B"));
            Loc.Instance.SetLanguage("nl");
            Assert.Equal("Instellingen", Loc.T("nav.settings"));
            Loc.Instance.SetLanguage("de");
            Assert.Equal("Einstellungen", Loc.T("nav.settings"));
            // A key missing from the table comes back as the key itself.
            Assert.Equal("no.such.key", Loc.T("no.such.key"));
        }
        finally { Loc.Instance.SetLanguage(language); }
    }

    /// <summary>
    /// Collects {digit…} tokens, including format suffixes, and sorts them, so "{1} {0}" and "{0}
    /// {1}" compare equal.
    /// </summary>
    private static string Placeholders(string text)
        => string.Join(" ", System.Text.RegularExpressions.Regex.Matches(text, @"\{\d+[^}]*\}").Select(m => m.Value).Order());
}
