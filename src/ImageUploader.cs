/*
 * Uploads up to two files taken from a ResourceExtractor to a serial device, the second temp path
 * first. Each file gets its own header name and flash address. StartUpload stores the settings and
 * starts the worker. It then pumps window messages until the worker ends, so it blocks its caller
 * while the form keeps handling events. For each file, FileTransferThreadProcNormal does the
 * following in order: hash the file with MD5, connect, and perform the ENQ/SYN handshake. It then
 * sends the 34-byte header and waits for ACK, sends blocks that are each answered by ACK, and
 * sends the 16-byte hash last. A CAN byte at any wait ends the transfer with a mismatch status. A
 * failure on the first file skips the second.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public sealed class ImageUploader
{
    /// <summary>
    /// Single control bytes. E_SOH (0x01) starts the header, ENQ/SYN is the handshake, ACK/NAK/CAN
    /// are the replies.
    /// </summary>
    private readonly byte[] E_SOH = new byte[] { 0x01 };
    private readonly byte[] E_ENQ = new byte[] { 0x05 };
    private readonly byte[] E_ACK = new byte[] { 0x06 };
    private readonly byte[] E_NAK = new byte[] { 0x15 };
    private readonly byte[] E_SYN = new byte[] { 0x16 };
    private readonly byte[] E_CAN = new byte[] { 0x18 };
    private readonly byte[] E_FILL = new byte[] { 0xff };
    /// <summary>
    /// Size of the port buffers, 8200 bytes. Replies are read into a separate 256-byte buffer.
    /// </summary>
    private static readonly int m_MaxBufferSize = 1024 * 8 + 8;
    /// <summary>
    /// Set by other code and checked by the worker at each wait. A stop makes the transfer return 0
    /// without a failure status.
    /// </summary>
    private volatile bool m_bStop;
    private volatile bool m_bFileTransferring;
    /// <summary>
    /// While this is empty, FileTransferThreadProcNormal waits before connecting.
    /// </summary>
    string m_strPortName;
    /// <summary>
    /// HeadFrame reads this and m_uFlashAddress, so both are set before each transfer.
    /// </summary>
    string m_strFileName;
    UInt32 m_uFlashAddress;
    UInt32 m_uBlockSize;
    ResourceExtractor m_Extractor;
    /// <summary>
    /// When false, the uploaded file is deleted after success. StartUpload sets it true.
    /// </summary>
    bool m_bKeepFile;
    /// <summary>
    /// When true, a "D" plus date string is sent before the header. StartUpload sets it false.
    /// </summary>
    bool m_bPurge;
    /// <summary>
    /// Comes from keepConnection. It keeps the port open between transfers, removes the limit on
    /// handshake rounds and ignores failed ENQ writes.
    /// </summary>
    bool m_bFontProgrammer;
    bool m_bReducedReporting;

    private Thread m_FileTransferThread;
    MainForm m_MainForm;
    SerialConnection m_SerialPort;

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
    public bool IsWorkerAlive()
    {
        return m_FileTransferThread != null && m_FileTransferThread.IsAlive;
    }
    public bool IsReducedReporting()
    {
        return m_bReducedReporting;
    }
    public void SetReducedReporting(bool bVal)
    {
        m_bReducedReporting = bVal;
    }

    /// <summary>
    /// The DoEvents loop lets form events run while this call waits, including any that call
    /// SetStopRequested. The worker clears busy on the form when it ends. The last status is then
    /// cleared after one second.
    /// </summary>
    public void StartUpload(MainForm mainForm, string portName, ResourceExtractor extractor, UInt32 blockSize, bool keepConnection)
    {
        SetStopRequested(false);
        m_MainForm = mainForm;
        m_MainForm.SetStatus(string.Empty);
        m_MainForm.SetBusy(true);

        m_strPortName = portName;
        m_bKeepFile = true;
        m_uBlockSize = blockSize;
        m_Extractor = extractor;
        m_bFontProgrammer = keepConnection;
        m_bPurge = false;

        m_FileTransferThread = new Thread(new ThreadStart(FileTransferThreadProc));
        m_FileTransferThread.Start();
        while (m_FileTransferThread.IsAlive)
        {
            Thread.Sleep(1);
            Application.DoEvents();
        }
        Thread.Sleep(1000);
        mainForm.SetStatus(string.Empty);
    }

    /// <summary>
    /// Builds the ASCII header in field order: start byte, name (11 bytes, space-padded), flash
    /// address (8 hex digits), total length (10 characters, zero-padded), block size (4 hex
    /// digits), 34 bytes in all. For example, length "00001A2B" becomes "0000001A2B".
    /// </summary>
    private string HeadFrame(string strTotalLength)
    {
        /* Send SOH */
        string PacketHead = Encoding.GetEncoding("Shift-JIS").GetString(E_SOH, 0, 1);

        /* Send file name */
        PacketHead += SystemHelper.TakeFirstBytes(m_strFileName, 11).PadRight(11, ' ');

        /* Send write flash address */
        PacketHead += m_uFlashAddress.ToString("X8");

        /* Send total length */
        PacketHead += SystemHelper.TakeFirstBytes(strTotalLength, 10).PadLeft(10, '0');

        /* Send block size */
        PacketHead += m_uBlockSize.ToString("X4");

        return PacketHead;
    }

    public void SetPortName(string portName)
    {
        m_strPortName = portName;
    }

    /// <summary>
    /// Returns -1 after any reported failure. It returns 0 after success, and also when a stop
    /// request cuts it short.
    /// </summary>
    private int FileTransferThreadProcNormal(string fileName)
    {
        int ret = 0;
        long fileSize;
        int i = 0, nReceive_Num = 0;

        BinaryReader rdFile = null;
        bool bFailure = false;

        byte[] SendBytes, ReceBytes = new byte[256];

        int nRetry = 0;
        bool bShow = true;
        int totalBlockNum;
        int remainder;

        m_MainForm.SetStatus(Resources2.UPDATE_MSG_STATUS_CONNECTION);

        var file = new FileInfo(fileName);
        fileSize = file.Length;
        // Example: a 10000-byte file with 4096-byte blocks gives remainder 1808 and 3 blocks.
        remainder = (int)(fileSize % m_uBlockSize);

        if (remainder == 0)
            totalBlockNum = (int)(fileSize / m_uBlockSize);
        else
            totalBlockNum = (int)(fileSize / m_uBlockSize) + 1;

        m_MainForm.SetProgressRange(0, totalBlockNum + 1); //Added one time for handleshaking after sent

        var headFrameBytes = Encoding.GetEncoding("Shift-JIS").GetBytes(
            HeadFrame(fileSize.ToString("X8")));

        // The hash covers the whole file before sending begins, and it goes out after the last
        // block.
        var md5CryptoService = new MD5CryptoServiceProvider();
        var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        var hashBytes = md5CryptoService.ComputeHash(fileStream);
        fileStream.Close();
        fileStream = null;

        m_MainForm.SetStatus(Resources2.UPDATE_MSG_STATUS_UPLOAD);
        int nSpinnerStep = 0;
        string strMsg = string.Empty;
        // Cycles the status text every 300 ms while no port name is set and the form doesn't
        // report highlighting. SetPortName ends this wait.
        while (!m_MainForm.IsHighlighted() && m_strPortName == "")
        {
            if (IsStopRequested() == true)
                return ret;
            else
            {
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
                m_MainForm.SetStatus(strMsg);
                Thread.Sleep(300);
            }
        }

        try
        {
            // A port kept from an earlier transfer is reused only in font-programmer mode;
            // otherwise it is closed and reopened.
            if (m_SerialPort != null && m_SerialPort.IsOpen() && !m_bFontProgrammer)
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
            // Each connection attempt opens the port if it is not already open, then runs the
            // handshake. A failed attempt disposes the port and tries again, up to 20 attempts in
            // all, before reporting failure.
            while (true)
            {
                m_MainForm.SetStatus(Resources2.UPDATE_MSG_STATUS_CONNECTION);

                try
                {
                    if (m_SerialPort == null)
                    {
                        m_SerialPort = new SerialConnection(new PortSettings(m_strPortName, 115200, 8, StopBits.One, Parity.None, false, false, m_MaxBufferSize, m_MaxBufferSize));
                        m_SerialPort.SetWriteTimeout(1000);
                        m_SerialPort.SetReadTimeout(1000);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    m_MainForm.SetStatus(Resources2.UPDATE_MSG_PORT_BUSY);
                    ret = -1;
                    return ret;
                }

                bFailure = false;

                // 120 rounds of at least 100 ms each, so about 12 seconds per attempt. In
                // font-programmer mode there is no limit.
                for (int count = 0; count < (m_bFontProgrammer ? int.MaxValue : 120); count++)
                {
                    if (IsStopRequested() == true)
                        return ret;

                    Thread.Sleep(100);
                    try
                    {
                        try
                        {
                            // Stays true unless an ENQ arrives and the SYN reply is written, so
                            // running out of rounds counts as failure.
                            bFailure = true;

                            nReceive_Num = m_SerialPort.BytesToRead();
                            if (nReceive_Num > 0)
                            {
                                Array.Clear(ReceBytes, 0, ReceBytes.Length);
                                m_SerialPort.Read(ReceBytes, 0, Math.Min(nReceive_Num, ReceBytes.Length));
                                // ENQ is checked before CAN, so a read holding both bytes is taken
                                // as the handshake.
                                if (ReceBytes.Contains(E_ENQ[0]))
                                {
                                    try
                                    {
                                        bFailure = false;
                                        Thread.Sleep(100);
                                        m_SerialPort.Write(E_SYN, 0, 1);
                                    }
                                    catch (Exception)
                                    {
                                        m_MainForm.SetStatus(Resources2.UPDATE_MSG_FAIL_CONNECTION);
                                        ret = -1;
                                        return ret;
                                    }
                                    break;
                                }
                                // On CAN, CAN and ACK are echoed back, write errors are ignored,
                                // and the transfer ends as a mismatch after 500 ms.
                                if (ReceBytes.Contains(E_CAN[0]))
                                {
                                    try
                                    {
                                        m_SerialPort.Write(E_CAN, 0, 1);
                                        m_SerialPort.Write(E_ACK, 0, 1);
                                    }
                                    catch { }
                                    m_MainForm.SetStatus(Resources2.UPDATE_MSG_FAIL_MISMATCH);
                                    Thread.Sleep(500);
                                    ret = -1;
                                    return ret;
                                }
                            }
                            else
                            {
                                // When nothing is waiting, this side sends ENQ itself. In
                                // font-programmer mode a failed write is ignored and polling goes
                                // on.
                                try
                                {
                                    m_SerialPort.Write(E_ENQ, 0, 1);
                                }
                                catch (Exception)
                                {
                                    if (!m_bFontProgrammer)
                                    {
                                        m_MainForm.SetStatus(Resources2.UPDATE_MSG_FAIL_CONNECTION);
                                        ret = -1;
                                        return ret;
                                    }
                                }
                            }
                        }
                        catch (TimeoutException)
                        {
                            bFailure = true;
                            continue;
                        }
                        catch (Exception)
                        {
                            m_MainForm.SetStatus(Resources2.UPDATE_MSG_FAIL_CONNECTION);
                            ret = -1;
                            return ret;
                        }
                    }
                    finally
                    {
                        if (nReceive_Num == 0)
                            bFailure = true;
                    }
                }

                // After a failed attempt the port is disposed. On the 20th failure the transfer
                // ends with a failure status.
                if (bFailure)
                {
                    if (++nRetry < 20)
                    {
                        try
                        {
                            m_SerialPort.Dispose();
                        }
                        catch (Exception) { }
                        finally
                        {
                            m_SerialPort = null;
                        }
                        continue;
                    }

                    m_MainForm.SetStatus(Resources2.UPDATE_MSG_FAIL);
                    ret = -1;
                    return ret;
                }
                break;
            }

            // The string is "D" followed by an eight-digit date, all ASCII, so its character count
            // equals its byte count.
            if (m_bPurge == true)
            {
                try
                {
                    var TimeString = "D";
                    TimeString += DateTime.Now.ToString("yyyyMMdd");
                    {
                        byte[] TimeBytes = Encoding.GetEncoding("Shift-JIS").GetBytes(TimeString);
                        m_SerialPort.Write(TimeBytes, 0, TimeString.Length);
                    }
                }
                catch (Exception)
                {
                    m_MainForm.SetStatus(Resources2.UPDATE_MSG_TIMEOUT); //send message fail
                    ret = -1; return ret;
                }
            }

            /* Send SOH */
            m_MainForm.SetStatus(Resources2.UPDATE_MSG_STATUS_DELETE_INFO);

            try
            {
                // The header is always written as exactly 34 bytes.
                m_SerialPort.Write(headFrameBytes, 0, 34);
            }
            catch (Exception)
            {
                m_MainForm.SetStatus(Resources2.UPDATE_MSG_TIMEOUT); //send message fail
                ret = -1; return ret;
            }

            bFailure = false;
            // Waits up to 300 rounds of at least 10 ms, about 3 seconds. ACK continues the
            // transfer, NAK ends it as corrupt, and CAN ends it as a mismatch. When several bytes
            // arrive together, they are checked in that order.
            for (int j = 0; j < 300; ++j)
            {
                if (IsStopRequested() == true)
                    return ret;

                Thread.Sleep(10);
                try
                {
                    try
                    {
                        bFailure = true;
                        nReceive_Num = m_SerialPort.BytesToRead();
                        if (nReceive_Num > 0)
                        {
                            Array.Clear(ReceBytes, 0, ReceBytes.Length);
                            m_SerialPort.Read(ReceBytes, 0, Math.Min(nReceive_Num, ReceBytes.Length));

                            if (ReceBytes.Contains(E_ACK[0]))
                            {
                                bFailure = false;
                                break;
                            }
                            else if (ReceBytes.Contains(E_NAK[0]))
                            {
                                m_MainForm.SetStatus(Resources2.UPDATE_MSG_FAIL_CORRUPT);
                                ret = -1;
                                return ret;
                            }
                            else if (ReceBytes.Contains(E_CAN[0]))
                            {
                                try
                                {
                                    m_SerialPort.Write(E_CAN, 0, 1);
                                    m_SerialPort.Write(E_ACK, 0, 1);
                                }
                                catch { }
                                m_MainForm.SetStatus(Resources2.UPDATE_MSG_FAIL_MISMATCH);
                                Thread.Sleep(500);
                                ret = -1;
                                return ret;
                            }
                        }
                    }
                    catch (TimeoutException)
                    {
                        bFailure = true;
                        continue;
                    }
                    catch (Exception)
                    {
                        m_MainForm.SetStatus(Resources2.UPDATE_MSG_FAIL_CONNECTION);
                        ret = -1; return ret;
                    }
                }
                finally
                {
                    if (nReceive_Num == 0)
                        bFailure = true;
                }
            }

            if (bFailure)
            {
                m_MainForm.SetStatus(Resources2.UPDATE_MSG_FAIL);
                ret = -1;
                return ret;
            }
            //Write font
            i++;
            m_MainForm.SetProgress(i);
            m_MainForm.SetStatus(Resources2.UPDATE_MSG_STATUS_REGISTER_FONT + ((i * 100) / (totalBlockNum + 1)).ToString() + "%");

            rdFile = new BinaryReader(File.Open(fileName, FileMode.Open), Encoding.GetEncoding("Shift-JIS"));
            Thread.Sleep(100);

            for (int iSeq = 0; iSeq < totalBlockNum; ++iSeq)
            {
                if (IsStopRequested() == true)
                    return ret;

                int uSentSize;
                // Every block is the full block size except a nonzero remainder on the last one.
                // For the 10000-byte example that gives 4096, 4096 and 1808 bytes.
                if (iSeq == totalBlockNum - 1 && remainder != 0)
                    uSentSize = remainder;
                else
                    uSentSize = (int)m_uBlockSize;

                SendBytes = rdFile.ReadBytes(uSentSize);
                try
                {
                    m_SerialPort.Write(SendBytes, 0, uSentSize);
                }
                catch
                {
                    m_MainForm.SetStatus(Resources2.UPDATE_MSG_TIMEOUT); //send message fail
                    ret = -1; return ret;
                }

                bFailure = false;
                // Waits up to 3000 rounds, each sleeping at least 1 ms, for ACK or CAN after each
                // block. Other bytes are ignored. Any exception other than a timeout ends the
                // transfer with a timeout status.
                for (int t = 0; t < 3000; ++t)
                {
                    if (IsStopRequested() == true)
                        return ret;

                    try
                    {
                        try
                        {
                            bFailure = true;
                            nReceive_Num = m_SerialPort.BytesToRead();
                            if (nReceive_Num > 0)
                            {
                                Array.Clear(ReceBytes, 0, ReceBytes.Length);
                                // One byte is read per round, so bytes queued before the ACK are
                                // used up one round at a time.
                                m_SerialPort.Read(ReceBytes, 0, 1);
                                if (ReceBytes.Contains(E_ACK[0]))
                                {
                                    bFailure = false;
                                    break;
                                }
                                else if (ReceBytes.Contains(E_CAN[0]))
                                {
                                    try
                                    {
                                        m_SerialPort.Write(E_CAN, 0, 1);
                                        m_SerialPort.Write(E_ACK, 0, 1);
                                    }
                                    catch { }
                                    m_MainForm.SetStatus(Resources2.UPDATE_MSG_FAIL_MISMATCH);
                                    Thread.Sleep(500);
                                    ret = -1;
                                    return ret;
                                }
                            }
                        }
                        catch (TimeoutException)
                        {
                            bFailure = true;
                            continue;
                        }
                        catch (Exception)
                        {
                            m_MainForm.SetStatus(Resources2.UPDATE_MSG_TIMEOUT); //send message fail
                            ret = -1; return ret;
                        }
                    }
                    finally
                    {
                        if (nReceive_Num == 0)
                            bFailure = true;
                    }
                    Thread.Sleep(1);
                }

                if (bFailure)
                {
                    m_MainForm.SetStatus(Resources2.UPDATE_MSG_FAIL);
                    ret = -1;
                    return ret;
                }

                i++;
                m_MainForm.SetStatus(Resources2.UPDATE_MSG_STATUS_REGISTER_FONT + ((i * 100) / (totalBlockNum + 1)).ToString() + "%");

                // The same display rule as the downloader, applied only when reduced reporting is
                // on.
                if (totalBlockNum < 30)
                    bShow = (i % 8) == 2;
                else if (totalBlockNum < 100)
                    bShow = (i % 4) == 2;
                else
                    bShow = true;

                if (!IsReducedReporting() || (IsReducedReporting() && bShow != false))
                    m_MainForm.SetProgress(i);
            }

            //send hashcode
            rdFile.Close();
            rdFile = null;

            // No reply is awaited after the hash. A write error here reaches the outer catch and
            // returns -1.
            m_SerialPort.Write(hashBytes, 0, 16);
            m_MainForm.SetProgress(totalBlockNum + 1);
            m_MainForm.SetStatus(StringDecoder.DecodeString(898557326));

            if (!m_bFontProgrammer)
            {
                try
                {
                    m_SerialPort.Dispose();
                }
                catch (Exception) { }
                finally
                {
                    m_SerialPort = null;
                }
            }

            if (!m_bKeepFile)
            {
                SystemHelper.SetReadOnly(fileName, false);
                File.Delete(fileName);
            }
            // Pause before reporting success: (100 − blocks) × 8 ms below 100 blocks, otherwise
            // 500 ms. With 3 blocks that is 776 ms.
            if (100 - totalBlockNum > 0)
                Thread.Sleep((100 - totalBlockNum) * 8);
            else
                Thread.Sleep(500);

            m_MainForm.SetStatus(Resources2.UPDATE_MSG_SUCCESS);
        }
        catch
        {
            ret = -1;
            m_MainForm.SetStatus(Resources2.UPDATE_MSG_FAIL_CONNECTION);
        }
        finally
        {
            // Runs on every return from the try, including a stop or a failure. It closes the
            // reader, disposes the port unless font-programmer mode keeps it, and resets the
            // progress range.
            if (rdFile != null)
            {
                try
                {
                    try
                    {
                        rdFile.Close();
                    }
                    catch { }
                }
                finally
                {
                    rdFile = null;
                }
            }

            if (!m_bFontProgrammer && m_SerialPort != null && m_SerialPort.IsOpen())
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
        return ret;
    }

    /// <summary>
    /// Sends the second temp path and then the first. If the first transfer fails or a stop is
    /// requested, the second is skipped. The result of the second transfer is not checked.
    /// Exceptions are swallowed, and the flags and busy state are always reset at the end.
    /// </summary>
    private void FileTransferThreadProc()
    {
        SetRunning(true);
        try
        {
            bool bQuit = false;
            m_MainForm.Aborted = true;
            if (m_Extractor.GetSecondTempPath() != null)
            {
                // The name and address are set before each call because HeadFrame reads them
                // during the transfer.
                m_strFileName = StringDecoder.DecodeString(898557280);
                m_uFlashAddress = 0xFFFB0000;
                if (IsStopRequested() || FileTransferThreadProcNormal(m_Extractor.GetSecondTempPath()) < 0)
                    bQuit = true;
                else
                    Thread.Sleep(500);
            }

            // A 500 ms pause separates the two transfers.
            if (!bQuit && m_Extractor.GetFirstTempPath() != null)
            {
                m_strFileName = StringDecoder.DecodeString(898557270);
                m_uFlashAddress = 0xFFF08000;
                if (!IsStopRequested())
                    FileTransferThreadProcNormal(m_Extractor.GetFirstTempPath());
            }
        }
        catch (Exception)
        {
        }
        SetStopRequested(false);
        SetRunning(false);
        m_MainForm.SetBusy(false);
    }

}
