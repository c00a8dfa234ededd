/*
 * Enumerations for device models: a device's category, its health level from Good to Problem, how
 * far an update is trusted, and where it comes from.
 */
namespace RalnoVex.Core.Models;

public enum DeviceCategory { Processor, Chipset, Display, Audio, Network, WiFi, Bluetooth, Usb, StorageController, Nvme, Disk, Monitor, Printer, Camera, Input, Pci, System, Software, Other }

public enum DeviceHealth { Good, Unknown, UpdateAvailable, Attention, Problem }

public enum UpdateConfidence { Verified, Certified, CompatibleLocal, Alternative }

public enum UpdateSourceKind { WindowsUpdate, UpdateCatalog, DriverStore, LocalRepository }
