/*
 * Sends a file to a device over a serial port, or receives one from it, on a background thread,
 * reporting status and progress through the form passed to the Start methods. Single ASCII control
 * bytes drive the handshake and the acknowledgement of each block. StartSend has the worker first
 * convert a text record file into a flat binary image with PrepareHexFile, while
 * StartSendWithHeader sends an already binary file with a caller-supplied name and address. Both
 * send paths wait for the form, handshake, send a 34-byte header, stream blocks that each wait for
 * an ACK, and end with the file's 16-byte MD5 hash. ReceiveWorker mirrors this and checks the hash
 * before replacing the target file. The options, the open connection and the cancel flag are
 * fields shared between the caller's thread and the worker, and cancellation is polled between
 * steps rather than interrupting them.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.IO;
using System.Threading;
using System.Security.Cryptography;

/// <summary>
/// The worker thread reads the fields set by each Start method (form, port, path and options) for
/// its whole run, so starting another transfer requires IsWorkerActive to be false.
/// </summary>
public sealed class SerialFileTransfer
{
    /// <summary>
    /// Written by the caller's thread through SetCancelRequested and polled by the worker between
    /// steps; volatile so the worker sees the change without a lock. The worker's outer finally
    /// clears it, so a request is used up by the transfer it stops.
    /// </summary>
    private volatile bool cancelRequested = false;
    /// <summary>
    /// True from the first statement of a worker until its outer finally, which covers conversion,
    /// waiting for the form and cleanup.
    /// </summary>
    private volatile bool workerActive = false;

    private string portName;
    private string filePath;
    private string deviceName;
    /// <summary>
    /// Address of the first data record when the file is converted, or the caller's value in
    /// StartSendWithHeader; BuildHeader writes it into the header.
    /// </summary>
    private uint startAddress;
    /// <summary>
    /// Bytes per acknowledged block. The sender takes it from the caller; ReceiveWorker overwrites
    /// it with the value parsed from the received header.
    /// </summary>
    private uint blockSize;
    /// <summary>
    /// False when filePath names a record file that SendWorker must convert first; only in that
    /// case is the converted temporary image deleted after a completed send.
    /// </summary>
    private bool filePrepared;
    private bool sendTimestamp;
    /// <summary>
    /// When true, the sender reuses a connection that is already open, the handshake loops are
    /// practically unbounded, and the port is left open after the transfer.
    /// </summary>
    private bool keepPortOpen;

    private MainForm2 form;
    private Thread workerThread = null;

    /// <summary>
    /// Kept across transfers so an open port can be reused, and set to null whenever it is disposed
    /// so that the next transfer opens a fresh one.
    /// </summary>
    private SerialConnection connection = null;

    /// <summary>
    /// ASCII control characters used by the protocol, held as one-element arrays so they can be
    /// passed straight to Write and their first element to Contains.
    /// </summary>
    private byte[] soh = new byte[1] { 0x01 };
    private byte[] enq = new byte[1] { 0x05 };
    private byte[] ack = new byte[1] { 0x06 };
    private byte[] nak = new byte[1] { 0x15 };
    private byte[] syn = new byte[1] { 0x16 };
    private byte[] can = new byte[1] { 0x18 };
    /// <summary>
    /// 0xFF byte written into address gaps while records are converted to a binary image.
    /// </summary>
    private byte[] fill = new byte[1] { 0xff };

    /// <summary>
    /// When true, progress bar updates during the blocks are thinned out according to the block
    /// count; the status text still changes after every block.
    /// </summary>
    private bool reducedReporting = false;

    public bool IsCancelRequested()
    {
        return cancelRequested;
    }
    public void SetCancelRequested(bool value)
    {
        cancelRequested = value;
    }

    public bool IsWorkerActive()
    {
        return workerActive;
    }
    private void SetWorkerActive(bool value)
    {
        workerActive = value;
    }

    /// <summary>
    /// Differs from IsWorkerActive: the thread can still be alive for a moment after the worker's
    /// finally has cleared the active flag, and this returns false before the first Start call.
    /// </summary>
    public bool IsThreadAlive()
    {
        return (workerThread != null && workerThread.IsAlive);
    }

    public bool IsReducedReporting()
    {
        return reducedReporting;
    }
    public void SetReducedReporting(bool value)
    {
        reducedReporting = value;
    }

    /// <summary>
    /// Used as the driver's read and write buffer size when a port is opened, and as the receive
    /// buffer size. It is larger than the biggest accepted block size of 0x2000 (8192) bytes, so a
    /// full block fits in one read.
    /// </summary>
    private static readonly int BufferSize = 8200;


    /// <summary>
    /// Converts the record file at filePath into a flat binary image in the app-data folder and
    /// points filePath at that image. It also sets deviceName and startAddress, which BuildHeader
    /// uses later. Returns 0 on success and -1 when the first line lacks the expected prefix.
    /// Returns 1 on a copy failure, on cancellation, or on any exception, including an empty file,
    /// where the first ReadLine gives null. The working copy of the source is deleted in the
    /// finally block.
    /// </summary>
    public int PrepareHexFile()
    {

        string baseName = string.Empty;
        string tempBase = string.Empty;
        StreamReader reader = null;
        BinaryWriter writer = null;
        byte[] data = null;
        
        // Runs on the worker thread; this status text is also the base to which the spinner
        // suffixes are appended during conversion.
        form.SetStatusText(StringDecoder.DecodeString(898559236));

        try
        {
            baseName = Path.GetFileNameWithoutExtension(filePath);
            // Both working files share this base path and differ only in their decoded suffixes:
            // one is the copy of the source, the other the binary output.
            tempBase = SystemHelper.GetAppDataFolder() + StringDecoder.DecodeString(898556598) + baseName;

            // A leftover copy may be read-only, so the flag is cleared before it is deleted.
            if (File.Exists(tempBase + StringDecoder.DecodeString(898559203)))
            {
                SystemHelper.SetReadOnly(tempBase + StringDecoder.DecodeString(898559203), false);
                File.Delete(tempBase + StringDecoder.DecodeString(898559203));
            }

            // The conversion reads a copy, so the user's file is never opened for conversion; the
            // copy's read-only flag is cleared so it can be deleted afterwards.
            File.Copy(filePath, tempBase + StringDecoder.DecodeString(898559203), true);
            SystemHelper.SetReadOnly(tempBase + StringDecoder.DecodeString(898559203), false);

        }
        catch
        {
            // Removes a partial copy before returning 1, which SendWorker turns into its own
            // status message.
            if (File.Exists(tempBase + StringDecoder.DecodeString(898559203)))
            {
                SystemHelper.SetReadOnly(tempBase + StringDecoder.DecodeString(898559203), false);
                File.Delete(tempBase + StringDecoder.DecodeString(898559203));
            }

            return 1;
        }

        try
        {
            // The copy is read with the same decoded encoding that the header and the block reader
            // use.
            reader = new StreamReader(tempBase + StringDecoder.DecodeString(898559203), Encoding.GetEncoding(StringDecoder.DecodeString(898557700)));
            if (File.Exists(tempBase + StringDecoder.DecodeString(898559198)))
            {
                SystemHelper.SetReadOnly(tempBase + StringDecoder.DecodeString(898559198), false);
                File.Delete(tempBase + StringDecoder.DecodeString(898559198));
            }

            // FileMode.Create truncates an existing file; the delete above is still needed for a
            // read-only leftover.
            writer = new BinaryWriter(File.Open(tempBase + StringDecoder.DecodeString(898559198), FileMode.Create));
            string line = reader.ReadLine();
            int count = 0;
            int index = 0;


            // The first line must start with a decoded prefix and carries the device name; without
            // it the method returns -1, and the finally block still closes both files.
            if (line.StartsWith(StringDecoder.DecodeString(898559189), StringComparison.Ordinal))
            {
                // The two hex characters at offset 3 are a byte count. Subtracting 3 leaves the
                // number of name bytes, which are read as hex pairs starting at offset 9. A count
                // field of 0F (15) yields 12 name bytes.
                count = Convert.ToInt32(SystemHelper.SubstringBytes(line, 3, 2), 16);
                count -= (0x02 + 0x01);
                data = new byte[count + 1];
                for (index = 0; index < count; index++)
                {
                    data[index] = (byte)Convert.ToInt32(SystemHelper.SubstringBytes(line, 9 + index * 2, 2), 16);
                }
                // The extra slot holds a zero byte, so deviceName ends with a '\0' character after
                // the name bytes; BuildHeader then cuts or pads the name to 11 characters.
                data[count] = 0x00;
                deviceName = Encoding.ASCII.GetString(data);
            }
            else
            {
                return -1;
            }

            bool firstRecord = true;
            uint nextAddress = 0;
            uint address = 0;
            uint spinnerStep = 0;
            uint recordCounter = 0;
            string statusText = string.Empty;
            int addressLength;

            // Peek returns -1 at the end of the stream, which ends the loop after the last line.
            while (reader.Peek() >= 0)
            {

                // Tested before every record so a long conversion can be cancelled; SendWorker
                // checks the cancel flag before looking at the returned 1.
                if (IsCancelRequested())
                {
                    return 1;
                }

                line = reader.ReadLine();

                // The record prefix selects the address width in bytes: 2, 3 or 4. Lines with any
                // other prefix are skipped and produce no output.
                if (line.StartsWith(StringDecoder.DecodeString(898559170), StringComparison.Ordinal))
                {
                    addressLength = 0x02;
                }
                else if (line.StartsWith(StringDecoder.DecodeString(898559163), StringComparison.Ordinal))
                {
                    addressLength = 0x03;
                }
                else if (line.StartsWith(StringDecoder.DecodeString(898559152), StringComparison.Ordinal))
                {
                    addressLength = 0x04;
                }
                else
                {
                    continue;
                }

                // The byte count minus the address bytes and one further byte gives the data
                // length; a count of 0x13 (19) with a 2-byte address leaves 16 data bytes.
                count = Convert.ToInt32(SystemHelper.SubstringBytes(line, 3, 2), 16);
                count -= (addressLength + 0x01);

                // The first data record fixes startAddress, and every later record is placed
                // relative to it, so byte 0 of the output belongs to that address.
                if (firstRecord)
                {
                    startAddress = Convert.ToUInt32(SystemHelper.SubstringBytes(line, 5, addressLength * 2), 16);
                    firstRecord = false;
                    address = startAddress;
                    nextAddress = address;
                }
                else
                {
                    address = Convert.ToUInt32(SystemHelper.SubstringBytes(line, 5, addressLength * 2), 16);
                }

                // A forward jump in address is filled with 0xFF bytes so each record lands at its
                // address minus startAddress. A 16-byte record at 0x1000 sets nextAddress to
                // 0x1010, so a following record at 0x1020 first writes 16 fill bytes.
                if (address != nextAddress)
                {
                    for (int gap = (int)(address - nextAddress), fillIndex = 0; fillIndex < gap; fillIndex++)
                    {
                        writer.Write(fill);
                    }

                }

                data = new byte[count];
                // nextAddress is where a contiguous next record would start, and the gap check
                // above compares against it.
                nextAddress = address + (uint)count;
                for (int byteIndex = 0; byteIndex < count; byteIndex++)
                {
                    // Data hex pairs follow the address field at offset 5 plus two characters per
                    // address byte: offset 9 for a 2-byte address and 13 for a 4-byte one.
                    data[byteIndex] = (byte)Convert.ToInt32(SystemHelper.SubstringBytes(line, 5 + addressLength * 2 + byteIndex * 2, 2), 16);
                }

                writer.Write(data);

                // The status is refreshed only after more than 10000 (0x2710) records. spinnerStep
                // cycles 1, 2, 3, 0 and appends one of three decoded suffixes, or none for 0.
                if ((++recordCounter) > 0x2710)
                {
                    recordCounter = 0x00;
                    if ((++spinnerStep) >= 0x04)
                    {
                        spinnerStep = 0x00;
                    }

                    statusText = StringDecoder.DecodeString(898559236);
                    switch (spinnerStep % 0x04)
                    {
                        case 0x1:
                            statusText += StringDecoder.DecodeString(898559145);
                            break;
                        case 0x2:
                            statusText += StringDecoder.DecodeString(898559142);
                            break;
                        case 0x3:
                            statusText += StringDecoder.DecodeString(898559133);
                            break;
                        case 0x0:
                            break;
                    }

                    form.SetStatusText(statusText);
                }


            }

        }
        catch
        {
            // Any parse or IO error, such as a malformed hex pair, ends the conversion with 1; the
            // finally block still closes both files.
            return 1;
        }
        finally
        {
            if (reader != null)
            {
                reader.Close();
            }
            if (writer != null)
            {
                writer.Close();
            }
            // Only the working copy of the source is removed here; the binary output stays for
            // SendWorker to read.
            SystemHelper.SetReadOnly(tempBase + StringDecoder.DecodeString(898559203), false);
            File.Delete(tempBase + StringDecoder.DecodeString(898559203));
        }

        // From here on filePath names the binary image, so SendWorker's length, hash and block
        // reads all use the converted data.
        filePath = tempBase + StringDecoder.DecodeString(898559198);

        return 0;
    }

    /// <summary>
    /// Starts sending a record file that the worker converts first (filePrepared is false), so
    /// deviceName and startAddress come from the file. The cancel flag is reset and the form is
    /// marked busy before the thread starts, and the worker's finally clears busy again.
    /// </summary>
    public void StartSend(MainForm2 form, string portName, string filePath, uint blockSize, bool keepPortOpen, bool sendTimestamp)
    {
        SetCancelRequested(false);
        this.form = form;
        this.form.SetStatusText(string.Empty);
        this.form.SetBusy(true);
        this.portName = portName;
        filePrepared = false;
        this.filePath = filePath;
        this.blockSize = blockSize;
        this.keepPortOpen = keepPortOpen;
        this.sendTimestamp = sendTimestamp;
        // Each transfer gets a new thread, and the previous Thread reference is replaced.
        workerThread = new Thread(new ThreadStart(SendWorker));
        workerThread.Start();
    }

    /// <summary>
    /// Starts sending a file that is already a binary image, with the name and start address taken
    /// from the caller; conversion is skipped and the file is not deleted afterwards.
    /// </summary>
    public void StartSendWithHeader(MainForm2 form, string portName, string filePath, string deviceName, uint startAddress, uint blockSize, bool keepPortOpen, bool sendTimestamp)
    {
        SetCancelRequested(false);
        this.form = form;
        this.form.SetStatusText(string.Empty);
        this.form.SetBusy(true);
        this.portName = portName;
        filePrepared = true;
        this.filePath = filePath;
        this.deviceName = deviceName;
        this.startAddress = startAddress;
        this.blockSize = blockSize;
        this.keepPortOpen = keepPortOpen;
        this.sendTimestamp = sendTimestamp;
        workerThread = new Thread(new ThreadStart(SendWorker));
        workerThread.Start();
    }

    /// <summary>
    /// Builds the header text from SOH, the device name cut or padded to 11 characters, the start
    /// address in a decoded format, the file length cut to 10 characters and left-padded with
    /// zeros, and the block size in a decoded format. SendWorker writes it with a count of 34, so
    /// the encoded header must be at least 34 bytes long.
    /// </summary>
    private string BuildHeader(string fileLength)
    {
        string header = Encoding.GetEncoding(StringDecoder.DecodeString(898557700)).GetString(soh, 0, 0x01);
        header += SystemHelper.TakeFirstBytes(deviceName, 11).PadRight(11, ' ');
        header += startAddress.ToString(StringDecoder.DecodeString(898557574));
        header += SystemHelper.TakeFirstBytes(fileLength, 10).PadLeft(10, '0');
        header += blockSize.ToString(StringDecoder.DecodeString(898557567));

        return header;
    }

    /// <summary>
    /// Runs the whole send on the worker thread. The order is: optional conversion, block count,
    /// header and MD5, waiting for the form, the ENQ/SYN handshake with port reopen retries, an
    /// optional timestamp, the header with its ACK or NAK, each block with its ACK, and finally the
    /// hash. Every failure sets a status message and returns. The nested finally blocks close the
    /// reader, release the port unless keepPortOpen is set, and reset the progress, busy and cancel
    /// state.
    /// </summary>
    private void SendWorker()
    {
        long fileLength = 0;
        int progress = 0;
        BinaryReader reader = null;
        // 256-byte buffer for control replies; it is cleared before each read so only the bytes
        // just read are examined.
        byte[] readBuffer = new byte[0x0100];
        int available = 0;
        bool timedOut = false;
        int retryCount = 0;
        // Decides whether the current block's progress value is sent to the form while reduced
        // reporting is on.
        bool shouldReport = true;

        SetWorkerActive(true);

        try
        {
            if (!filePrepared)
            {
                int prepareResult = PrepareHexFile();

                // Cancellation is tested first because a cancelled conversion also returns 1.
                // Codes 1 and -1 each get their own message, and any other code is included in a
                // message.
                if (prepareResult != 0)
                {
                    if (IsCancelRequested())
                    {
                        form.SetStatusText(StringDecoder.DecodeString(898558782));
                        return;
                    }

                    if (prepareResult == 0x01)
                    {
                        form.SetStatusText(StringDecoder.DecodeString(898559118));
                        return;
                    }

                    if (prepareResult == -0x01)
                    {
                        form.SetStatusText(StringDecoder.DecodeString(898559095));
                        return;
                    }

                    form.SetStatusText(StringDecoder.DecodeString(898559054) + prepareResult.ToString() + StringDecoder.DecodeString(898559019));
                    return;
                }
            }

            form.SetStatusText(StringDecoder.DecodeString(898557556));

            FileInfo fileInfo = new FileInfo(filePath);
            fileLength = fileInfo.Length;

            // blockCount rounds up. A 10000-byte file with 4096-byte blocks gives a tail of 1808
            // and 3 blocks, the last one 1808 bytes long. A zero block size throws here and is
            // caught by the outer handler.
            int tail = (int)(fileLength % blockSize);
            int blockCount = 0;
            if (tail == 0)
            {
                blockCount = (int)(fileLength / blockSize);
            }
            else
            {
                blockCount = (int)(fileLength / blockSize) + 1;
            }

            // The range has one extra step for the header, so progress reaches blockCount + 1 when
            // the hash has been sent.
            form.SetProgressRange(0, blockCount + 1);

            // The file length is formatted with a decoded format string before BuildHeader cuts it
            // to 10 characters.
            byte[] header = Encoding.GetEncoding(StringDecoder.DecodeString(898557700)).GetBytes(BuildHeader(fileLength.ToString(StringDecoder.DecodeString(898557531))));

            // The hash covers the whole file as it is on disk at this point and is sent after the
            // last block so the receiver can compare it.
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            FileStream hashStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] hash = md5.ComputeHash(hashStream);
            hashStream.Close();
            hashStream = null;

            form.SetStatusText(StringDecoder.DecodeString(898557920));

            int spinnerStep = 0;
            string statusText = string.Empty;
            // Polls every 300 ms until the form reports highlighting, cycling the status through
            // four decoded messages; a cancel here returns before any port is opened.
            while (!form.IsHighlighting())
            {
                if (IsCancelRequested())
                {
                    return;
                }

                if ((++spinnerStep) >= 0x04)
                {
                    spinnerStep = 0;
                }

                int spinnerIndex = spinnerStep % 0x04;
                switch (spinnerIndex)
                {
                    case 0x00:
                        statusText = StringDecoder.DecodeString(898557920);
                        break;
                    case 0x01:
                        statusText = StringDecoder.DecodeString(898557905);
                        break;
                    case 0x02:
                        statusText = StringDecoder.DecodeString(898557892);
                        break;
                    case 0x03:
                        statusText = StringDecoder.DecodeString(898557865);
                        break;
                }
                form.SetStatusText(statusText);

                Thread.Sleep(0x012c);
            }

            try
            {

                // Without keepPortOpen, a connection left open by an earlier transfer is flushed
                // and disposed so the handshake starts on a fresh port; with keepPortOpen it is
                // reused as it is.
                if (connection != null && connection.IsOpen() && !keepPortOpen)
                {
                    connection.DiscardInBuffer();
                    connection.DiscardOutBuffer();

                    try
                    {
                        connection.Dispose();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        connection = null;
                    }
                }

                // Each pass of this loop opens the port if needed and runs one handshake window;
                // on a timeout the port is disposed and reopened, for up to 20 passes.
                while (true)
                {
                    form.SetStatusText(StringDecoder.DecodeString(898557840));

                    try
                    {
                        if (connection == null)
                        {
                            // Opens the port at 115200 baud with 8 data bits, one stop bit and no
                            // parity, and sets 1000 ms read and write timeouts.
                            connection = new SerialConnection(new PortSettings(portName, 115200, 0x08, StopBits.One, Parity.None, false, false, BufferSize, BufferSize));
                            connection.SetReadTimeout(0x03e8);
                            connection.SetWriteTimeout(0x03e8);
                        }
                    }
                    catch(UnauthorizedAccessException)
                    {
                        // A port that cannot be opened because access is denied ends the send at
                        // once, without retries.
                        form.SetStatusText(StringDecoder.DecodeString(898557837));
                        return;
                    }

                    timedOut = false;
                    // Handshake window of 120 polls about 100 ms apart (about 12 s), or
                    // practically unbounded with keepPortOpen. When nothing has been received, ENQ
                    // is sent. An ENQ from the device is answered with SYN and ends the handshake.
                    // A CAN is answered with CAN and then ACK, and the send aborts.
                    for (int attempt = 0; attempt < (keepPortOpen ? int.MaxValue : 0x78); attempt++)
                    {

                        if (IsCancelRequested())
                        {
                            return;
                        }

                        Thread.Sleep(0x64);

                        try
                        {
                            // timedOut starts each poll as true and only the ENQ branch clears it,
                            // so after the loop the flag tells whether the handshake succeeded.
                            timedOut = true;
                            available = connection.BytesToRead();
                            if (available > 0x00)
                            {
                                // Clearing first stops bytes from an earlier read from matching
                                // Contains; the read is capped at the 256-byte buffer.
                                Array.Clear(readBuffer, 0x00, readBuffer.Length);
                                connection.Read(readBuffer, 0x00, Math.Min(available, readBuffer.Length));
                                if (readBuffer.Contains(enq[0x00]))
                                {
                                    try
                                    {
                                        timedOut = false;

                                        Thread.Sleep(0x64);

                                        connection.Write(syn, 0x00, 0x01);
                                    }
                                    catch
                                    {
                                        form.SetStatusText(StringDecoder.DecodeString(898557770));
                                        return;
                                    }

                                    break;
                                }
                                else if (readBuffer.Contains(can[0x00]))
                                {
                                    // The device cancelled. CAN followed by ACK acknowledges this,
                                    // write errors are ignored because the transfer ends anyway,
                                    // and the worker waits 500 ms before returning.
                                    try
                                    {
                                        connection.Write(can, 0x00, 0x01);
                                        connection.Write(ack, 0x00, 0x01);
                                    }
                                    catch
                                    {

                                    }

                                    form.SetStatusText(StringDecoder.DecodeString(898559011));
                                    Thread.Sleep(0x01F4);

                                    return;
                                }
                            }
                            else
                            {
                                try
                                {
                                    // With nothing received yet, ENQ is sent to prompt the device;
                                    // with keepPortOpen a write error is ignored and polling
                                    // continues.
                                    connection.Write(enq, 0x00, 0x01);
                                }
                                catch
                                {
                                    if (!keepPortOpen)
                                    {
                                        form.SetStatusText(StringDecoder.DecodeString(898557770));
                                        return;
                                    }
                                }
                            }
                        }
                        catch(TimeoutException)
                        {
                            // A timeout counts as a failed poll, and the loop moves on to the next
                            // attempt.
                            timedOut = true;
                            continue;
                        }
                        catch
                        {
                            form.SetStatusText(StringDecoder.DecodeString(898557770));
                            return;
                        }
                        finally
                        {
                            // Runs after every poll, including the one that breaks on ENQ;
                            // available is still above zero then, so a successful handshake is not
                            // marked as timed out.
                            if (available == 0)
                            {
                                timedOut = true;
                            }
                        }
                    }

                    if (!timedOut)
                    {
                        break;
                    }

                    // After 20 failed windows the loop gives up with timedOut still true, which
                    // the check below reports.
                    if ((++retryCount) >= 0x14)
                    {
                        break;
                    }

                    try
                    {
                        // Disposes the port between windows, ignoring any error, and nulls
                        // connection so the next pass creates a new one.
                        connection.Dispose();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        connection = null;
                    }
                }

                if (timedOut)
                {
                    form.SetStatusText(StringDecoder.DecodeString(898557755));
                    return;
                }

                // The optional timestamp is a decoded prefix plus the local time in a decoded
                // format, sent before the header. The count passed to Write is the string's
                // character count, so the encoding has to give one byte per character.
                if (sendTimestamp)
                {
                    try
                    {
                        string timestamp = StringDecoder.DecodeString(898557500);
                        timestamp += DateTime.Now.ToString(StringDecoder.DecodeString(898557492));

                        byte[] timestampBytes = Encoding.GetEncoding(StringDecoder.DecodeString(898557700)).GetBytes(timestamp);
                        connection.Write(timestampBytes, 0x00, timestamp.Length);
                    }
                    catch
                    {
                        form.SetStatusText(StringDecoder.DecodeString(898557467));
                        return;
                    }
                }

                form.SetStatusText(StringDecoder.DecodeString(898557452));
                try
                {
                    // Exactly 34 (0x22) bytes of the header are sent, matching the at-least-34
                    // bytes the receiver waits for.
                    connection.Write(header, 0x00, 0x22);
                }
                catch
                {
                    form.SetStatusText(StringDecoder.DecodeString(898557427));
                    return;
                }

                timedOut = false;
                // Header reply window of 300 polls of 10 ms (about 3 s). ACK continues, NAK ends
                // with its own status message, and CAN is answered with CAN and ACK and aborts.
                for (int attempt = 0; attempt < 0x012c; attempt++)
                {
                    if (IsCancelRequested())
                    {
                        return;
                    }

                    Thread.Sleep(0x0a);

                    try
                    {
                        timedOut = true;
                        available = connection.BytesToRead();
                        if (available > 0)
                        {
                            Array.Clear(readBuffer, 0x00, readBuffer.Length);
                            connection.Read(readBuffer, 0x00, Math.Min(available, readBuffer.Length));
                            if (readBuffer.Contains(ack[0x00]))
                            {
                                timedOut = false;
                                break;
                            }
                            else if (readBuffer.Contains(nak[0x00]))
                            {
                                form.SetStatusText(StringDecoder.DecodeString(898557402));
                                return;
                            }
                            else if (readBuffer.Contains(can[0x00]))
                            {
                                try
                                {
                                    connection.Write(can, 0x00, 0x01);
                                    connection.Write(ack, 0x00, 0x01);
                                }
                                catch
                                {

                                }

                                form.SetStatusText(StringDecoder.DecodeString(898559011));
                                Thread.Sleep(0x01F4);

                                return;
                            }
                        }


                    }
                    catch (TimeoutException)
                    {
                        timedOut = true;
                        continue;
                    }
                    catch
                    {
                        form.SetStatusText(StringDecoder.DecodeString(898557770));
                        return;
                    }
                    finally
                    {
                        if (available == 0)
                        {
                            timedOut = true;
                        }
                    }

                }

                if (timedOut)
                {
                    form.SetStatusText(StringDecoder.DecodeString(898557755));
                    return;
                }

                // The header is the first progress step, so with 9 blocks the percentage shown now
                // is 1 * 100 / 10 = 10.
                progress += 0x01;
                form.SetProgressValue(progress);
                form.SetStatusText(StringDecoder.DecodeString(898557385) + ((progress * 0x64) / (blockCount + 0x01)).ToString() + StringDecoder.DecodeString(898557671));

                // The file is opened only after the header has been acknowledged; FileMode.Open
                // throws if the file is gone, and the catch below reports it.
                reader = new BinaryReader(File.Open(filePath, FileMode.Open), Encoding.GetEncoding(StringDecoder.DecodeString(898557700)));
                Thread.Sleep(0x64);

                for (int blockIndex = 0; blockIndex < blockCount; blockIndex++)
                {
                    if (IsCancelRequested())
                    {
                        return;
                    }

                    int length;
                    // Every block is blockSize bytes except the last, which carries the remainder
                    // when the length is not an exact multiple of blockSize.
                    if (blockIndex == (blockCount - 1) && tail != 0)
                    {
                        length = tail;
                    }
                    else
                    {
                        length = (int)blockSize;
                    }

                    byte[] block = reader.ReadBytes(length);
                    try
                    {
                        connection.Write(block, 0x00, length);
                    }
                    catch
                    {
                        form.SetStatusText(StringDecoder.DecodeString(898557368));
                        return;
                    }

                    timedOut = false;
                    // Block reply window of up to 3000 polls with a 1 ms sleep, reading one byte
                    // at a time so an ACK is seen as soon as it arrives. A CAN aborts as in the
                    // handshake, and any other byte is consumed and ignored.
                    for (int attempt = 0; attempt < 0x0bb8; attempt++)
                    {
                        if (IsCancelRequested())
                        {
                            return;
                        }

                        try
                        {
                            timedOut = true;
                            available = connection.BytesToRead();
                            if (available > 0x00)
                            {
                                Array.Clear(readBuffer, 0x00, readBuffer.Length);
                                connection.Read(readBuffer, 0x00, 0x01);
                                if (readBuffer.Contains(ack[0x00]))
                                {
                                    timedOut = false;
                                    break;
                                }
                                else if (readBuffer.Contains(can[0x00]))
                                {
                                    try
                                    {
                                        connection.Write(can, 0x00, 0x01);
                                        connection.Write(ack, 0x00, 0x01);
                                    }
                                    catch
                                    {

                                    }

                                    form.SetStatusText(StringDecoder.DecodeString(898559011));
                                    Thread.Sleep(0x01F4);

                                    return;
                                }
                            }

                        }
                        catch (TimeoutException)
                        {
                            timedOut = true;
                            continue;
                        }
                        catch
                        {
                            form.SetStatusText(StringDecoder.DecodeString(898557347));
                            return;
                        }
                        finally
                        {
                            if (available == 0)
                            {
                                timedOut = true;
                            }
                        }

                        Thread.Sleep(0x01);
                    }

                    if (timedOut)
                    {
                        form.SetStatusText(StringDecoder.DecodeString(898557755));
                        return;
                    }

                    // progress counts the header plus the blocks sent so far, so with 9 blocks the
                    // last block shows 10 * 100 / 10 = 100.
                    progress += 0x01;
                    form.SetStatusText(StringDecoder.DecodeString(898557385) + ((progress * 0x64) / (blockCount + 0x01)).ToString() + StringDecoder.DecodeString(898557671));

                    // With reduced reporting, fewer than 30 blocks update the bar when progress %
                    // 8 == 2 (at 2, 10, 18, 26), fewer than 100 blocks when progress % 4 == 2, and
                    // larger transfers after every block.
                    if (blockCount < 0x1e)
                    {
                        shouldReport = ((progress % 0x08) == 0x02);
                    }
                    else if (blockCount < 0x64)
                    {
                        shouldReport = ((progress % 0x04) == 0x02);
                    }
                    else
                    {
                        shouldReport = true;
                    }

                    if (!IsReducedReporting() || (IsReducedReporting() && shouldReport != false))
                    {
                        form.SetProgressValue(progress);
                    }
                }

                reader.Close();
                reader = null;

                // The 16-byte MD5 of the whole file follows the last acknowledged block, and no
                // reply is awaited for it.
                connection.Write(hash, 0x00, 0x10);
                form.SetProgressValue(blockCount + 1);
                form.SetStatusText(StringDecoder.DecodeString(898557326));

                if (!keepPortOpen)
                {
                    try
                    {
                        connection.Dispose();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        connection = null;
                    }
                }

                // Only the temporary image made by PrepareHexFile is deleted; a file supplied
                // through StartSendWithHeader is kept.
                if (!filePrepared)
                {
                    SystemHelper.SetReadOnly(filePath, false);
                    File.Delete(filePath);
                }

                // Pauses before the final status for (100 - blockCount) * 8 ms when there are
                // fewer than 100 blocks, e.g. 480 ms for 40 blocks, and 500 ms otherwise.
                if ((100 - blockCount) > 0)
                {
                    Thread.Sleep((100 - blockCount) * 0x08);
                }
                else
                {
                    Thread.Sleep(0x01f4);
                }
                
                form.SetStatusText(StringDecoder.DecodeString(898557297));
            }
            catch
            {
                form.SetStatusText(StringDecoder.DecodeString(898557770));
            }
            finally
            {
                // Closes the block reader if an early return or an exception left it open.
                if (reader != null)
                {
                    try
                    {
                        reader.Close();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        reader = null;
                    }

                }

                // Releases the port after a failed or cancelled send unless keepPortOpen is set;
                // after a successful send without keepPortOpen, connection is already null.
                if (!keepPortOpen && connection != null && connection.IsOpen())
                {
                    try
                    {
                        connection.Dispose();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        connection = null;
                    }
                }

                // Resets the progress range to 0..100 on every exit from the transfer.
                form.SetProgressRange(0, 100);
            }
        }
        catch
        {
            form.SetStatusText(StringDecoder.DecodeString(898557770));
        }
        finally
        {
            // Clears the cancel flag so the next Start is unaffected, and drops the busy and
            // active flags last, after all other cleanup.
            SetCancelRequested(false);
            form.SetBusy(false);
            SetWorkerActive(false);
        }
    }

    /// <summary>
    /// Starts receiving into filePath on a new worker thread; the block size is not taken from the
    /// caller but from the sender's header.
    /// </summary>
    public void StartReceive(MainForm2 form, string portName, string filePath, bool keepPortOpen)
    {
        SetCancelRequested(false);
        this.form = form;
        this.form.SetStatusText(string.Empty);
        this.form.SetBusy(true);
        this.portName = portName;
        this.filePath = filePath;
        this.keepPortOpen = keepPortOpen;
        workerThread = new Thread(new ThreadStart(ReceiveWorker));
        workerThread.Start();
    }

    /// <summary>
    /// The receiving side of the protocol. It waits for the form, opens the port, and sends ENQ
    /// until the device answers SYN. It then reads and checks the header and collects the blocks
    /// into a temporary file, acknowledging each one. Last, it reads 16 hash bytes and compares
    /// them with the temporary file's MD5, replacing filePath only on a match. Failures set a
    /// status and return, and the finally blocks close the files and the port and reset the form
    /// state.
    /// </summary>
    private void ReceiveWorker()
    {
        SetWorkerActive(true);

        try
        {
            // Blocks go to a temporary file in the app-data folder, so filePath is only touched
            // after the hash matches.
            string fileTemp = SystemHelper.GetAppDataFolder() + StringDecoder.DecodeString(898556598) + Path.GetFileNameWithoutExtension(filePath) + StringDecoder.DecodeString(898559203);
            long fileLength = 0;
            long receivedLength = 0;
            int piececount = 0;
            int i = 0;

            BinaryWriter fswrite = null;
            FileStream fsread = null;
            int dataread = 0;
            byte[] rdbuffer = new byte[BufferSize];
            bool timedOut = false;
            bool headerValid = true;
            bool shouldReport = true;

            // A temporary file left by an earlier run is removed first.
            SystemHelper.SetReadOnly(fileTemp, false);


            File.Delete(fileTemp);

            // set message
            int spinnerStep = 0;
            string statusText = string.Empty;
            // Same 300 ms wait for the form as in SendWorker; cancelling here returns before the
            // port is touched.
            while (!form.IsHighlighting())
            {
                if (IsCancelRequested())
                {
                    return;
                }

                if ((++spinnerStep) >= 4)
                {
                    spinnerStep = 0;
                }

                int spinnerIndex = spinnerStep % 4;
                switch (spinnerIndex)
                {
                    case 0x00:
                        statusText = StringDecoder.DecodeString(898557920);
                        break;
                    case 0x01:
                        statusText = StringDecoder.DecodeString(898557905);
                        break;
                    case 0x02:
                        statusText = StringDecoder.DecodeString(898557892);
                        break;
                    case 0x03:
                        statusText = StringDecoder.DecodeString(898557865);
                        break;
                }

                form.SetStatusText(statusText);

                Thread.Sleep(0x012c);
            }
            try
            {
                // Unlike the sender, the receiver always closes an existing connection here,
                // whatever keepPortOpen says, and then opens a new one.
                if (connection != null && connection.IsOpen())
                {
                    connection.DiscardInBuffer();
                    connection.DiscardOutBuffer();
                    try
                    {
                        connection.Dispose();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        connection = null;
                    }
                }

                form.SetStatusText(StringDecoder.DecodeString(898557840));

                try
                {
                    connection = new SerialConnection(new PortSettings(portName, 115200, 8, StopBits.One, Parity.None, false, false, BufferSize, BufferSize));
                    connection.SetReadTimeout(0x03e8);
                    connection.SetWriteTimeout(0x03e8);
                }
                catch (UnauthorizedAccessException)
                {
                    form.SetStatusText(StringDecoder.DecodeString(898557837));
                    return;
                }

                timedOut = false;
                // Handshake of up to 1200 rounds (practically unbounded with keepPortOpen), each
                // writing ENQ, waiting 100 ms and reading one byte. SYN ends the handshake, while
                // CAN is answered with CAN and ACK and aborts. At 100 ms per round, 1200 rounds
                // take at least two minutes.
                for (int attempt = 0; attempt < (keepPortOpen ? int.MaxValue : 0x04b0); attempt++)
                {
                    if (IsCancelRequested())
                    {
                        return;
                    }

                    try
                    {
                        timedOut = false;
                        connection.Write(enq, 0x00, 0x01);
                    }
                    catch (TimeoutException)
                    {
                        timedOut = true;
                        continue;
                    }
                    catch
                    {
                        // With keepPortOpen a write error is ignored and the round goes on to the
                        // read.
                        if (!keepPortOpen)
                        {
                            form.SetStatusText(StringDecoder.DecodeString(898557770));
                            return;
                        }
                    }

                    Thread.Sleep(0x64);

                    if (IsCancelRequested())
                    {
                        return;
                    }

                    try
                    {
                        timedOut = false;
                        dataread = connection.BytesToRead();
                        if (dataread > 0)
                        {
                            connection.Read(rdbuffer, 0x00, 0x01);

                            if (rdbuffer.Contains(syn[0x00]))
                            {
                                break;
                            }
                            else if (rdbuffer.Contains(can[0x00]))
                            {
                                try
                                {
                                    connection.Write(can, 0x00, 0x01);
                                    connection.Write(ack, 0x00, 0x01);
                                }
                                catch
                                {

                                }

                                form.SetStatusText(StringDecoder.DecodeString(898559011));
                                Thread.Sleep(0x01F4);

                                return;
                            }

                        }

                    }
                    catch (TimeoutException)
                    {
                        timedOut = true;
                        continue;
                    }
                    catch
                    {
                        form.SetStatusText(StringDecoder.DecodeString(898557770));
                        return;
                    }
                    finally
                    {
                        // A round that read no byte is marked as timed out; a break on SYN leaves
                        // timedOut false because a byte was read.
                        if (dataread == 0)
                        {
                            timedOut = true;
                        }
                    }

                }

                if (timedOut)
                {
                    form.SetStatusText(StringDecoder.DecodeString(898557755));
                    return;
                }

                form.SetStatusText(StringDecoder.DecodeString(898557742));

                timedOut = false;
                dataread = 0x00;
                // Header window of 30 polls of 100 ms (about 3 s) until at least 34 bytes are
                // buffered, after which everything available is read into rdbuffer. Cancelling
                // here sends CAN so the device stops as well.
                for (int attempt = 0; attempt < 0x1e; attempt++)
                {
                    if (IsCancelRequested())
                    {
                        connection.Write(can, 0x00, 0x01);

                        return;
                    }

                    dataread = 0x00;
                    Thread.Sleep(0x64);

                    try
                    {
                        timedOut = false;
                        dataread = connection.BytesToRead();
                        if (dataread >= 0x22)
                        {
                            connection.Read(rdbuffer, 0x00, dataread);
                            break;
                        }
                        else
                        {
                            timedOut = true;
                        }
                    }
                    catch (TimeoutException)
                    {
                        timedOut = true;
                        continue;
                    }
                    catch
                    {
                        form.SetStatusText(StringDecoder.DecodeString(898557770));
                        return;
                    }
                }

                if (timedOut)
                {
                    form.SetStatusText(StringDecoder.DecodeString(898557755));
                    return;
                }

                {
                    // The whole buffer is decoded as text. The file length is parsed from 10 hex
                    // characters at offset 21 and the block size from 4 hex characters at offset
                    // 31; a malformed field throws and is caught by the outer handler.
                    string headerText = Encoding.GetEncoding(StringDecoder.DecodeString(898557700)).GetString(rdbuffer);
                    fileLength = Convert.ToInt64(SystemHelper.SubstringBytes(headerText, 21, 10), 16);
                    blockSize = Convert.ToUInt32(SystemHelper.SubstringBytes(headerText, 31, 4), 16);

                    // The block size must be from 1 to 0x2000 (8192), which keeps every block
                    // within the 8200-byte receive buffer.
                    if (blockSize == 0 || blockSize > 0x2000)
                    {
                        headerValid = false;
                    }

                    int tail = 0;
                    long pieces = 0;
                    if (headerValid)
                    {
                        // Rounds up the same way as the sender: 10000 bytes in 4096-byte blocks
                        // give 3 pieces with a 1808-byte tail. A piece count that does not fit in
                        // an int is rejected.
                        tail = (int)(fileLength % blockSize);
                        pieces = (tail == 0) ? (fileLength / blockSize) : (fileLength / blockSize) + 1;
                        if (pieces >= int.MaxValue)
                        {
                            headerValid = false;
                            pieces = 0;
                        }
                    }
                    piececount = (int)pieces;

                    // The device gets ACK for an accepted header and NAK otherwise, before the
                    // receiver stops on a bad header.
                    try
                    {
                        if (headerValid)
                        {
                            connection.Write(ack, 0x00, 0x01);
                        }
                        else
                        {
                            connection.Write(nak, 0x00, 0x01);
                        }
                    }
                    catch
                    {
                        form.SetStatusText(StringDecoder.DecodeString(898557770));
                        return;
                    }

                    if (!headerValid)
                    {
                        form.SetStatusText(StringDecoder.DecodeString(898557770));
                        return;
                    }


                    // The header is progress step 1 of piececount + 1, matching the sender's
                    // numbering.
                    form.SetProgressRange(0, piececount + 1);
                    i++;
                    form.SetProgressValue(i);
                    form.SetStatusText(StringDecoder.DecodeString(898557684) + (i * 100 / (piececount + 1)) + StringDecoder.DecodeString(898557671));

                    if (File.Exists(fileTemp))
                    {
                        SystemHelper.SetReadOnly(fileTemp, false);
                        File.Delete(fileTemp);
                    }

                    fswrite = new BinaryWriter(File.Open(fileTemp, FileMode.Create), Encoding.GetEncoding(StringDecoder.DecodeString(898557700)));

                    // Cancelling between blocks sends CAN to the device before returning.
                    for (int blockIndex = 0; blockIndex < piececount; blockIndex++)
                    {
                        if (IsCancelRequested())
                        {
                            connection.Write(can, 0x00, 0x01);

                            return;
                        }

                        int length;
                        if (blockIndex == piececount - 1 && tail != 0)
                        {
                            length = tail;
                        }
                        else
                        {
                            length = (int)blockSize;
                        }

                        timedOut = false;
                        dataread = 0x00;
                        // Polls with 1 ms sleeps, up to 500 times (1000 with keepPortOpen), until
                        // a full block is buffered, then reads everything that is buffered. A last
                        // block of tail size only needs tail bytes.
                        for (int attempt = 0; attempt < (keepPortOpen ? 0x03e8 : 0x01f4); attempt++)
                        {
                            if (IsCancelRequested())
                            {
                                return;
                            }

                            Thread.Sleep(0x01);

                            try
                            {
                                timedOut = false;
                                dataread = connection.BytesToRead();
                                if (dataread >= length)
                                {
                                    connection.Read(rdbuffer, 0x00, dataread);
                                    break;
                                }
                                else
                                {
                                    timedOut = true;
                                }
                            }
                            catch (TimeoutException)
                            {
                                timedOut = true;
                                continue;
                            }
                            catch
                            {
                                form.SetStatusText(StringDecoder.DecodeString(898557770));
                                return;
                            }
                        }

                        if (timedOut)
                        {
                            form.SetStatusText(StringDecoder.DecodeString(898557755));
                            return;
                        }

                        // Every byte read is written, which can be more than length if the device
                        // has already sent further data, and receivedLength counts them all.
                        fswrite.Write(rdbuffer, 0x00, dataread);
                        fswrite.Flush();
                        receivedLength += dataread;

                        try
                        {

                            timedOut = false;
                            // ACK goes out only after the block has been written and flushed, so
                            // the device sends the next block once this one is on disk.
                            connection.Write(ack, 0x00, 0x01);
                        }
                        catch
                        {
                            form.SetStatusText(StringDecoder.DecodeString(898557770));
                            return;
                        }

                        i++;
                        form.SetStatusText(StringDecoder.DecodeString(898557684) + (i * 100 / (piececount + 1)) + StringDecoder.DecodeString(898557671));

                        // Same thinning as in SendWorker: fewer than 30 pieces update the bar at i
                        // % 8 == 2, fewer than 100 at i % 4 == 2, otherwise after every block.
                        if (piececount < 0x1e)
                        {
                            shouldReport = ((i % 0x08) == 0x02);
                        }
                        else if (piececount < 0x64)
                        {
                            shouldReport = ((i % 0x04) == 0x02);
                        }
                        else
                        {
                            shouldReport = true;
                        }

                        if (!IsReducedReporting() || (IsReducedReporting() && shouldReport != false))
                        {
                            form.SetProgressValue(i);
                        }


                        // Stops once at least fileLength bytes have arrived, even if fewer than
                        // piececount blocks have been counted.
                        if (receivedLength >= fileLength)
                        {
                            break;
                        }
                    }

                    // The writer is closed before the hash is read, so the MD5 stream below can
                    // open the file.
                    fswrite.Flush();
                    fswrite.Close();
                    fswrite = null;

                    timedOut = false;
                    dataread = 0x00;
                    // Hash window of 30 polls of 10 ms until at least 16 bytes are buffered; they
                    // are read into the start of rdbuffer, overwriting the block data.
                    for (int attempt = 0; attempt < 0x1e; attempt++)
                    {
                        if (IsCancelRequested())
                        {
                            return;
                        }

                        Thread.Sleep(0x0a);

                        try
                        {
                            timedOut = false;
                            dataread = connection.BytesToRead();
                            if (dataread >= 0x10)
                            {
                                connection.Read(rdbuffer, 0x00, dataread);
                                break;
                            }

                        }
                        catch (TimeoutException)
                        {
                            timedOut = true;
                            continue;
                        }
                        catch
                        {
                            form.SetStatusText(StringDecoder.DecodeString(898557770));
                            return;
                        }
                        finally
                        {
                            // Fewer than 16 bytes marks the poll as timed out, while a break with
                            // 16 or more leaves timedOut false.
                            if (dataread < 0x10)
                            {
                                timedOut = true;
                            }
                        }

                    }

                    if (timedOut)
                    {
                        form.SetStatusText(StringDecoder.DecodeString(898557755));
                        return;
                    }

                    // The port is closed once the hash bytes have arrived, whatever keepPortOpen
                    // says.
                    try
                    {
                        connection.Dispose();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        connection = null;
                    }
                    form.SetProgressValue(piececount + 1);
                    form.SetStatusText(StringDecoder.DecodeString(898558990));

                    // Same pause as the sender: (100 - piececount) * 8 ms for fewer than 100
                    // pieces, e.g. 480 ms for 40, and 500 ms otherwise.
                    if ((100 - piececount) > 0)
                    {
                        Thread.Sleep((100 - piececount) * 0x08);
                    }
                    else
                    {
                        Thread.Sleep(0x01f4);
                    }

                    // The MD5 of the received temporary file is compared byte by byte with the
                    // first 16 bytes read after the blocks.
                    MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                    fsread = new FileStream(fileTemp, FileMode.Open, FileAccess.Read, FileShare.Read);
                    byte[] hash = md5.ComputeHash(fsread);
                    fsread.Close();
                    fsread = null;
                    bool hashMatches = true;

                    for (int h = 0; h < 0x10; h++)
                    {
                        if (hash[h] != rdbuffer[h])
                        {
                            hashMatches = false;
                            break;
                        }
                    }

                    // On a mismatch the target file is left untouched and the temporary file
                    // remains.
                    if (!hashMatches)
                    {
                        form.SetStatusText(StringDecoder.DecodeString(898561009));
                        return;
                    }

                    form.SetStatusText(StringDecoder.DecodeString(898560996));

                    // The target loses its read-only flag and is deleted, then is replaced by a
                    // copy of the temporary file, which is deleted afterwards.
                    if (File.Exists(filePath))
                    {
                        SystemHelper.SetReadOnly(filePath, false);
                        File.Delete(filePath);
                    }

                    File.Copy(fileTemp, filePath, true);
                    File.Delete(fileTemp);
                }
            }
            catch
            {
                // Any unexpected exception, such as a malformed header field, ends with a status
                // message; the finally block still releases the files and the port.
                form.SetStatusText(StringDecoder.DecodeString(898557770));
            }
            finally
            {
                // Closes whatever an early return or an exception left open, flushing the writer
                // first so data already received is kept on disk.
                if (fsread != null)
                {
                    try
                    {
                        fsread.Close();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        fsread = null;
                    }
                }

                if (fswrite != null)
                {
                    try
                    {
                        fswrite.Flush();
                        fswrite.Close();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        fswrite = null;
                    }
                }

                // Any open port is released when receiving ends, independent of keepPortOpen.
                if (connection != null && connection.IsOpen())
                {
                    try
                    {
                        connection.Dispose();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        connection = null;
                    }
                }

                form.SetProgressRange(0, 100);
            }
        }
        finally
        {
            // Runs even when the inner block returns early, so the cancel, busy and active state
            // is reset on every exit.
            SetCancelRequested(false);

            form.SetBusy(false);
            SetWorkerActive(false);
        }
    }

}
