/*
 * Downloads one image at a time from a serial device on a background worker and saves it as a
 * bitmap. StartDownload stores the parameters and starts the worker. Each pass of the worker waits
 * for the form to report highlighting, then opens the port and polls with one byte until the
 * device answers with a sync byte. It then receives the file in blocks, acknowledging each one,
 * and writes them to a temporary file. When the whole file has arrived, it decodes the file as
 * 16-bit pixels into a bitmap, saves it under a timestamp name and deletes the temporary file.
 * Passes repeat until a stop is requested, and status and progress go to the form's setters.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>
/// StartDownload writes the settings fields before the thread starts, and the worker only reads
/// them. The port field is opened and disposed only by the worker.
/// </summary>
internal sealed class ImageDownloader
{
    /// <summary>
    /// Written by the caller's thread and read by the worker between steps. It is volatile so the
    /// worker sees a change without a lock, and the worker clears it on exit.
    /// </summary>
    private volatile bool m_bStop;
    /// <summary>
    /// True from the start of the worker's first pass until the worker exits, including the time it
    /// spends waiting for highlighting.
    /// </summary>
    private volatile bool m_bFileTransferring;
    private string m_strPortName;
    private string m_strImageDirectory;
    private UInt32 m_uBlockSize;
    private UInt32 m_uFileSize;
    private UInt32 m_uWidth;
    private UInt32 m_uHeigth;
    private MainForm2 m_MainForm;
    private Thread m_FileTransferThread;
    private SerialConnection m_SerialPort;
    private bool m_bReducedReporting;
    /// <summary>
    /// The poll byte is sent until the device replies with the sync byte. The ack byte is sent
    /// after each received block has been written to disk.
    /// </summary>
    private byte[] PollCommand = new byte[] { 0x05 };
    private byte[] AckCommand = new byte[] { 0x06 };
    private byte[] SyncCommand = new byte[] { 0x16 };
    /// <summary>
    /// Size of the receive buffer and of the port's read and write buffers.
    /// </summary>
    private static readonly int m_MaxBufferSize = 8200;

    public bool IsStopRequested()
    {
        return m_bStop;
    }
    public void SetStopRequested(bool bVal)
    {
        m_bStop = bVal;
    }
    public bool IsRunning()
    {
        return m_bFileTransferring;
    }
    private void SetRunning(bool bVal)
    {
        m_bFileTransferring = bVal;
    }
    /// <summary>
    /// This can differ from IsRunning. The running flag is cleared just before the thread ends, and
    /// it is set only once the new thread's first pass begins.
    /// </summary>
    public bool IsWorkerAlive()
    {
        return m_FileTransferThread != null && m_FileTransferThread.IsAlive;
    }
    public bool IsReducedReporting()
    {
        // True means the progress bar is updated only on some blocks, as set in the worker loop.
        return m_bReducedReporting;
    }
    public void SetReducedReporting(bool bVal)
    {
        m_bReducedReporting = bVal;
    }
    /// <summary>
    /// The worker shares these fields, so call this only when no earlier worker is alive. BlockSize
    /// must be nonzero. strImageDirectory is joined to the file name by plain concatenation, so it
    /// needs a trailing separator.
    /// </summary>
    public void StartDownload(MainForm2 MainForm, string strPortName, string strImageDirectory,
                              UInt32 BlockSize, UInt32 FileSize, UInt32 width, UInt32 heigth)
    {
        SetStopRequested(false);
        m_MainForm = MainForm;
        m_MainForm.SetStatusText(string.Empty);
        m_MainForm.SetBusy(true);
        m_strPortName = strPortName;
        m_strImageDirectory = strImageDirectory;
        m_uBlockSize = BlockSize;
        m_uFileSize = FileSize;
        m_uWidth = width;
        m_uHeigth = heigth;
        m_FileTransferThread = new Thread(new ThreadStart(FileTransferThreadProc));
        m_FileTransferThread.Start();
    }
    /// <summary>
    /// One pass of the outer loop is one download attempt. A continue jumps to the loop condition,
    /// so it ends the worker when stop was requested and otherwise starts a new pass. Every exit
    /// from the try runs the finally, which closes the writer and the port.
    /// </summary>
    private void FileTransferThreadProc()
    {
        do
        {
            SetRunning(true);
            long offset = 0;
            int i = 0;
            int nReceive_Num = 0;
            BinaryWriter wrFile = null;
            // A block larger than this buffer would overflow the Read call below.
            byte[] ReceBytes = new byte[m_MaxBufferSize];
            bool bFail = false;
            bool bShow = true;
            bool bAbort = false;
            int nSpinnerStep = 0;
            string strMsg = string.Empty;
            // Cycles the status text every 300 ms until the form reports highlighting. A stop
            // request during this wait ends the worker.
            while (!m_MainForm.IsHighlighting())
            {
                if (IsStopRequested() == true)
                {
                    bAbort = true;
                    break;
                }
                else
                {
                    // nSpinnerStep stays in 0..3, so the status text rotates upload, receive,
                    // delete, font.
                    if ((nSpinnerStep += 1) >= 4)
                        nSpinnerStep = 0;
                    switch (nSpinnerStep % 4)
                    {
                        case 0:
                            strMsg = Resources2.UPDATE_MSG_STATUS_UPLOAD;
                            break;
                        case 1:
                            strMsg = Resources2.UPDATE_MSG_STATUS_RECEIVE;
                            break;
                        case 2:
                            strMsg = Resources2.UPDATE_MSG_STATUS_DELETE_INFO;
                            break;
                        case 3:
                            strMsg = Resources2.UPDATE_MSG_STATUS_REGISTER_FONT;
                            break;
                    }
                    m_MainForm.SetStatusText(strMsg);
                    Thread.Sleep(300);
                }
            }
            if (bAbort)
                continue;

            try
            {
                // A port left open by an earlier pass is closed before a new one is opened. The
                // field is cleared even if Dispose throws.
                if ((m_SerialPort != null) && (m_SerialPort.IsOpen()))
                {
                    m_SerialPort.Flush();
                    m_SerialPort.Close();
                    try
                    {
                        try
                        {
                            m_SerialPort.Dispose();
                        }
                        catch (Exception) { }
                    }
                    finally
                    {
                        m_SerialPort = null;
                    }
                }

                m_MainForm.SetStatusText(Resources2.UPDATE_MSG_STATUS_CONNECTION);

                try
                {
                    // 115200 baud, 8 data bits, one stop bit, no parity, with buffers of
                    // m_MaxBufferSize. Reads and writes time out after 1000 ms.
                    m_SerialPort = new SerialConnection(new PortSettings(m_strPortName, 115200, 8, StopBits.One, Parity.None, false, false, m_MaxBufferSize, m_MaxBufferSize));
                    m_SerialPort.SetWriteTimeout(1000);
                    m_SerialPort.SetReadTimeout(1000);
                }
                catch (UnauthorizedAccessException)
                {
                    // The pass ends and a new one starts, waiting for highlighting again, unless
                    // stop was requested.
                    m_MainForm.SetStatusText(Resources2.UPDATE_MSG_PORT_BUSY);
                    continue;
                }

                bFail = false;
                // This handshake has no attempt limit. Each round sends the poll byte, waits 100
                // ms and reads one waiting byte, leaving the loop only if that byte is the sync
                // byte. A write timeout just retries; another port error or a stop request aborts
                // the pass.
                while (true)
                {
                    if (IsStopRequested() == true)
                    {
                        bAbort = true;
                        break;
                    }
                    try
                    {
                        bFail = false;
                        m_SerialPort.Write(PollCommand, 0, 1);
                    }
                    catch (TimeoutException)
                    {
                        bFail = true;
                        continue;
                    }
                    catch (Exception)
                    {
                        m_MainForm.SetStatusText(Resources2.UPDATE_MSG_FAIL_CONNECTION);
                        bAbort = true;
                        break;
                    }

                    Thread.Sleep(100);

                    if (IsStopRequested() == true)
                    {
                        bAbort = true;
                        break;
                    }
                    try
                    {
                        try
                        {
                            bFail = false;
                            // Only one byte is read per round, so any other waiting bytes stay
                            // queued and are checked one per round.
                            nReceive_Num = m_SerialPort.BytesToRead();
                            if (nReceive_Num > 0)
                            {
                                Array.Clear(ReceBytes, 0, ReceBytes.Length);
                                m_SerialPort.Read(ReceBytes, 0, 1);
                                // The buffer is cleared first, so a sync byte left there from an
                                // earlier pass does not count as a match.
                                if (ReceBytes.Contains(SyncCommand[0]) == true)
                                    break;
                            }
                        }
                        catch (TimeoutException)
                        {
                            bFail = true;
                            continue;
                        }
                        catch (Exception)
                        {
                            m_MainForm.SetStatusText(Resources2.UPDATE_MSG_FAIL_CONNECTION);
                            bAbort = true;
                            break;
                        }
                    }
                    finally
                    {
                        // bFail becomes true for a round where nothing was waiting. It stays false
                        // when the sync byte ended the loop, because a byte was then available.
                        bFail |= nReceive_Num == 0;
                    }
                }

                if (bAbort)
                    continue;

                if (bFail == true)
                {
                    m_MainForm.SetStatusText(Resources2.UPDATE_MSG_FAIL);
                    continue;
                }

                m_MainForm.SetStatusText(Resources2.UPDATE_MSG_SUCCESS);

                // Blocks go to a fixed file in the application data folder. An older copy is made
                // writable first, because File.Delete rejects read-only files.
                string strRawFile = SystemHelper.GetAppDataFolder() + @"\file.bin";
                if (File.Exists(strRawFile))
                {
                    SystemHelper.SetReadOnly(strRawFile, false);
                    File.Delete(strRawFile);
                }
                wrFile = new BinaryWriter(File.Open(strRawFile, FileMode.Create), Encoding.GetEncoding("Shift-JIS"));
                // Block count rounded up. For example, a 153600-byte file with 4096-byte blocks
                // has 37 full blocks plus 2048 bytes, so 38 blocks. A zero block size throws here,
                // and the outer catch reports it as a connection failure.
                var total = (int)(m_uFileSize / m_uBlockSize);
                if ((m_uFileSize % m_uBlockSize) != 0)
                    ++total;

                m_MainForm.SetProgressRange(0, total);
                for (int nBlock = 0; nBlock < total; ++nBlock)
                {
                    if (IsStopRequested() == true)
                    {
                        bAbort = true;
                        break;
                    }
                    bFail = false;
                    nReceive_Num = 0;
                    // Waits up to about 500 polls of 1 ms or more for a whole block, or for what
                    // remains of the file when that is less, to arrive in the driver buffer.
                    for (int j = 0; j < 500; ++j)
                    {
                        if (IsStopRequested() == true)
                        {
                            bAbort = true;
                            break;
                        }
                        Thread.Sleep(1);
                        try
                        {
                            bFail = false;
                            nReceive_Num = m_SerialPort.BytesToRead();
                            // For the last block, only the remaining bytes are required: at offset
                            // 151552 of 153600, 2048 bytes suffice. All waiting bytes are then
                            // read, so one read can hold more than one block.
                            if (nReceive_Num >= Math.Min(m_uBlockSize, m_uFileSize - offset))
                            {
                                //Read this block. 
                                m_SerialPort.Read(ReceBytes, 0, nReceive_Num);
                                break;
                            }
                            else
                            {
                                bFail = true;
                            }
                        }
                        catch (TimeoutException)
                        {
                            bFail = true;
                            continue;
                        }
                        catch (Exception)
                        {
                            m_MainForm.SetStatusText(Resources2.UPDATE_MSG_FAIL_CONNECTION);
                            bAbort = true;
                            break;
                        }
                    }

                    if (bAbort)
                        break;

                    // Here bFail means 500 rounds passed without enough bytes. The pass ends with
                    // a failure status, and the finally closes the partial file.
                    if (bFail)
                    {
                        m_MainForm.SetStatusText(Resources2.UPDATE_MSG_FAIL);
                        bAbort = true;
                        break;
                    }
                    else
                    {
                        // The block is written and flushed before the ack byte goes out. The
                        // offset advances by the bytes actually read, not by the block size.
                        wrFile.Write(ReceBytes, 0, nReceive_Num);
                        wrFile.Flush();
                        offset += nReceive_Num;
                        try
                        {
                            bFail = false;
                            m_SerialPort.Write(AckCommand, 0, 1);
                        }
                        catch (Exception)
                        {
                            m_MainForm.SetStatusText(Resources2.UPDATE_MSG_FAIL_CONNECTION);
                            bAbort = true;
                            break;
                        }

                        // Integer percentage: after block 19 of 38 the status shows 50%.
                        i += 1;
                        m_MainForm.SetStatusText(Resources2.UPDATE_MSG_STATUS_READCOUNT +
                                    ((i * 100) / (total)).ToString() + "%");

                        // These settings apply only when reduced reporting is on. With under 30
                        // blocks the bar moves at blocks 2, 10, 18 and 26. With 30 to 99 blocks it
                        // moves at every fourth block from block 2. With 100 or more it moves at
                        // each block.
                        if (total < 30) //FileTransfer was within 30 block,
                            bShow = (i % 8) == 2;
                        else if (total < 100) //FileTransfer was 30-100,
                            bShow = (i % 4) == 2;
                        else //try show every block                                        
                            bShow = true;

                        if (!IsReducedReporting() || (IsReducedReporting() && bShow != false))
                            m_MainForm.SetProgressValue(i);
                    }

                    // Stops once the byte count reaches the file size, which a multi-block read
                    // can cause before all passes have run.
                    if (offset >= m_uFileSize)
                        break;
                }

                if (bAbort)
                    continue;

                wrFile.Flush();
                wrFile.Close();
                wrFile = null;
                if (offset >= m_uFileSize)
                {
                    m_MainForm.SetStatusText(Resources2.UPDATE_MSG_CHECK_IMAGE);
                    BinaryReader readFile = new BinaryReader(File.Open(strRawFile, FileMode.Open), Encoding.GetEncoding("Shift-JIS"));

                    try
                    {
                        // Pixels are read in row order, two bytes each, with the first byte as the
                        // high byte. A file of exactly 320×240×2 = 153600 bytes is read low byte
                        // first instead. If the file is shorter than width×height×2 bytes,
                        // ReadBytes returns too few bytes, the indexing throws, and the catch
                        // reports failure.
                        Bitmap bmp = new Bitmap((int)m_uWidth, (int)m_uHeigth);
                        for (int form_y = 0; form_y < bmp.Height; form_y++)
                        {
                            for (int form_x = 0; form_x < bmp.Width; form_x++)
                            {
                                byte[] bColor = readFile.ReadBytes(2);
                                UInt16 iColor = Convert.ToUInt16((bColor[0] << 8) + bColor[1]);
                                if (m_uFileSize == (320 * 240 * 2))//Only vein reader image
                                    iColor = Convert.ToUInt16((bColor[1] << 8) + bColor[0]);
                                int iRed;
                                // Each 5-bit field is shifted to 8 bits, and an all-ones field
                                // maps to 255 instead of 248. Example: 0x8410 gives red 0x8000>>8
                                // = 0x80, green 0x400>>3 = 0x80 and blue 0x10<<3 = 0x80, so mid
                                // grey. Bit 5 is not read.
                                if ((iColor & 0xF800) == 0xF800)
                                    iRed = 0xFF;
                                else
                                    iRed = (iColor & 0xF800) >> (5 + 3);

                                int iGreen;
                                if ((iColor & 0x7C0) == 0x7C0)
                                    iGreen = 0xFF;
                                else
                                    iGreen = (iColor & 0x7C0) >> (0 + 3);

                                int iBlue;
                                if ((iColor & 0x1F) == 0x1F)
                                    iBlue = 0xFF;
                                else
                                    iBlue = (iColor & 0x1F) << (0 + 3);

                                bmp.SetPixel(form_x, form_y, Color.FromArgb(iRed, iGreen, iBlue));
                            }
                        }

                        m_MainForm.SetStatusText(Resources2.UPDATE_MSG_SAVING);

                        // File names have one-second resolution. If the name already exists, the
                        // loop waits 300 ms and retries with the new time. After four collisions
                        // nothing is saved and no report is shown.
                        for (int count = 0; count < 4; count++)
                        {
                            string strImageName = DateTime.Now.ToString("yyyyMMddHHmmss") + ".bmp";
                            if (File.Exists(m_strImageDirectory + strImageName))
                            {
                                Thread.Sleep(300);
                                continue;
                            }
                            else
                            {
                                bmp.Save(m_strImageDirectory + strImageName);
                                m_MainForm.ShowReport(strImageName);
                                break;
                            }
                        }

                        m_MainForm.SetProgressRange(0, 100);
                    }
                    catch
                    {
                        m_MainForm.SetStatusText(Resources2.UPDATE_MSG_FAIL);
                    }
                    finally
                    {
                        if (readFile != null)
                        {
                            try
                            {
                                try
                                {
                                    readFile.Close();
                                }
                                catch { }
                            }
                            finally
                            {
                                readFile = null;
                            }
                        }
                        // The raw file is deleted after decoding, whether decoding succeeded or
                        // failed.
                        File.Delete(strRawFile);
                    }
                }
            }
            catch
            {
                m_MainForm.SetStatusText(Resources2.UPDATE_MSG_FAIL_CONNECTION);
            }
            finally
            {
                // Runs on every exit from the try, including the continue and break paths. An
                // aborted transfer therefore still closes the writer and disposes the port, and
                // the progress range is reset.
                if (wrFile != null)
                {
                    try
                    {
                        try
                        {
                            wrFile.Flush();
                            wrFile.Close();
                        }
                        catch { }
                    }
                    finally
                    {
                        wrFile = null;
                    }
                }
                if ((m_SerialPort != null) && (m_SerialPort.IsOpen()))
                {
                    try
                    {
                        try
                        {
                            m_SerialPort.Dispose();
                        }
                        catch { }
                    }
                    finally
                    {
                        m_SerialPort = null;
                    }
                }
                m_MainForm.SetProgressRange(0, 100);
            }
        }
        while (!IsStopRequested());

        // Reached only after a stop request ends the outer loop. The flag is cleared, then the
        // form leaves the busy state and running is reset.
        SetStopRequested(false);
        m_MainForm.SetBusy(false);
        SetRunning(false);
    }

}
