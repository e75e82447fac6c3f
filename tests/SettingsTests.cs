/*
 * Checks XmlSettingsStore against settings.xml: defaults come back when the file is absent, and a
 * save is read back by a fresh store.
 */
using System.IO;
using System.Xml.Linq;
using Xunit;

[Collection("Program")]
public sealed class SettingsTests
{
    /// <summary>
    /// Built the same way as the store's own path, so tests can delete or pre-write the file the
    /// store reads.
    /// </summary>
    private static readonly string FilePath = Path.Combine(SystemHelper.GetAppDataFolder(), "settings.xml");

    [Fact]
    public void WithNoFileTheDefaultsComeBack()
    {
        // File.Delete does nothing if the file is already absent, so the test starts without a
        // file either way.
        File.Delete(FilePath);
        XmlSettingsStore store = new XmlSettingsStore();
        store.RestoreDefaults();
        Assert.Equal(0, store.GetMode());
        Assert.Equal(0, store.GetPort());
        Assert.False(store.IsSendWithHeader());
        Assert.Equal(string.Empty, store.GetFolder());
        Assert.Empty(store.Items);
    }

    [Fact]
    public void WhatSaveWroteComesBackInANewStore()
    {
        // A user chooses the mode by editing the file; saving keeps it.
        new XElement("Settings", new XElement("Mode", 4)).Save(FilePath);
        // Mode has no setter, so 4 can only come from the file, and every other value starts at
        // its default.
        XmlSettingsStore store = new XmlSettingsStore();
        store.RestoreDefaults();
        store.SetModeListIndex(3);
        store.SetPort(7);
        store.SetWriteSizeIndex(2);
        store.SetWriteMethod(1);
        store.SetSendWithHeader(true);
        store.SetTimestamp(true);
        store.SetFolder("out");
        store.Items.Add("a.hex");
        store.Items.Add("b.bin");
        // Save writes Mode back along with the set values, which is why the new store reads 4.
        store.Save();

        XmlSettingsStore restored = new XmlSettingsStore();
        restored.RestoreDefaults();
        Assert.Equal(4, restored.GetMode());
        Assert.Equal(3, restored.GetModeListIndex());
        Assert.Equal(7, restored.GetPort());
        Assert.Equal(2, restored.GetWriteSizeIndex());
        Assert.Equal(1, restored.GetWriteMethod());
        Assert.True(restored.IsSendWithHeader());
        Assert.True(restored.IsTimestamp());
        Assert.Equal("out", restored.GetFolder());
        Assert.Equal(new[] { "a.hex", "b.bin" }, restored.Items);
        // Removes the file so tests run afterwards do not read these values.
        File.Delete(FilePath);
    }
}
