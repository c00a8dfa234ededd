namespace RalnoVex.Core.Services;

public enum ScheduleFrequency { Off, Daily, Weekly, Monthly }
