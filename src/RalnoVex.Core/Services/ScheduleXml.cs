/*
 * Builds the Task Scheduler registration XML for the backup task as a string. A calendar trigger
 * starts today at the given time and repeats daily, weekly on one weekday, or monthly on the first
 * such weekday in all twelve months. The action runs the given executable with Argument as the
 * given user at the highest available run level.
 */
using System.Xml.Linq;

namespace RalnoVex.Core.Services;

public enum ScheduleFrequency { Off, Daily, Weekly, Monthly }

/// <summary>Task Scheduler XML for the periodic backup task: the program started with <see cref="Argument"/>.</summary>
public static class ScheduleXml
{
    public const string Argument = "--scheduled-backup";
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <param name="frequency">Daily, Weekly or Monthly (the first given weekday of each month).</param>
    /// <param name="time">HH:mm</param>
    public static string Build(string frequency, string time, DayOfWeek day, string exe, string user)
    {
        // Every element is placed in the task namespace that the Task Scheduler schema expects.
        XElement E(string name, params object[] content) => new(Ns + name, content);
        var days = E("DaysOfWeek", E(day.ToString()));
        var schedule = frequency switch
        {
            "Daily" => E("ScheduleByDay", E("DaysInterval", 1)),
            "Weekly" => E("ScheduleByWeek", E("WeeksInterval", 1), days),
            "Monthly" => E("ScheduleByMonthDayOfWeek", E("Weeks", E("Week", 1)), days,
                E("Months", System.Globalization.DateTimeFormatInfo.InvariantInfo.MonthNames.Where(m => m.Length > 0).Select(m => E(m)))),
            _ => throw new ArgumentException("frequency " + frequency),
        };
        var task = E("Task", new XAttribute("version", "1.2"),
            E("RegistrationInfo", E("Description", "RalnoVex driver store backup")),
            E("Triggers", E("CalendarTrigger", E("StartBoundary", string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{DateTime.Today:yyyy-MM-dd}T{time}:00")), E("Enabled", true), schedule)),
            E("Principals", E("Principal", new XAttribute("id", "Author"),
                E("UserId", user), E("LogonType", "S4U"), E("RunLevel", "HighestAvailable"))),
            E("Settings",
                E("MultipleInstancesPolicy", "IgnoreNew"),
                E("DisallowStartIfOnBatteries", false),
                E("StopIfGoingOnBatteries", false),
                E("StartWhenAvailable", true),
                E("ExecutionTimeLimit", "PT2H"),
                E("Enabled", true)),
            E("Actions", new XAttribute("Context", "Author"),
                E("Exec", E("Command", exe), E("Arguments", Argument))));
        // XElement's ToString leaves out the XML declaration, so it is added here by hand.
        return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" + task;
    }
}
