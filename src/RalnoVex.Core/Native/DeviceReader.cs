using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using static RalnoVex.Core.Native.NativeMethods;

namespace RalnoVex.Core.Native;

/// <summary>Walks the SetupAPI device list and reads unified device properties.</summary>
internal sealed class DeviceReader : IDisposable
{
    private readonly IntPtr _set;
    private uint _index;

    public DeviceReader(bool presentOnly)
    {
        _set = SetupDiGetClassDevsW(IntPtr.Zero, null, IntPtr.Zero, DIGCF_ALLCLASSES | (presentOnly ? DIGCF_PRESENT : 0));
        if (_set == INVALID_HANDLE_VALUE) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public bool Next(out SP_DEVINFO_DATA data)
    {
        data = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
        if (SetupDiEnumDeviceInfo(_set, _index, ref data)) { _index++; return true; }
        int e = Marshal.GetLastWin32Error();
        if (e == ERROR_NO_MORE_ITEMS) return false;
        throw new Win32Exception(e);
    }

    public string InstanceId(ref SP_DEVINFO_DATA data)
    {
        var buf = new char[1024];
        return SetupDiGetDeviceInstanceIdW(_set, ref data, buf, buf.Length, out int n) ? new string(buf, 0, Math.Max(0, n - 1)) : "";
    }

    public string String(ref SP_DEVINFO_DATA data, DEVPROPKEY key)
        => Read(ref data, key, DEVPROP_TYPE_STRING) is { } b ? Encoding.Unicode.GetString(b).TrimEnd('\0') : "";

    public List<string> StringList(ref SP_DEVINFO_DATA data, DEVPROPKEY key)
        => Read(ref data, key, DEVPROP_TYPE_STRING_LIST) is { } b
            ? Encoding.Unicode.GetString(b).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList()
            : new List<string>();

    public DateTime? FileTime(ref SP_DEVINFO_DATA data, DEVPROPKEY key)
        => Read(ref data, key, DEVPROP_TYPE_FILETIME) is { Length: 8 } b ? DateTime.FromFileTimeUtc(BitConverter.ToInt64(b)) : null;

    public bool? Bool(ref SP_DEVINFO_DATA data, DEVPROPKEY key)
        => Read(ref data, key, DEVPROP_TYPE_BOOLEAN) is { Length: >= 1 } b ? b[0] != 0 : null;

    public uint? UInt(ref SP_DEVINFO_DATA data, DEVPROPKEY key)
        => Read(ref data, key, DEVPROP_TYPE_UINT32) is { Length: 4 } b ? BitConverter.ToUInt32(b) : null;

    /// <summary>DevNode status flags and problem code of an attached device.</summary>
    public (uint status, uint problem) Status(ref SP_DEVINFO_DATA data)
        => CM_Get_DevNode_Status(out uint status, out uint problem, data.DevInst, 0) == CR_SUCCESS ? (status, problem) : (0u, 0u);

    private byte[]? Read(ref SP_DEVINFO_DATA data, DEVPROPKEY key, uint expected)
    {
        SetupDiGetDevicePropertyW(_set, ref data, ref key, out uint type, null, 0, out int size, 0);
        if (size <= 0 || type != expected) return null;
        var buf = new byte[size];
        return SetupDiGetDevicePropertyW(_set, ref data, ref key, out type, buf, size, out _, 0) ? buf : null;
    }

    /// <summary>FileRepository folder of a published package (oemNN.inf), or "" when the store has no such package.</summary>
    public static string DriverStoreLocation(string publishedName)
    {
        var buf = new char[1024];
        if (!SetupGetInfDriverStoreLocationW(publishedName, IntPtr.Zero, null, buf, buf.Length, out int n)) return "";
        var inf = new string(buf, 0, Math.Max(0, n - 1));
        return Path.GetDirectoryName(inf) ?? "";
    }

    public void Dispose() => SetupDiDestroyDeviceInfoList(_set);
}
