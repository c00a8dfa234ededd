/*
 * Operation names placed in ElevatedOp.Kind when an elevated job is built; RestoreService uses
 * RestorePoint, InstallInf and AddToStore, and the string value is what each op carries.
 */
namespace RalnoVex.Core.Services;

public static class OpKind
{
    public const string RestorePoint = "restore-point";
    public const string Export = "export";
    public const string InstallInf = "install-inf";
    public const string AddToStore = "add-to-store";
    public const string Delete = "delete";
    public const string WindowsUpdate = "wu-install";
    public const string Rollback = "rollback";
    public const string ScanDevices = "scan-devices";
    public const string DismAddDriver = "dism-add";
    public const string ScheduleSet = "schedule-set";
    public const string ScheduleRemove = "schedule-remove";
}
