/*
 * Win32 declarations for device-change notifications, SetupAPI device enumeration and reading a
 * device's registry value, usable on Windows only. The SetupAPI calls fit the usual order: get a
 * class device set, open an interface in it, read its detail and device info, open the device
 * registry key, query a value, then close the key and destroy the set. The structs mirror the
 * native layouts, and every cbSize field has to be set by the caller before a call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The Win32 declarations MainForm2 uses for device-change notifications and for reading a
/// device's registry value. They exist on Windows only.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Flags combine with OR: both together give 0x12, which selects present devices listed by
    /// interface class.
    /// </summary>
    [Flags]
    public enum SetupFlags
    {
        DIGCF_PRESENT = 0x02,
        DIGCF_DEVICEINTERFACE = 0x10
    }

    public enum ConfigScope
    {
        DICS_FLAG_GLOBAL = 0x01
    }

    public enum RegistryKind
    {
        DIREG_DEV = 0x01
    }

    public enum RegistryAccess
    {
        /// <summary>
        /// Read access for the key opened by SetupDiOpenDevRegKey.
        /// </summary>
        KEY_READ = 0x20019
    }

    public enum RegistryValueKind2
    {
        /// <summary>
        /// Compared with the type that RegQueryValueEx returns, to check that the value is a
        /// string.
        /// </summary>
        REG_SZ = 1
    }

    /// <summary>DEV_BROADCAST_PORT: the header of a port notification and the port's name.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BroadcastHeader
    {
        /// <summary>
        /// Total size of the notification, header plus name.
        /// </summary>
        public int dbcp_size;
        public int dbcp_devicetype;
        public int dbcp_reserved;
        /// <summary>
        /// SizeConst fixes an inline buffer of 255 characters for the port name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string dbcp_name;
    }

    /// <summary>DEV_BROADCAST_DEVICEINTERFACE: a device interface notification, or its filter.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DeviceInterfaceBroadcast
    {
        public int dbcc_size;
        public int dbcc_devicetype;
        public int dbcc_reserved;
        /// <summary>
        /// The interface class to be notified about when the struct is used as a filter.
        /// </summary>
        public Guid dbcc_classguid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string dbcc_name;
    }

    /// <summary>SP_DEVICE_INTERFACE_DATA</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceInterfaceData
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf of this struct before the call, or the call fails.
        /// </summary>
        public int cbSize;
        public Guid InterfaceClassGuid;
        public int Flags;
        /// <summary>
        /// IntPtr makes the struct size differ between 32-bit and 64-bit processes, so cbSize must
        /// be computed at run time.
        /// </summary>
        public IntPtr Reserved;
    }

    /// <summary>SP_DEVINFO_DATA</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceInfoData
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    /// <summary>SP_DEVICE_INTERFACE_DETAIL_DATA</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct DeviceInterfaceDetail
    {
        /// <summary>
        /// Win32 wants the size of the fixed header here, not of the whole buffer: 8 in a 64-bit
        /// process, 4 plus Marshal.SystemDefaultCharSize in a 32-bit one.
        /// </summary>
        public int cbSize;
        /// <summary>
        /// Inline buffer of 256 characters; a longer path does not fit, and the size passed to
        /// SetupDiGetDeviceInterfaceDetail should match it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DevicePath;
    }

    /// <summary>
    /// Returns a handle that must later go to UnregisterDeviceNotification; IntPtr.Zero means
    /// failure.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterDeviceNotification(IntPtr handle);

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, int enumerator, IntPtr hwndParent, uint flags);

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetupDiOpenDeviceInterface(IntPtr deviceInfoSet, StringBuilder devicePath, uint openFlags, ref DeviceInterfaceData deviceInterfaceData);

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref DeviceInterfaceData deviceInterfaceData, ref DeviceInterfaceDetail deviceInterfaceDetailData, uint deviceInterfaceDetailDataSize, out uint requiredSize, ref DeviceInfoData deviceInfoData);

    /// <summary>
    /// The key handle is returned as UIntPtr; a failed open gives INVALID_HANDLE_VALUE rather than
    /// zero.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern UIntPtr SetupDiOpenDevRegKey(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, int scope, int hwProfile, int keyType, int samDesired);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    /// <summary>
    /// Returns a Win32 error code, 0 on success; dataSize is in bytes on the way in and out, and a
    /// buffer that is too small gives ERROR_MORE_DATA.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW", SetLastError = true)]
    public static extern int RegQueryValueEx(UIntPtr hKey, string valueName, int reserved, out uint type, StringBuilder data, ref uint dataSize);

    /// <summary>
    /// Closes the key from SetupDiOpenDevRegKey; call it once the value has been read.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int RegCloseKey(UIntPtr hKey);
}
