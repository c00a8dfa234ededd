/*
 * Searches for and installs driver updates through the Windows Update Agent's COM objects, created
 * late-bound by ProgID. The search runs on a thread-pool task and maps each not-installed,
 * not-hidden driver update into a WuDriverUpdate. Install gets only update IDs, so it searches
 * again and keeps the matching updates. It then downloads and installs them through the same
 * session, in that order. Both methods turn any exception into a failed result instead of
 * throwing.
 */
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>Result of a Windows Update driver search operation.</summary>
public sealed record WuSearchResult(bool Success, List<WuDriverUpdate>? Updates, string? Error);

/// <summary>Driver search and install through the Windows Update Agent's COM API (Microsoft.Update.Session).</summary>
public static class WindowsUpdateAgent
{
    /// <summary>
    /// Both methods use this one filter, so Install can only pick updates the search would also
    /// list.
    /// </summary>
    private const string Criteria = "IsInstalled=0 and Type='Driver' and IsHidden=0";

    public static Task<WuSearchResult> SearchDriversAsync(CancellationToken ct) => Task.Run(() =>
    {
        try
        {
            dynamic result = Create("Microsoft.Update.Session").CreateUpdateSearcher().Search(Criteria);
            var list = new List<WuDriverUpdate>();
            foreach (dynamic u in result.Updates)
            {
                // A null title becomes "", so the version split below never runs on null.
                string title = u.Title ?? "";
                // MaxDownloadSize is converted to decimal first, then to long. VerDate stays null
                // unless the agent returns a DateTime.
                list.Add(new WuDriverUpdate
                {
                    UpdateId = u.Identity.UpdateID,
                    Title = title,
                    HardwareId = u.DriverHardwareID ?? "",
                    Manufacturer = u.DriverManufacturer ?? "",
                    Provider = u.DriverProvider ?? "",
                    // The agent has no version property; the title ends with it ("Intel - Display - 31.0.101.5186").
                    Version = DriverVersion.ParseVersion(title.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault())?.ToString() ?? "",
                    VerDate = u.DriverVerDate is DateTime d ? d : null,
                    MaxDownloadSize = (long)(decimal)u.MaxDownloadSize,
                });
            }
            return new WuSearchResult(true, list, null);
        }
        catch (Exception ex) { return new WuSearchResult(false, null, ex.Message); }
    }, ct);

    /// <summary>Downloads and installs the offered driver updates with these update IDs (elevated side).</summary>
    public static OpResult Install(List<string> ids)
    {
        try
        {
            dynamic session = Create("Microsoft.Update.Session");
            // Only IDs reach this method, so the offered updates are looked up again. An ID that
            // is no longer offered is skipped without error.
            dynamic found = session.CreateUpdateSearcher().Search(Criteria);
            dynamic updates = Create("Microsoft.Update.UpdateColl");
            foreach (dynamic u in found.Updates)
            {
                string id = u.Identity.UpdateID;
                if (!ids.Contains(id, StringComparer.OrdinalIgnoreCase)) continue;
                // The installer refuses updates whose license has not been accepted, so it is
                // accepted here first.
                if (!(bool)u.EulaAccepted) u.AcceptEula();
                updates.Add(u);
            }
            // Nothing is downloaded when none of the IDs still match.
            if ((int)updates.Count == 0) return new OpResult { Success = false, Message = "wu: update no longer offered" };
            dynamic downloader = session.CreateUpdateDownloader();
            downloader.Updates = updates;
            // The download finishes before the installer runs on the same collection.
            downloader.Download();
            dynamic installer = session.CreateUpdateInstaller();
            installer.Updates = updates;
            dynamic r = installer.Install();
            // Any other code, for example 4, gives a failure message with the HResult in eight hex
            // digits.
            int code = (int)r.ResultCode;   // OperationResultCode: 2 succeeded, 3 succeeded with errors
            return new OpResult
            {
                Success = code is 2 or 3, Code = code, RebootRequired = (bool)r.RebootRequired,
                Message = code is 2 or 3 ? "" : $"wu: result {code} (0x{(int)r.HResult:X8})",
            };
        }
        catch (Exception ex) { return new OpResult { Success = false, Code = ex.HResult, Message = ex.Message }; }
    }

    /// <summary>
    /// Throws PlatformNotSupportedException when the ProgID is not registered or activation returns
    /// null. The callers' catch blocks report this as a failed result.
    /// </summary>
    private static dynamic Create(string progId)
        => Activator.CreateInstance(Type.GetTypeFromProgID(progId) ?? throw new PlatformNotSupportedException(progId + " is not available"))
           ?? throw new PlatformNotSupportedException(progId + " is not available");
}
