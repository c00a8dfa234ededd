/*
 * Registers the core services, each as a singleton, so every consumer resolved from one provider
 * shares the same instance. The caller's AppPaths is registered as a ready-made instance and also
 * feeds the Log factory. Registrations are grouped into settings and history, device and driver
 * inventory, the update pipeline, and backup, restore and management. Each implementation's
 * constructor dependencies are left for the container to resolve.
 */
using RalnoVex.Core.Infra;
using RalnoVex.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace RalnoVex.Core;

/// <summary>
/// Dependency injection wiring for the core services. One place to see the
/// whole object graph.
/// </summary>
public static class ServiceRegistration
{
    public static IServiceCollection AddRalnoVexCore(this IServiceCollection services, AppPaths paths)
    {
        services.AddSingleton(paths);
        // The factory ignores the provider and reads the logs path from the captured paths, so Log
        // is built once, on first resolution.
        services.AddSingleton(_ => new Log(paths.Logs, true));
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IHistoryStore, HistoryStore>();

        // Device + driver inventory
        services.AddSingleton<ISystemInfoService, SystemInfoService>();
        services.AddSingleton<IHardwareDetectionService, HardwareDetectionService>();
        services.AddSingleton<IDriverStoreService, DriverStoreService>();
        services.AddSingleton<IInventoryService, InventoryService>();

        // Update pipeline
        services.AddSingleton<ElevationClient>();
        services.AddSingleton<UpdateCatalogClient>();
        services.AddSingleton<CatalogSource>();
        services.AddSingleton<IUpdateEngine, UpdateEngine>();
        services.AddSingleton<IUpdateInstaller, UpdateInstaller>();

        // Backup / restore / management
        services.AddSingleton<IBackupService, BackupService>();
        services.AddSingleton<IRestoreService, RestoreService>();
        services.AddSingleton<IDriverStoreManager, DriverStoreManager>();
        services.AddSingleton<ISnapshotService, SnapshotService>();
        services.AddSingleton<ISchedulerService, SchedulerService>();
        services.AddSingleton<IRescueService, RescueService>();
        // Returning the same collection lets the caller chain further registrations.
        return services;
    }
}
