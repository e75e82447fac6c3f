using System.IO;
using System.Xml.Linq;
using Xunit;

[Collection("Program")]
public sealed class SettingsTests
{
    private static readonly string FilePath = Path.Combine(SystemHelper.GetAppDataFolder(), "settings.xml");

    [Fact]
    public void WithNoFileTheDefaultsComeBack()
    {
        File.Delete(FilePath);
        XmlSettingsStore store = new XmlSettingsStore();
        store.RestoreDefaults();
        Assert.Equal(0, store.GetMode());
        Assert.Equal(0, store.GetPort());
        Assert.False(store.IsEnabled());
        Assert.Equal(string.Empty, store.GetFilter());
        Assert.Empty(store.Items);
    }

    [Fact]
    public void WhatSaveWroteComesBackInANewStore()
    {
        // A user chooses the mode by editing the file; saving keeps it.
        new XElement("Settings", new XElement("Mode", 4)).Save(FilePath);
        XmlSettingsStore store = new XmlSettingsStore();
        store.RestoreDefaults();
        store.SetRetries(3);
        store.SetPort(7);
        store.SetTimeout(2);
        store.SetLevel(1);
        store.SetEnabled(true);
        store.SetSilent(true);
        store.SetFilter("out");
        store.Items.Add("a.hex");
        store.Items.Add("b.bin");
        store.Save();

        XmlSettingsStore restored = new XmlSettingsStore();
        restored.RestoreDefaults();
        Assert.Equal(4, restored.GetMode());
        Assert.Equal(3, restored.GetRetries());
        Assert.Equal(7, restored.GetPort());
        Assert.Equal(2, restored.GetTimeout());
        Assert.Equal(1, restored.GetLevel());
        Assert.True(restored.IsEnabled());
        Assert.True(restored.IsSilent());
        Assert.Equal("out", restored.GetFilter());
        Assert.Equal(new[] { "a.hex", "b.bin" }, restored.Items);
        File.Delete(FilePath);
    }
}
