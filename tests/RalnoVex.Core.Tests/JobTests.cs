/*
 * Tests the elevated-job pipeline. JobValidator checks every op and where the result file goes.
 * ElevationClient.RunHelperAsync decodes a payload, validates it, runs it and returns an exit
 * code. ScheduleXml builds the XML of the scheduled task. Payload encodes a job the way the helper
 * reads it, so the helper tests go through the same decoding path.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using RalnoVex.Core.Services;

namespace RalnoVex.Core.Tests;

public class JobTests
{
    /// <summary>
    /// The job is serialized to UTF-8 JSON bytes and then Base64-encoded into one string argument.
    /// </summary>
    private static string Payload(ElevatedJob job) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(job));

    [Fact]
    public void Validator_checks_the_result_location_and_each_op()
    {
        using var env = new TestEnv();
        var result = Path.Combine(env.Paths.Jobs, "x.result.json");
        // V wraps the ops in a job whose result file is in the Jobs directory; it returns null
        // when the job is valid, or a reason string.
        string? V(params ElevatedOp[] ops) => JobValidator.Validate(new ElevatedJob { ResultFile = result, Ops = [.. ops] });
        var inf = Path.Combine(env.Dir("pkg"), "a.inf");
        File.WriteAllText(inf, "");
        var image = env.Dir("image");
        // The config folder under Windows\System32 is what makes this directory acceptable as a
        // dism-add image; the bare root is rejected below.
        Directory.CreateDirectory(Path.Combine(image, "Windows", "System32", "config"));

        // All accepted: delete with a bare oemN.inf name, export with an upper-case name,
        // install-inf with an existing file, wu-install with GUID ids, and schedule-set as
        // frequency|HH:mm|day.
        Assert.Null(V(new ElevatedOp { Kind = "delete", Target = "oem12.inf" },
            new ElevatedOp { Kind = "export", Target = "OEM3.INF", Destination = env.Root },
            new ElevatedOp { Kind = "install-inf", Target = inf },
            new ElevatedOp { Kind = "wu-install", Ids = [Guid.NewGuid().ToString()] },
            new ElevatedOp { Kind = "rollback", Target = "PCI\\VEN_1&DEV_2\\3" },
            new ElevatedOp { Kind = "schedule-set", Target = "Weekly|03:00|Sunday" },
            new ElevatedOp { Kind = "dism-add", Target = image, Destination = env.Root },
            new ElevatedOp { Kind = "restore-point", Target = "RalnoVex" }));

        // Delete is refused for a name that is not an oemN.inf name, and for a name carrying path
        // parts.
        Assert.NotNull(V(new ElevatedOp { Kind = "delete", Target = "e1i.inf" }));
        Assert.NotNull(V(new ElevatedOp { Kind = "delete", Target = "..\\oem1.inf" }));
        Assert.NotNull(V(new ElevatedOp { Kind = "install-inf", Target = inf + ".missing.inf" }));
        // Refused although it resolves to the same existing file, because the path contains "..".
        Assert.NotNull(V(new ElevatedOp { Kind = "install-inf", Target = Path.Combine(env.Root, "pkg", "..", "pkg", "a.inf") }));
        // Also refused: a non-GUID update id, an unknown frequency, hour 24, an image without the
        // config folder, an unknown op kind, and a job with no ops.
        Assert.NotNull(V(new ElevatedOp { Kind = "wu-install", Ids = ["not-a-guid"] }));
        Assert.NotNull(V(new ElevatedOp { Kind = "schedule-set", Target = "Hourly|03:00|Sunday" }));
        Assert.NotNull(V(new ElevatedOp { Kind = "schedule-set", Target = "Daily|24:00|Sunday" }));
        Assert.NotNull(V(new ElevatedOp { Kind = "dism-add", Target = env.Root, Destination = env.Root }));
        Assert.NotNull(V(new ElevatedOp { Kind = "format-disk" }));
        Assert.NotNull(V());

        // A result file outside the Jobs directory is refused with "result location", whatever the
        // ops are.
        Assert.Equal("result location", JobValidator.Validate(new ElevatedJob
            { ResultFile = Path.Combine(env.Root, "x.result.json"), Ops = [new() { Kind = "scan-devices" }] }));
        File.WriteAllText(result, "");
        // A result file that already exists is refused in the same way.
        Assert.Equal("result location", V(new ElevatedOp { Kind = "scan-devices" }));
    }

    [Fact]
    public async Task Elevated_helper_runs_the_job_and_writes_its_result()
    {
        using var env = new TestEnv();
        var log = env.Get<Log>();
        var job = new ElevatedJob
        {
            ResultFile = Path.Combine(env.Paths.Jobs, "a.result.json"),
            Ops = [new ElevatedOp { Kind = "delete", Target = "oem1.inf", Label = "old" }],
        };

        // Exit code 0 means the job passed validation and ran, even though its only op failed;
        // each result echoes the op's Kind, Target and Label.
        Assert.Equal(0, await ElevationClient.RunHelperAsync(Payload(job), log));
        var result = JsonSerializer.Deserialize<JobResult>(File.ReadAllText(job.ResultFile))!;
        var r = Assert.Single(result.Results);
        Assert.Equal(("delete", "oem1.inf", "old"), (r.Kind, r.Target, r.Label));
        Assert.False(r.Success);   // SetupAPI is not on this machine
        Assert.False(result.AllSucceeded);

        var forged = new ElevatedJob { ResultFile = Path.Combine(env.Paths.Jobs, "b.result.json"), Ops = [new() { Kind = "delete", Target = "C:\\x.inf" }] };
        // A delete with a full path fails validation: exit code 1, and a result file is still
        // written carrying the error.
        Assert.Equal(1, await ElevationClient.RunHelperAsync(Payload(forged), log));
        Assert.StartsWith("invalid op delete", JsonSerializer.Deserialize<JobResult>(File.ReadAllText(forged.ResultFile))!.Error);

        // Exit code 2 is returned both for text that is not Base64 and for a result path outside
        // Jobs, which keeps these apart from an invalid op.
        Assert.Equal(2, await ElevationClient.RunHelperAsync("not base64!", log));
        Assert.Equal(2, await ElevationClient.RunHelperAsync(Payload(new ElevatedJob { ResultFile = "/tmp/elsewhere.result.json", Ops = forged.Ops }), log));
    }

    [Theory]
    [InlineData("Daily", "ScheduleByDay")]
    [InlineData("Weekly", "ScheduleByWeek")]
    [InlineData("Monthly", "ScheduleByMonthDayOfWeek")]
    public void Schedule_xml_starts_the_scheduled_backup(string frequency, string element)
    {
        // The current culture is saved and restored in finally, so the switch below cannot leak
        // into other tests.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("th-TH");   // Buddhist calendar: the year would read 25xx
        string xml;
        try { xml = ScheduleXml.Build(frequency, "03:30", DayOfWeek.Tuesday, @"C:\Program Files\RalnoVex\RalnoVex.exe", "PC\\anna & co"); }
        finally { CultureInfo.CurrentCulture = culture; }
        // The declaration states UTF-16.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-16\"?>", xml);
        var doc = XDocument.Parse(xml);
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var exec = doc.Descendants(ns + "Exec").Single();
        Assert.Equal(@"C:\Program Files\RalnoVex\RalnoVex.exe", exec.Element(ns + "Command")!.Value);
        Assert.Equal(ScheduleXml.Argument, exec.Element(ns + "Arguments")!.Value);
        // The start boundary is today's date in invariant yyyy-MM-dd form, followed by the time
        // with seconds added.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T03:30:00", doc.Descendants(ns + "StartBoundary").Single().Value);
        // A user id containing a backslash and an ampersand comes back unchanged after XML
        // escaping and parsing.
        Assert.Equal("PC\\anna & co", doc.Descendants(ns + "UserId").Single().Value);
        var schedule = doc.Descendants(ns + element).Single();
        if (frequency != "Daily") Assert.NotNull(schedule.Descendants(ns + "Tuesday").SingleOrDefault());
        // A monthly schedule lists all twelve months.
        if (frequency == "Monthly") Assert.Equal(12, schedule.Element(ns + "Months")!.Elements().Count());
        // An unsupported frequency throws instead of producing XML.
        Assert.Throws<ArgumentException>(() => ScheduleXml.Build("Hourly", "03:30", DayOfWeek.Monday, "x", "y"));
    }
}
