using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// The saved settings, kept in an XML file in the per-user data folder. The mode is only read
/// here: a user chooses the window by editing the file.
/// </summary>
internal sealed class XmlSettingsStore
{
    private int mode;
    private int retries;
    private int port;
    private int timeout;
    private int level;
    private bool enabled;
    private bool silent;
    private string filter;

    public List<string> Items { get; } = new List<string>();

    private static string GetFilePath()
    {
        return Path.Combine(SystemHelper.GetAppDataFolder(), "settings.xml");
    }

    /// <summary>
    /// Loads the saved file; every value that it does not hold, or all of them where there is no
    /// file, takes its default.
    /// </summary>
    public void RestoreDefaults()
    {
        XElement root = File.Exists(GetFilePath()) ? XDocument.Load(GetFilePath()).Root : new XElement("Settings");
        mode = (int?)root.Element("Mode") ?? 0;
        retries = (int?)root.Element("Retries") ?? 0;
        port = (int?)root.Element("Port") ?? 0;
        timeout = (int?)root.Element("Timeout") ?? 0;
        level = (int?)root.Element("Level") ?? 0;
        enabled = (bool?)root.Element("Enabled") ?? false;
        silent = (bool?)root.Element("Silent") ?? false;
        filter = (string)root.Element("Filter") ?? string.Empty;
        Items.Clear();
        Items.AddRange(root.Elements("Item").Select(item => (string)item));
    }

    public void Save()
    {
        new XElement("Settings",
            new XElement("Mode", mode),
            new XElement("Retries", retries),
            new XElement("Port", port),
            new XElement("Timeout", timeout),
            new XElement("Level", level),
            new XElement("Enabled", enabled),
            new XElement("Silent", silent),
            new XElement("Filter", filter),
            Items.Select(item => new XElement("Item", item))).Save(GetFilePath());
    }

    public int GetMode() { return mode; }
    public int GetRetries() { return retries; }
    public void SetRetries(int value) { retries = value; }
    public int GetPort() { return port; }
    public void SetPort(int value) { port = value; }
    public int GetTimeout() { return timeout; }
    public void SetTimeout(int value) { timeout = value; }
    public int GetLevel() { return level; }
    public void SetLevel(int value) { level = value; }
    public bool IsEnabled() { return enabled; }
    public void SetEnabled(bool value) { enabled = value; }
    public bool IsSilent() { return silent; }
    public void SetSilent(bool value) { silent = value; }
    public string GetFilter() { return filter; }
    public void SetFilter(string value) { filter = value; }
}
