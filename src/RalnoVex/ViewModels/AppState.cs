using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalnoVex.Controls;
using RalnoVex.Core.Services;

namespace RalnoVex.ViewModels;

/// <summary>What the pages share: one busy job at a time with progress and cancel, the toast, navigation.</summary>
public sealed partial class AppState : ObservableObject
{
    private readonly Log _log;
    private CancellationTokenSource? _cts;
    private int _toastId;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _busyText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BusyIndeterminate))] private double _busyProgress = -1;
    [ObservableProperty] private string _toast = "";

    public bool BusyIndeterminate => BusyProgress < 0;

    /// <summary>Switches the shell to the page with this key; set by the shell.</summary>
    public Action<string>? Navigate { get; set; }

    public AppState(Log log) => _log = log;

    /// <summary>Runs a job behind the busy overlay. Cancel ends it quietly; a failure is shown, not thrown.</summary>
    public async Task RunAsync(string key, Func<CancellationToken, Task> work)
    {
        // Only one job runs at a time. A second request is refused with a toast, not queued.
        if (IsBusy) { ShowToast(Loc.T("common.busy")); return; }
        // _cts is set so Cancel can reach the source. The finally block clears it before the using
        // disposes it, so Cancel never touches a disposed source.
        using var cts = _cts = new CancellationTokenSource();
        BusyText = Loc.T(key);
        BusyProgress = -1;
        IsBusy = true;
        // Cancellation shows only if work throws OperationCanceledException. Other errors are
        // logged and shown, never rethrown.
        try { await work(cts.Token); }
        catch (OperationCanceledException) { ShowToast(Loc.T("op.cancelled")); }
        catch (Exception ex)
        {
            _log.Error("ui", key, ex.ToString());
            Dialog.Info(Loc.T(key), Loc.T("common.error"), ex.Message, false);
        }
        finally { IsBusy = false; _cts = null; }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    public void Progress(string text, int done, int total)
    {
        BusyText = text;
        // -1 marks progress as indeterminate. For example, 3 of 12 gives 25.
        BusyProgress = total > 0 ? 100.0 * done / total : -1;
    }

    public async void ShowToast(string text)
    {
        Toast = text;
        // Each toast takes a new id, so an older toast's delay cannot clear a newer toast.
        int mine = ++_toastId;
        await Task.Delay(4000);
        if (mine == _toastId) Toast = "";
    }

    /// <summary>Shows a folder, or a file selected in its folder, in Explorer.</summary>
    public static void OpenFolder(string path)
    {
        // For an existing file, /select opens its folder with the file highlighted. Launch errors
        // are ignored.
        try { Process.Start("explorer.exe", File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\""); }
        catch { }
    }
}
