/*
 * Starts a send with header for a file that does not exist and polls IsThreadAlive until the
 * transfer thread finishes. It then checks the text on a control looked up by a decoded id.
 */
using System.IO;
using System.Threading;
using Xunit;

[Collection("Program")]
public sealed class SerialFileTransferTests
{
    [Fact]
    public void SendingAFileThatIsGoneShowsTheSendError()
    {
        using (MainForm2 form = new MainForm2())
        {
            SerialFileTransfer transfer = new SerialFileTransfer();
            transfer.StartSendWithHeader(form, "COM7", Path.GetFullPath("gone.bin"), "BOARD", 0x1000, 0x1FFE, false, false);
            while (transfer.IsThreadAlive())
            {
                Thread.Sleep(10);
            }

            Assert.Equal(StringDecoder.DecodeString(898557770), form.Controls.Find(StringDecoder.DecodeString(898558610), true)[0].Text);
        }
    }
}
