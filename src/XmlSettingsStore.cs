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
    private int modeListIndex;
    private int port;
    private int writeSizeIndex;
    private int writeMethod;
    private bool sendWithHeader;
    private bool timestamp;
    private string folder;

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
        modeListIndex = (int?)root.Element("Retries") ?? 0;
        port = (int?)root.Element("Port") ?? 0;
        writeSizeIndex = (int?)root.Element("Timeout") ?? 0;
        writeMethod = (int?)root.Element("Level") ?? 0;
        sendWithHeader = (bool?)root.Element("Enabled") ?? false;
        timestamp = (bool?)root.Element("Silent") ?? false;
        folder = (string)root.Element("Filter") ?? string.Empty;
        Items.Clear();
        Items.AddRange(root.Elements("Item").Select(item => (string)item));
    }

    public void Save()
    {
        new XElement("Settings",
            new XElement("Mode", mode),
            new XElement("Retries", modeListIndex),
            new XElement("Port", port),
            new XElement("Timeout", writeSizeIndex),
            new XElement("Level", writeMethod),
            new XElement("Enabled", sendWithHeader),
            new XElement("Silent", timestamp),
            new XElement("Filter", folder),
            Items.Select(item => new XElement("Item", item))).Save(GetFilePath());
    }

    public int GetMode() { return mode; }
    public int GetModeListIndex() { return modeListIndex; }
    public void SetModeListIndex(int value) { modeListIndex = value; }
    public int GetPort() { return port; }
    public void SetPort(int value) { port = value; }
    public int GetWriteSizeIndex() { return writeSizeIndex; }
    public void SetWriteSizeIndex(int value) { writeSizeIndex = value; }
    public int GetWriteMethod() { return writeMethod; }
    public void SetWriteMethod(int value) { writeMethod = value; }
    public bool IsSendWithHeader() { return sendWithHeader; }
    public void SetSendWithHeader(bool value) { sendWithHeader = value; }
    public bool IsTimestamp() { return timestamp; }
    public void SetTimestamp(bool value) { timestamp = value; }
    public string GetFolder() { return folder; }
    public void SetFolder(string value) { folder = value; }
}
