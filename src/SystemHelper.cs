/*
 * Static helpers used by the transfer code and the rest of the program. They build per-user and
 * per-machine data folders and slice strings by Shift-JIS byte positions. They also toggle the
 * read-only attribute and check for network paths. Registry values are read by opening the key
 * both through RegistryKey and through native calls. Serial port devices are found through a WMI
 * query under a process-wide mutex.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class SystemHelper
{
    /// <summary>
    /// Standard Windows KEY_READ access mask passed to RegOpenKeyEx.
    /// </summary>
    private const int KEY_READ = 0x20019;

    [DllImport("advapi32", EntryPoint = "RegOpenKeyEx", CharSet = CharSet.Auto)]
    public static extern int RegOpenKeyEx(IntPtr hKey, string subKey, int options, int samDesired, out IntPtr phkResult);

    [DllImport("advapi32", EntryPoint = "RegCloseKey", CharSet = CharSet.Auto)]
    public static extern long RegCloseKey(IntPtr hKey);

    [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegQueryValueEx(IntPtr hKey, string valueName, int reserved, out uint type, StringBuilder data, ref uint dataSize);

    /// <summary>
    /// Allows only one thread at a time to run the WMI search in FindPortDevice.
    /// </summary>
    private static readonly Mutex s_PortLock = new Mutex();

    public static string GetExecutableFolder()
    {
        return Path.GetDirectoryName(Application.ExecutablePath);
    }

    public static string GetAppDataFolder()
    {
        return GetDataFolder(Environment.SpecialFolder.ApplicationData);
    }

    public static string GetCommonAppDataFolder()
    {
        return GetDataFolder(Environment.SpecialFolder.CommonApplicationData);
    }

    public static string GetLocalAppDataFolder()
    {
        return GetDataFolder(Environment.SpecialFolder.LocalApplicationData);
    }

    /// <summary>
    /// Builds the path from a fixed format string plus the special folder, company name and product
    /// name, and creates the folder if it is missing. The check and create run under a lock shared
    /// with any other code that locks typeof(Application).
    /// </summary>
    private static string GetDataFolder(Environment.SpecialFolder folder)
    {
        string path = string.Format(StringDecoder.DecodeString(898561737), Environment.GetFolderPath(folder), Application.CompanyName, Application.ProductName);
        lock (typeof(Application))
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
        return path;
    }

    /// <summary>
    /// Uses the 1-based start of SubstringBytes, so this keeps up to length bytes from the front.
    /// </summary>
    public static string TakeFirstBytes(string text, int length)
    {
        return SubstringBytes(text, 1, length);
    }

    /// <summary>
    /// start is 1-based. For "ABCDE" with start 3 the result is "CDE", and start 6 gives an empty
    /// string. A larger start gives a negative count, and GetString throws.
    /// </summary>
    public static string SkipBytes(string text, int start)
    {
        Encoding encoding = Encoding.GetEncoding("Shift-JIS");
        byte[] bytes = encoding.GetBytes(text);
        return encoding.GetString(bytes, start - 1, bytes.Length - start + 1);
    }

    /// <summary>
    /// start is 1-based and length is capped at the bytes left. For "ABCDE", start 2 with length 10
    /// gives Min(10, 4) = 4, so "BCDE".
    /// </summary>
    public static string SubstringBytes(string text, int start, int length)
    {
        Encoding encoding = Encoding.GetEncoding("Shift-JIS");
        byte[] bytes = encoding.GetBytes(text);
        return encoding.GetString(bytes, start - 1, Math.Min(length, bytes.Length - start + 1));
    }

    /// <summary>
    /// For "ABCDE" with length 2 the result is "DE". A length above the byte count gives a negative
    /// index, and GetString throws.
    /// </summary>
    public static string TakeLastBytes(string text, int length)
    {
        Encoding encoding = Encoding.GetEncoding("Shift-JIS");
        byte[] bytes = encoding.GetBytes(text);
        return encoding.GetString(bytes, bytes.Length - length, length);
    }

    /// <summary>
    /// True for a fixed prefix; otherwise the drive type of the path's root decides.
    /// </summary>
    public static bool IsNetworkPath(string path)
    {
        if (path.StartsWith(StringDecoder.DecodeString(898561727), StringComparison.Ordinal))
        {
            return true;
        }
        DriveInfo drive = new DriveInfo(Path.GetPathRoot(path));
        if (drive.DriveType == DriveType.Network)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Does nothing if the file is missing, and changes only the read-only bit.
    /// </summary>
    public static void SetReadOnly(string path, bool readOnly)
    {
        if (File.Exists(path))
        {
            FileAttributes attributes = File.GetAttributes(path);
            if (readOnly)
            {
                attributes |= FileAttributes.ReadOnly;
                File.SetAttributes(path, attributes);
                return;
            }
            attributes &= ~FileAttributes.ReadOnly;
            File.SetAttributes(path, attributes);
        }
    }

    /// <summary>
    /// Reads the key's non-public handle field by reflection and returns the raw handle, which the
    /// native registry calls need.
    /// </summary>
    private static IntPtr GetRegistryKeyHandle(RegistryKey key)
    {
        FieldInfo field = typeof(RegistryKey).GetField(StringDecoder.DecodeString(898561716), BindingFlags.Instance | BindingFlags.NonPublic);
        SafeHandle handle = (SafeHandle)field.GetValue(key);
        return handle.DangerousGetHandle();
    }

    /// <summary>
    /// The key is opened twice: the managed key lists the value names, and the native handle
    /// queries each value into the StringBuilder. Results follow the order of the names. Any
    /// exception is swallowed, and a key that cannot be opened yields an empty array.
    /// </summary>
    public static string[] ReadRegistryValues()
    {
        RegistryKey localMachine = null;
        RegistryKey subKey = null;
        string[] values = null;
        RegistryPermission permission = new RegistryPermission(RegistryPermissionAccess.Read, StringDecoder.DecodeString(898561699));
        permission.Assert();
        IntPtr hSubKey = IntPtr.Zero;
        IntPtr hLocalMachine = GetRegistryKeyHandle(Registry.LocalMachine);
        uint type = 0;
        // Holds up to 511 characters. size is reset to the capacity in bytes before each query
        // because the call overwrites it.
        StringBuilder data = new StringBuilder(512);
        uint size = 511;
        try
        {
            if (hLocalMachine != IntPtr.Zero)
            {
                int result = RegOpenKeyEx(GetRegistryKeyHandle(Registry.LocalMachine), StringDecoder.DecodeString(898561642), 0, KEY_READ, out hSubKey);
                if (result == 0)
                {
                    localMachine = Registry.LocalMachine;
                    subKey = localMachine.OpenSubKey(StringDecoder.DecodeString(898561642), false);
                    if (subKey != null)
                    {
                        string[] names = subKey.GetValueNames();
                        values = new string[names.Length];
                        for (int i = 0; i < names.Length; i++)
                        {
                            size = (uint)data.Capacity * sizeof(char);
                            data.Length = 0;
                            // The result code is not checked.
                            RegQueryValueEx(hSubKey, names[i], 0, out type, data, ref size);
                            values[i] = data.ToString();
                        }
                    }
                }
            }
        }
        catch
        {
        }
        finally
        {
            // Closes each key and handle that was obtained, then revokes the permission assert
            // made at the start.
            if (localMachine != null)
            {
                localMachine.Close();
            }
            if (subKey != null)
            {
                subKey.Close();
            }
            if (hSubKey != IntPtr.Zero)
            {
                RegCloseKey(hSubKey);
            }
            if (hLocalMachine != IntPtr.Zero)
            {
                RegCloseKey(hLocalMachine);
            }
            CodeAccessPermission.RevertAssert();
        }
        if (values == null)
        {
            values = new string[0];
        }
        return values;
    }

    /// <summary>
    /// Returns false when no device matches the port. Otherwise the ID property is split on '&amp;'
    /// and the first part must contain a fixed text. With strict set, the text before the first '_'
    /// in the last part must also equal a fixed value. Example: for "A&amp;B&amp;XYZ_1" that text
    /// is "XYZ".
    /// </summary>
    public static bool IsMatchingDevice(string portName, bool strict)
    {
        using (ManagementObject device = FindPortDevice(portName))
        {
            if (device == null)
            {
                return false;
            }
            string deviceId = device.GetPropertyValue(StringDecoder.DecodeString(898561614)).ToString();
            string[] parts = deviceId.Split('&');
            if (parts[0].Contains(StringDecoder.DecodeString(898561593)))
            {
                string lastPart = parts[parts.Length - 1];
                string serial = lastPart.Split('_')[0];
                if (!strict || serial == StringDecoder.DecodeString(898561579))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Runs a WMI query and matches each result's caption against the port name. Non-matching
    /// objects are disposed. A matching object is returned undisposed, so the caller owns it, as
    /// the using in IsMatchingDevice shows. Any exception gives null, and the mutex is released on
    /// every path.
    /// </summary>
    public static ManagementObject FindPortDevice(string portName)
    {
        s_PortLock.WaitOne();
        try
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringDecoder.DecodeString(898561566), StringDecoder.DecodeString(898561551)))
                {
                    using (ManagementObjectCollection devices = searcher.Get())
                    foreach (ManagementBaseObject device in devices)
                    {
                        string caption = device.GetPropertyValue(StringDecoder.DecodeString(898561444)).ToString();
                        // Takes the text between the first '(' and the next ')': a caption "Device
                        // (COM3)" yields "COM3". A caption without '(' throws, and the catch
                        // returns null.
                        string name = caption.Split('(')[1];
                        if (name.Split(')')[0] == portName)
                        {
                            return (ManagementObject)device;
                        }
                        device.Dispose();
                    }
                }
            }
            catch
            {
                return null;
            }
        }
        finally
        {
            s_PortLock.ReleaseMutex();
        }
        return null;
    }
}
