/*
 * Outcome of an operation: success flag, message, reboot need, code and detail, with Ok and Fail
 * shortcuts, where Fail never asks for a reboot.
 */
using RalnoVex.Core.Services;

namespace RalnoVex.Core.Models;

public sealed record OperationResult(bool Success, string Message, bool RebootRequired = false, int Code = 0, string Detail = "")
{
    public static OperationResult Ok(string msg = "", bool reboot = false) => new(true, msg, reboot);
    public static OperationResult Fail(string msg, int code = 0, string detail = "") => new(false, msg, false, code, detail);
}
