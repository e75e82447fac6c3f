/*
 * Drives MainForm against DeviceStandIn with two generated images of 20000 and 9000 bytes.
 * OpenForm writes them into the working folder and enters their paths in the form along with port
 * COM7.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[Collection("Program")]
public sealed class MainFormTests
{
    /// <summary>
    /// i * 7 and i * 3 wrap when cast to byte, so the content varies over the whole length of each
    /// image.
    /// </summary>
    private static readonly byte[] First = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();
    private static readonly byte[] Second = Enumerable.Range(0, 9000).Select(i => (byte)(i * 3)).ToArray();

    private static MainForm OpenForm()
    {
        File.WriteAllBytes("first.img", First);
        File.WriteAllBytes("second.img", Second);
        MainForm form = new MainForm();
        form.Show();
        form.Controls.Find("cmbPort", false)[0].Text = "COM7";
        form.Controls.Find("txtFirst", false)[0].Text = Path.GetFullPath("first.img");
        form.Controls.Find("txtSecond", false)[0].Text = Path.GetFullPath("second.img");
        return form;
    }

    [Fact]
    public void UpdateSendsTheSecondImageAndThenTheFirst()
    {
        using (DeviceStandIn device = new DeviceStandIn("COM7"))
        using (MainForm form = OpenForm())
        {
            ((Button)form.Controls.Find("btnUpdate", false)[0]).PerformClick();

            string[] reports = device.Reports(2);
            Assert.Equal(2, reports.Length);
            // The second image goes first, to FFFB0000, and then the first goes to FFF08000, each
            // in 0x1FFE blocks. out/1.bin and out/2.bin follow that order.
            Assert.Matches("address=FFFB0000 length=9000 block=1FFE md5=match$", reports[0]);
            Assert.Matches("address=FFF08000 length=20000 block=1FFE md5=match$", reports[1]);
            Assert.Equal(Second, File.ReadAllBytes("out/1.bin"));
            Assert.Equal(First, File.ReadAllBytes("out/2.bin"));
        }
    }

    [Fact]
    public void ARefusedHeaderStopsTheFirstImageFromBeingSent()
    {
        using (DeviceStandIn device = new DeviceStandIn("COM7"))
        using (MainForm form = OpenForm())
        {
            // Calls ImageUploader directly with 0x2001 in place of the 0x1FFE seen above. The
            // device answers the second image's header with NAK, so the single report is the
            // refusal and the first image is never sent.
            new ImageUploader().StartUpload(form, "COM7", new ResourceExtractor(Path.GetFullPath("first.img"), Path.GetFullPath("second.img")), 0x2001, false);

            string[] reports = device.Reports(1);
            Assert.Single(reports);
            Assert.Matches("^refused: .* address=FFFB0000 block=2001 \\(NAK\\)$", reports[0]);
        }
    }
}
