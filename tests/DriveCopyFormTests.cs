/*
 * Exercises DriveCopyForm against DeviceStandIn on COM7. Each test writes hex files into the
 * shared working folder, opens the form on one of them, sets controls looked up by name and clicks
 * a button. It then checks the status label together with what the device reported or wrote under
 * out/.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[Collection("Program")]
public sealed class DriveCopyFormTests
{
    private static string Hex(params byte[] bytes)
    {
        return string.Concat(bytes.Select(b => b.ToString("X2")));
    }

    private static byte[] Bytes(int count, int start)
    {
        return Enumerable.Range(start, count).Select(i => (byte)i).ToArray();
    }

    /// <summary>The name record: count 0x20 = 2 address bytes + 1 checksum + 29 name bytes.</summary>
    private static string NameRecord(string name)
    {
        // Pads the name with '-' to exactly 29 ASCII bytes before address 0000 and checksum field
        // 00; for example, BOARDFIRM-A has 11 characters and gets 18 dashes.
        return ":020" + "0000" + Hex(System.Text.Encoding.ASCII.GetBytes(name.PadRight(29, '-'))) + "00";
    }

    private static DriveCopyForm OpenForm(string path)
    {
        DriveCopyForm form = new DriveCopyForm(path);
        form.Show();
        // This is the same name DeviceStandIn was started with, so the form's send reaches the
        // device process.
        form.Controls.Find("cmbPort", false)[0].Text = "COM7";
        return form;
    }

    [Fact]
    public void StartSendsBothFilesWithTheGapFilled()
    {
        // A: 44 bytes at 0x1000, a 20-byte gap, 44 bytes at 0x1040. B: 44 bytes at 0x2000 (2-byte
        // address, count 0x2F), then 59 bytes at 0x202C (4-byte address, count 0x40).
        File.WriteAllLines("a.hex", new[] { NameRecord("BOARDFIRM-A"), ":030" + "001000" + Hex(Bytes(44, 0)) + "00", ":030" + "001040" + Hex(Bytes(44, 100)) + "00" });
        // Each count is address bytes + data bytes + 1 checksum: 0x30 = 3 + 44 + 1 for A, and 0x2F
        // = 2 + 44 + 1 and 0x40 = 4 + 59 + 1 for B. Since 0x202C = 0x2000 + 44, B's two records
        // are contiguous.
        File.WriteAllLines("b.hex", new[] { NameRecord("BOARDFIRM-B"), ":02F" + "2000" + Hex(Bytes(44, 50)) + "00", ":040" + "0000202C" + Hex(Bytes(59, 150)) + "00" });
        using (DeviceStandIn device = new DeviceStandIn("COM7"))
        using (DriveCopyForm form = OpenForm(Path.GetFullPath("a.hex")))
        {
            form.Controls.Find("txtFile2", false)[0].Text = Path.GetFullPath("b.hex");
            ((CheckBox)form.Controls.Find("chkTimestamp", false)[0]).Checked = true;
            ((Button)form.Controls.Find("btnStart", false)[0]).PerformClick();

            string[] reports = device.Reports(2);
            Assert.Equal(2, reports.Length);
            // Length 108 is the span 0x1040 - 0x1000 = 64 (44 data bytes + the 20-byte gap, sent
            // as 0xFF) plus the last 44 bytes. Only file 1 carries a timestamp; file 2's timestamp
            // field is empty.
            Assert.Matches("^file 1: timestamp=898557500\\d{11} name=BOARDFIRM-A address=00001000 length=108 block=1FFE md5=match$", reports[0]);
            Assert.Matches("^file 2: timestamp= name=BOARDFIRM-B address=00002000 length=103 block=1FFE md5=match$", reports[1]);
            Assert.Equal(Bytes(44, 0).Concat(Enumerable.Repeat((byte)0xFF, 20)).Concat(Bytes(44, 100)), File.ReadAllBytes("out/1.bin"));
            Assert.Equal(Bytes(44, 50).Concat(Bytes(59, 150)), File.ReadAllBytes("out/2.bin"));
            Assert.Equal("b.hex を起動中です…", form.Controls.Find("lblStatus", false)[0].Text);
        }
    }

    [Fact]
    public void BasicModeWithoutTheDefaultTargetsBinaryStopsAtOnce()
    {
        File.WriteAllLines("c.hex", new[] { NameRecord("BOARDFIRM-C"), ":030" + "001000" + Hex(Bytes(44, 0)) + "00" });
        using (DeviceStandIn device = new DeviceStandIn("COM7"))
        using (DriveCopyForm form = OpenForm(Path.GetFullPath("c.hex")))
        using (Timer cancel = new Timer { Interval = 5000 })
        {
            ((CheckBox)form.Controls.Find("chkBasic", false)[0]).Checked = true;
            // Clicks Cancel after 5 s in case Start does not stop by itself. A WinForms Timer
            // ticks only while this thread pumps messages.
            cancel.Tick += (sender, e) => ((Button)form.Controls.Find("btnCancel", false)[0]).PerformClick();
            cancel.Start();
            ((Button)form.Controls.Find("btnStart", false)[0]).PerformClick();

            Assert.Equal("c.hex の送出準備ができませんでした。", form.Controls.Find("lblStatus", false)[0].Text);
            Assert.Empty(device.Reports(0));
        }
    }

    [Fact]
    public void AFileWithoutANameRecordShowsTheParseErrorAndSendsNothing()
    {
        File.WriteAllLines("bad.hex", new[] { ":030" + "001000" + Hex(Bytes(44, 0)) + "00" });
        using (DeviceStandIn device = new DeviceStandIn("COM7"))
        using (DriveCopyForm form = OpenForm(Path.GetFullPath("bad.hex")))
        {
            ((Button)form.Controls.Find("btnStart", false)[0]).PerformClick();

            // Without the leading name record, the file fails to parse and no report reaches the
            // device.
            Assert.Equal("hexファイルの解析のエラーが生じました。", form.Controls.Find("lblStatus", false)[0].Text);
            Assert.Empty(device.Reports(0));
        }
    }
}
