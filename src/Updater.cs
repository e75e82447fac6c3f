/*
 * Holds the start-up pieces: a guard that brings an already running copy of the program to the
 * front, a small form that shows one image file at its own size, and the entry point. The entry
 * point reads a mode from the settings store and runs one of three main forms. Mode 4 runs
 * MainForm, mode 1 runs DriveCopyForm with the first argument or an empty string, and any other
 * value runs MainForm2. Only mode 1 with an argument skips the single-instance check.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

public static class SingleInstanceGuard
{
    [System.Runtime.InteropServices.DllImport("USER32.DLL", EntryPoint = "ShowWindow", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private static extern int ShowWindow(IntPtr hWnd, int nCmdShow);
    [System.Runtime.InteropServices.DllImport("USER32.DLL", EntryPoint = "SetForegroundWindow", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Looks for another process with this process's name. For the first one found, it shows its
    /// main window with 1, the Win32 show-normal command, brings it to the foreground and returns
    /// true so the caller can exit. Returns false when there is none.
    /// </summary>
    public static bool ActivateExistingInstance()
    {
        Process current = Process.GetCurrentProcess();
        Process[] pr = Process.GetProcessesByName(current.ProcessName);
        int currentProcessId = current.Id;
        foreach (Process p in pr)
        {
            if (p.Id != currentProcessId)
            {
                ShowWindow(p.MainWindowHandle, 1);
                SetForegroundWindow(p.MainWindowHandle);
                return true;
            }
        }
        return false;
    }
}

public sealed partial class ImageViewerForm : Form
{
    public ImageViewerForm()
    {
        InitializeComponent();
    }

    public void SetImageSize(uint width, uint height)
    {
        this.pictureBox1.Width = (int)width;
        this.pictureBox1.Height = (int)height;
        this.pictureBox1.Location = new System.Drawing.Point(0, 0);
        // SizeFromClientSize adds the border and title bar, so the client area is exactly width by
        // height.
        this.Size = this.SizeFromClientSize(new System.Drawing.Size((int)width, (int)height));
    }

    public void LoadImage(string path, string filename)
    {
        this.Text = filename;
        this.pictureBox1.SizeMode = PictureBoxSizeMode.Normal;
        // path and filename are joined without a separator, so path must end with one. Normal size
        // mode draws the image unscaled at the top left.
        this.pictureBox1.Image = System.Drawing.Image.FromFile(path + filename);
    }

    private void ImageViewerForm_Closing(object sender, FormClosingEventArgs e)
    {
        // Disposing releases the file lock taken by loading from file; there is none when no
        // image was loaded.
        if (pictureBox1.Image != null)
            pictureBox1.Image.Dispose();
        pictureBox1.Image = null;
    }
}

static class Program
{
    /// <summary>
    /// Windows Forms needs the single-threaded apartment on its UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        XmlSettingsStore settings = new XmlSettingsStore();
        settings.RestoreDefaults();
        int mode = settings.GetMode();
        if (mode == 4)
        {
            if (SingleInstanceGuard.ActivateExistingInstance()) return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
        else if (mode == 1)
        {
            if (args.Length == 0)
            {
                if (SingleInstanceGuard.ActivateExistingInstance()) return;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new DriveCopyForm(string.Empty));
            }
            else
            {
                // With an argument the single-instance check is skipped, so a second copy starts
                // and receives args[0].
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new DriveCopyForm(args[0]));
            }
        }
        else
        {
            if (SingleInstanceGuard.ActivateExistingInstance()) return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm2());
        }
    }
}
