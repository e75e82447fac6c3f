/*
 * Launches the Python device script on the given port name and collects each line it prints into a
 * list shared with the output thread. A test can then wait for a number of reports before reading
 * them, and Dispose ends the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

/// <summary>
/// Runs stubs/device.py on a port in the working folder and collects the lines it reports.
/// </summary>
internal sealed class DeviceStandIn : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = new List<string>();

    public DeviceStandIn(string port)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "device.py")))
        {
            root = Path.GetDirectoryName(root);
        }
        // -u stops Python from buffering its output, so each line reaches OutputDataReceived as
        // soon as it is printed.
        ProcessStartInfo start = new ProcessStartInfo("python3", "-u \"" + Path.Combine(root, "stubs", "device.py") + "\" " + port + " out");
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        process = Process.Start(start);
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        // Waits up to 500 × 10 ms = 5 s for a file named after the port to appear in the working
        // folder.
        for (int i = 0; i < 500 && !File.Exists(port); i++)
        {
            Thread.Sleep(10);
        }
    }

    /// <summary>The lines reported so far, after the first one that names the pseudo-terminal.</summary>
    public string[] Reports(int expected)
    {
        // Needs expected + 1 lines because the first is dropped. After 100 × 50 ms = 5 s it
        // returns whatever has arrived, so callers assert the length themselves.
        for (int i = 0; i < 100 && Count() < expected + 1; i++)
        {
            Thread.Sleep(50);
        }
        lock (lines) return lines.Skip(1).ToArray();
    }

    private int Count()
    {
        lock (lines) return lines.Count;
    }

    public void Dispose()
    {
        Process.Start("kill", "-TERM " + process.Id).WaitForExit();
        process.WaitForExit();
    }
}
