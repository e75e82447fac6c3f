/*
 * Uploads up to three hex firmware files to a device over a serial port, using a background
 * thread. StartUpload stores the settings and starts MainThreadStart, then keeps pumping UI
 * messages until that thread ends. For each file the worker builds a flat binary with
 * ConvertToBinary. In basic mode it instead reads the file's header with ReadFileHeader and takes
 * a per-port copy of an existing binary through CopyTempFile. It then waits for the form, does an
 * ENQ/SYN handshake, and sends a 34-byte header, the image in ACK-confirmed blocks and a trailing
 * MD5. The stop flag is polled by every wait loop, and parsing must fill _targetname and
 * _targetaddress before BuildHeader reads them.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Security.Cryptography;

sealed class FirmwareUploader
{
    /// <summary>
    /// Set from the UI thread and polled by the worker, hence volatile. Only StartUpload and the
    /// END path reset it to false.
    /// </summary>
    private volatile bool _stopRequested;
    /// <summary>
    /// True while MainThreadStart runs, from its first step until END.
    /// </summary>
    private volatile bool _threadRunning;

    private string _portName;
    private string _pathname0;
    private string _pathname1;
    private string _pathname2;
    /// <summary>
    /// Filled from the first line of a hex file by ConvertToBinary or ReadFileHeader, and read by
    /// BuildHeader. If parsing returns before reaching it, it keeps the previous file's value.
    /// </summary>
    private string _targetname;
    /// <summary>
    /// Seconds to pause after the first and second listed files. The third file always gets zero.
    /// </summary>
    private int _wait0;
    private int _wait1;
    /// <summary>
    /// Start address taken from the first data record. BuildHeader sends it as eight hex digits.
    /// </summary>
    private uint _targetaddress;
    /// <summary>
    /// Block size in bytes for the send loop. It is also sent in the header as hex.
    /// </summary>
    private uint _writesize;
    private bool _reducedReporting;
    /// <summary>
    /// _ftfEX_flag makes the handshake wait without limit and ignores failed ENQ/SYN writes.
    /// _timestamp_flag sends a time record before the first file. _ftfBasic_flag sends a per-port
    /// copy of a previously converted binary instead of converting.
    /// </summary>
    private bool _ftfEX_flag;
    private bool _timestamp_flag;
    private bool _ftfBasic_flag;

    /// <summary>
    /// Supplies status, progress, DefaultTargetLabel and HasMatchingEntry. It is set by
    /// StartUpload, so the public parsing methods need that call first.
    /// </summary>
    private DriveCopyForm _form = null;
    private Thread _tmain = null;
    /// <summary>
    /// Created in the connection loop, replaced on each retry, and disposed at the start of each
    /// file and in MainThreadStart's finally when open.
    /// </summary>
    private SerialConnection _spPort;

    public FirmwareUploader()
    {
    }

    /// <summary>
    /// Used as both the read and the write buffer size of the serial port.
    /// </summary>
    private static readonly int _bufferSize = 8200;
    /// <summary>
    /// Suffixes for the working copy of the hex input and for the converted binary, both produced
    /// by StringDecoder when the type loads.
    /// </summary>
    private static readonly string _hexSuffix = StringDecoder.DecodeString(898559203);
    private static readonly string _binSuffix = StringDecoder.DecodeString(898559198);
    /// <summary>
    /// Single control bytes of the protocol. SOH starts the header, and ENQ and SYN form the
    /// opening handshake. ACK and NAK answer the header and blocks, and a CAN from the device is
    /// echoed back before aborting. _fill pads address gaps in the binary.
    /// </summary>
    private byte[] _soh = { 0x01 };
    private byte[] _enq = { 0x05 };
    private byte[] _ack = { 0x06 };
    private byte[] _nak = { 0x15 };
    private byte[] _syn = { 0x16 };
    private byte[] _can = { 0x18 };
    private byte[] _fill = { 0xff };

    public bool IsStopRequested() { return _stopRequested; }
    public void SetStopRequested(bool stop) { _stopRequested = stop; }
    public bool IsTransferring() { return _threadRunning; }
    private void SetTransferring(bool running) { _threadRunning = running; }
    /// <summary>
    /// True only while the worker thread started by StartUpload is still running.
    /// </summary>
    public bool IsThreadAlive() { return _tmain != null && _tmain.IsAlive; }
    public bool IsReducedReporting() { return _reducedReporting; }
    public void SetReducedReporting(bool reduced) { _reducedReporting = reduced; }

    /// <summary>
    /// Copies the default-target binary to a per-port name so several ports can send the same
    /// image; on failure the marker error0 is returned.
    /// </summary>
    private string CopyTempFile(string pathname)
    {
        string tempname = @"";
        string tempfullpath = "";
        string serialport = "";
        try
        {
            tempname = Path.GetFileNameWithoutExtension(pathname);
            // The source is the binary that ConvertToBinary writes when the port name equals
            // DefaultTargetLabel, because that label stands where ConvertToBinary puts the port
            // name.
            tempfullpath = SystemHelper.GetAppDataFolder() + @"\" + tempname + @"." + _form.DefaultTargetLabel;
            // Example: input fw.hex, label X and port COM3 give <AppData>\fw.X.COM3 followed by
            // the bin suffix.
            serialport = tempfullpath + @"." + _portName + _binSuffix;
            // An earlier copy is made writable and removed first, so a read-only leftover cannot
            // make File.Copy fail.
            if (File.Exists(serialport))
            {
                SystemHelper.SetReadOnly(serialport, false);
                File.Delete(serialport);
            }
            File.Copy(tempfullpath + _binSuffix, serialport, true);
        }
        catch
        {
            return @"error0";
        }
        return serialport;
    }

    /// <summary>
    /// Sets only the target name, from the first line, and the address of the first data record,
    /// and leaves no output file. On a failed copy, a first line without :02 or a stop request it
    /// returns early, leaving the fields it has not reached unchanged.
    /// </summary>
    public void ReadFileHeader(string pathname)
    {
        string tempname = @"";
        string tempfullpath = @"";
        StreamReader sr = null;
        byte[] wb = null;

        _form.SetStatus(Path.GetFileName(pathname) + @"の作成中。");
        try
        {
            tempname = Path.GetFileNameWithoutExtension(pathname);
            // The working-copy name includes the port name, so each port gets its own temporary
            // file.
            tempfullpath = SystemHelper.GetAppDataFolder() + @"\" + tempname + @"." + _portName;
            if (File.Exists(tempfullpath + _hexSuffix))
            {
                SystemHelper.SetReadOnly(tempfullpath + _hexSuffix, false);
                File.Delete(tempfullpath + _hexSuffix);
            }
            // The input is parsed from this copy, not from the original. The copy is cleared of
            // read-only so the finally block can delete it.
            File.Copy(pathname, tempfullpath + _hexSuffix, true);
            SystemHelper.SetReadOnly(tempfullpath + _hexSuffix, false);
        }
        catch
        {
            // A failed copy may leave a partial file, which is removed before returning.
            if (File.Exists(tempfullpath + _hexSuffix))
            {
                SystemHelper.SetReadOnly(tempfullpath + _hexSuffix, false);
                File.Delete(tempfullpath + _hexSuffix);
            }
            return;
        }
        try
        {
            sr = new StreamReader(tempfullpath + _hexSuffix
                , Encoding.GetEncoding(@"Shift_JIS"));
            string sz = sr.ReadLine();
            int ln;
            // The first line must be a :02 record whose data bytes form the target name. Any other
            // first line ends parsing.
            if (sz.StartsWith(@":02", StringComparison.Ordinal))
            {
                // The count field is two hex digits at offset 3. Subtracting 2 address bytes and 1
                // checksum byte leaves the data length. Example: count 0x0E gives 11 name bytes,
                // read from offset 9.
                ln = Convert.ToInt32(SystemHelper.SubstringBytes(sz, 3, 2), 16);
                ln = ln - 2 - 1;
                // The array is one byte longer than the data and that byte stays zero, so the
                // decoded name ends with a NUL character.
                wb = new byte[ln + 1];
                for (int i = 0; i < ln; i++)
                {
                    wb[i] = (byte)Convert.ToInt32(SystemHelper.SubstringBytes(sz, 9 + i * 2, 2), 16);
                }
                wb[ln] = 0;
                _targetname = Encoding.ASCII.GetString(wb);
            }
            else
            {
                return;
            }
            while (sr.Peek() >= 0)
            {
                if (IsStopRequested())
                {
                    return;
                }
                sz = sr.ReadLine();
                int type;
                // The record type 2, 3 or 4 is the address width in bytes. Lines with any other
                // prefix are skipped.
                if (sz.StartsWith(@":02", StringComparison.Ordinal))
                {
                    type = 2;
                }
                else if (sz.StartsWith(@":03", StringComparison.Ordinal))
                {
                    type = 3;
                }
                else if (sz.StartsWith(@":04", StringComparison.Ordinal))
                {
                    type = 4;
                }
                else
                {
                    continue;
                }
                ln = Convert.ToInt32(SystemHelper.SubstringBytes(sz, 3, 2), 16);
                ln = ln - type - 1;
                // The address is type*2 hex digits starting at offset 5. Only the first data
                // record is read before the loop stops.
                _targetaddress = Convert.ToUInt32(SystemHelper.SubstringBytes(sz, 5, type * 2), 16);
                break;
            }
        }
        finally
        {
            if (sr != null)
            {
                sr.Close();
            }
            // The working copy is deleted however the method leaves the try block.
            SystemHelper.SetReadOnly(tempfullpath + _hexSuffix, false);
            File.Delete(tempfullpath + _hexSuffix);
        }
    }

    /// <summary>
    /// Turns a hex file into a flat binary at &lt;AppData&gt;\&lt;name&gt;.&lt;port&gt; plus the
    /// bin suffix and returns that path. It returns error1 when the first line is not a :02 name
    /// record, and error0 on a failed copy, a stop request or any exception. Data bytes are written
    /// in record order, gaps are filled with 0xFF, and _targetname and _targetaddress are set as in
    /// ReadFileHeader.
    /// </summary>
    public string ConvertToBinary(string pathname)
    {
        string tempname = @"";
        string tempfullpath = @"";
        StreamReader sr = null;
        BinaryWriter bw = null;
        byte[] wb = null;

        _form.SetStatus(Path.GetFileName(pathname) + @"を解析中。");
        try
        {
            tempname = Path.GetFileNameWithoutExtension(pathname);
            tempfullpath = SystemHelper.GetAppDataFolder() + @"\" + tempname + @"." + _portName;
            if (File.Exists(tempfullpath + _hexSuffix))
            {
                SystemHelper.SetReadOnly(tempfullpath + _hexSuffix, false);
                File.Delete(tempfullpath + _hexSuffix);
            }
            File.Copy(pathname, tempfullpath + _hexSuffix, true);
            SystemHelper.SetReadOnly(tempfullpath + _hexSuffix, false);
        }
        catch
        {
            if (File.Exists(tempfullpath + _hexSuffix))
            {
                SystemHelper.SetReadOnly(tempfullpath + _hexSuffix, false);
                File.Delete(tempfullpath + _hexSuffix);
            }
            return @"error0";
        }
        try
        {
            sr = new StreamReader(tempfullpath + _hexSuffix
                , Encoding.GetEncoding(@"Shift_JIS"));
            // An older binary is made writable and removed, so a read-only leftover cannot make
            // the create fail.
            if (File.Exists(tempfullpath + _binSuffix))
            {
                SystemHelper.SetReadOnly(tempfullpath + _binSuffix, false);
                File.Delete(tempfullpath + _binSuffix);
            }
            bw = new BinaryWriter(File.Open(tempfullpath + _binSuffix, FileMode.Create));
            string sz = sr.ReadLine();
            int ln;
            if (sz.StartsWith(@":02", StringComparison.Ordinal))
            {
                ln = Convert.ToInt32(SystemHelper.SubstringBytes(sz, 3, 2), 16);
                ln = ln - 2 - 1;
                wb = new byte[ln + 1];
                for (int i = 0; i < ln; i++)
                {
                    wb[i] = (byte)Convert.ToInt32(SystemHelper.SubstringBytes(sz, 9 + i * 2, 2), 16);
                }
                wb[ln] = 0;
                _targetname = Encoding.ASCII.GetString(wb);
            }
            else
            {
                return @"error1";
            }
            // firstRecord fixes the base address. address is the current record's start and
            // nextAddress is where the previous record ended.
            bool firstRecord = true;
            uint spinnerStep = 0;
            uint address = 0;
            uint nextAddress = 0;
            uint counter = 0;
            string statusText = string.Empty;
            while (sr.Peek() >= 0)
            {
                if (IsStopRequested())
                {
                    return @"error0";
                }
                sz = sr.ReadLine();
                int type;
                if (sz.StartsWith(@":02", StringComparison.Ordinal))
                {
                    type = 2;
                }
                else if (sz.StartsWith(@":03", StringComparison.Ordinal))
                {
                    type = 3;
                }
                else if (sz.StartsWith(@":04", StringComparison.Ordinal))
                {
                    type = 4;
                }
                else
                {
                    continue;
                }
                ln = Convert.ToInt32(SystemHelper.SubstringBytes(sz, 3, 2), 16);
                ln = ln - type - 1;
                // The first data record sets the start of the image, so no fill is ever written
                // before it.
                if (firstRecord)
                {
                    _targetaddress = Convert.ToUInt32(SystemHelper.SubstringBytes(sz, 5, type * 2), 16);
                    firstRecord = false;
                    address = _targetaddress;
                    nextAddress = address;
                }
                else
                {
                    address = Convert.ToUInt32(SystemHelper.SubstringBytes(sz, 5, type * 2), 16);
                }
                // Gaps are padded with 0xFF so file offsets follow addresses. Example: a record
                // ending at 0x1010 followed by one at 0x1020 writes 16 fill bytes. A record below
                // nextAddress gives a negative diff and no fill.
                if (address != nextAddress)
                {
                    int diff = unchecked((int)(address - nextAddress));
                    for (int i = 0; i < diff; i++)
                    {
                        bw.Write(_fill);    // bin
                    }
                }
                wb = new byte[ln];
                // Example: a :03 line with count 0x10 has 16-3-1 = 12 data bytes, starting at
                // offset 11 after the six address digits.
                nextAddress = address + unchecked((uint)ln);
                for (int i = 0; i < ln; i++)
                {
                    wb[i] = (byte)Convert.ToInt32(SystemHelper.SubstringBytes(sz, 5 + type * 2 + i * 2, 2), 16);
                }
                bw.Write(wb);    // bin
                // The status is refreshed once every 10001 records. spinnerStep cycles 1, 2, 3, 0
                // to append a rotating mark, with no mark at 0.
                if (10000 < (++counter))
                {
                    counter = 0;
                    if (4 <= (++spinnerStep))
                    {
                        spinnerStep = 0;
                    }
                    statusText = Path.GetFileName(pathname) + @"を解析中。";
                    switch (spinnerStep % 4)
                    {
                        case 1:
                            statusText += @" ｜";
                            break;
                        case 2:
                            statusText += @" ／";
                            break;
                        case 3:
                            statusText += @" ―";
                            break;
                        case 0:
                        default:
                            break;
                    }
                    _form.SetStatus(statusText);
                }
            }
        }
        catch
        {
            // Any parse or I/O exception maps to error0, the same marker as a failed copy or a
            // stop.
            return @"error0";
        }
        finally
        {
            if (sr != null)
            {
                sr.Close();
            }
            if (bw != null)
            {
                bw.Close();
            }
            // The hex working copy is always removed. The binary is kept for the caller, which
            // sends and then deletes it.
            SystemHelper.SetReadOnly(tempfullpath + _hexSuffix, false);
            File.Delete(tempfullpath + _hexSuffix);
        }
        return tempfullpath + _binSuffix;
    }

    /// <summary>
    /// Runs on the UI thread. It stores the settings, starts MainThreadStart, then blocks in a
    /// sleep-and-DoEvents loop, so the form stays responsive but this call returns only when the
    /// upload has ended.
    /// </summary>
    public void StartUpload(DriveCopyForm form, string portName, string pathname0, string pathname1, string pathname2, uint writeSize, uint wait0, uint wait1, bool ftfEx, bool timestamp, bool ftfBasic)
    {
        SetStopRequested(false);
        _form = form;
        _form.SetStatus(string.Empty);
        _form.SetBusy(true);
        _portName = portName;
        _pathname0 = pathname0;
        _pathname1 = pathname1;
        _pathname2 = pathname2;
        _writesize = writeSize;
        // The wait times arrive as uint and are reinterpreted as int. They are seconds, multiplied
        // by 1000 when slept.
        _wait0 = unchecked((int)wait0);
        _wait1 = unchecked((int)wait1);
        _ftfEX_flag = ftfEx;
        _timestamp_flag = timestamp;
        _ftfBasic_flag = ftfBasic;
        _tmain = new Thread(new ThreadStart(MainThreadStart));
        _tmain.Start();
        while (_tmain.IsAlive)
        {
            Thread.Sleep(1);
            Application.DoEvents();
        }
        // For a non-basic upload to the default target, each listed file goes through CopyTempFile
        // and any resulting per-port copy is deleted. Exceptions are ignored so this cleanup
        // cannot fail the call.
        if (!_ftfBasic_flag && _portName == _form.DefaultTargetLabel)
        {
            string tempfile;
            if (_pathname0.Length > 0)
            {
                try
                {
                    tempfile = CopyTempFile(_pathname0);
                    if (File.Exists(tempfile))
                    {
                        SystemHelper.SetReadOnly(tempfile, false);
                        File.Delete(tempfile);
                    }
                }
                catch
                {
                }
            }
            if (_pathname1.Length > 0)
            {
                try
                {
                    tempfile = CopyTempFile(_pathname1);
                    if (File.Exists(tempfile))
                    {
                        SystemHelper.SetReadOnly(tempfile, false);
                        File.Delete(tempfile);
                    }
                }
                catch
                {
                }
            }
            if (_pathname2.Length > 0)
            {
                try
                {
                    tempfile = CopyTempFile(_pathname2);
                    if (File.Exists(tempfile))
                    {
                        SystemHelper.SetReadOnly(tempfile, false);
                        File.Delete(tempfile);
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Fields are SOH, the target name cut to 11 characters and right-padded with spaces, the
    /// address as 8 hex digits, totalLength cut to 10 and left-padded with zeros, and the write
    /// size as 4 hex digits. That totals 34 characters when the write size fits in four digits.
    /// Example: address 0x8000 gives 00008000 and a write size of 4096 gives 1000.
    /// </summary>
    private string BuildHeader(string totalLength)
    {
        string header = Encoding.GetEncoding("Shift_JIS").GetString(_soh, 0, 1);
        header += SystemHelper.TakeFirstBytes(this._targetname, 11).PadRight(11, ' ');
        header += this._targetaddress.ToString("x8");
        header += SystemHelper.TakeFirstBytes(totalLength, 10).PadLeft(10, '0');
        header += this._writesize.ToString("x4");
        return header;
    }

    /// <summary>
    /// Every exit jumps to END, which clears the stop flag, the busy state and the transferring
    /// flag. Jumps from inside the try first run its finally, which closes any open stream and the
    /// port.
    /// </summary>
    private void MainThreadStart()
    {
        long count = 0;
        int progresscounter = 0;
        FileStream fs = null;
        BinaryReader br = null;

        // A 256-byte receive scratch buffer; every read is capped at its length.
        byte[] buffer = new byte[256];
        int ret = 0;
        // In the polling loops, result means "still waiting". It turns false only when the awaited
        // reply arrives, so true after a loop means no reply.
        bool result = false;

        int retryCount = 0;
        bool shouldReport = true;
        uint filecounter;

        string[] filelist = { string.Empty, string.Empty, string.Empty };
        int[] waitlist = { 0, 0, 0 };
        int gi = 0;

        SetTransferring(true);

        // Non-empty paths are packed to the front in order. With only paths 0 and 2 set, filelist
        // holds them at indexes 0 and 1 and waitlist holds _wait0 and 0.
        filecounter = 0;
        if (_pathname0.Length > 0)
        {
            filelist[filecounter] = _pathname0;
            waitlist[filecounter] = _wait0;
            filecounter++;
        }
        if (_pathname1.Length > 0)
        {
            filelist[filecounter] = _pathname1;
            waitlist[filecounter] = _wait1;
            filecounter++;
        }
        if (_pathname2.Length > 0)
        {
            filelist[filecounter] = _pathname2;
            waitlist[filecounter] = 0;
            filecounter++;
        }

        string outname;

        // Converting every file before the ready status means a bad hex file aborts before the
        // device is contacted. The send loop converts each file again.
        if (!_ftfBasic_flag && _portName == _form.DefaultTargetLabel)
        {
            for (gi = 0; gi < filecounter; gi++)
            {
                outname = ConvertToBinary(filelist[gi]);
                // Error results are the markers error0 and error1; anything else is the binary's path.
                if (outname == @"error0" || outname == @"error1")
                {
                    if (IsStopRequested())
                    {
                        _form.SetStatus(@"中止しました。");
                    }
                    else if (outname == @"error0")
                    {
                        _form.SetStatus(@"ヒープ領域の不足のため中止しました。");
                    }
                    else if (outname == @"error1")
                    {
                        _form.SetStatus(@"hexファイルの解析のエラーが生じました。");
                    }
                    else
                    {
                        _form.SetStatus(@"hexファイル解析中のエラーのため中止しました。" + outname + StringDecoder.DecodeString(898559019));
                    }
                    goto END;   // !!
                }
            }
        }
        // IsReady and the ready status are set only after all up-front conversions succeeded.
        _form.IsReady = true;

        _form.SetStatus(@"送出の準備ができました。");
        int spinnerStep = 0;
        string statusText = string.Empty;
        // Waits for the form to report a matching entry, showing zero to three dots in turn every
        // 300 ms. A stop request leaves through END.
        while (!_form.HasMatchingEntry())
        {
            if (IsStopRequested())
            {
                goto END;
            }
            if (4 <= (++spinnerStep))
            {
                spinnerStep = 0;
            }
            switch (spinnerStep % 4)
            {
                case 0:
                    statusText = @"送出の準備ができました。";
                    break;
                case 1:
                    statusText = @"送出の準備ができました.";
                    break;
                case 2:
                    statusText = @"送出の準備ができました..";
                    break;
                case 3:
                    statusText = @"送出の準備ができました...";
                    break;
            }
            _form.SetStatus(statusText);
            Thread.Sleep(300);
        }

        try
        {
            for (gi = 0; gi < filecounter; gi++)
            {
                progresscounter = 0;
                retryCount = 0;
                result = false;
                shouldReport = true;
                string filename;
                // Basic mode sends a per-port copy of the default-target binary. ReadFileHeader
                // supplies the name and address for the header, because no conversion runs here.
                if (_ftfBasic_flag)
                {
                    ReadFileHeader(filelist[gi]);
                    filename = CopyTempFile(filelist[gi]);
                    if (filename == @"error0")
                    {
                        _form.SetStatus(Path.GetFileName(filelist[gi]) + @" の送出準備ができませんでした。");
                        goto END;   // !!
                    }
                    // Waits for the copy to appear. A stop request breaks out of this wait.
                    while (!File.Exists(filename))
                    {
                        Thread.Sleep(1);
                        if (IsStopRequested())
                        {
                            break;  // sudden stop
                        }
                    }
                }
                else
                {
                    filename = ConvertToBinary(filelist[gi]);
                    if (filename == @"error0" || filename == @"error1")
                    {
                        if (IsStopRequested())
                        {
                            _form.SetStatus(@"中止しました。");
                        }
                        else if (filename == @"error0")
                        {
                            _form.SetStatus(@"ヒープ領域の不足のため中止しました。");
                        }
                        else if (filename == @"error1")
                        {
                            _form.SetStatus(@"hexファイルの解析のエラーが生じました。");
                        }
                        else
                        {
                            _form.SetStatus(@"hexファイル解析中のエラーのため中止しました。" + filename + StringDecoder.DecodeString(898559019));
                        }
                        goto END;   // !!
                    }
                }

                _form.SetStatus(@"送出用ファイルの詳細情報の読み込み…");
                FileInfo fi = new FileInfo(filename);
                count = fi.Length;
                // The block count is the length divided by _writesize, rounded up, and tail is the
                // size of a short last block. Example: 10000 bytes with a write size of 4096 give
                // tail 1808 and 3 blocks.
                int tail = unchecked((int)(count % _writesize));
                int cntblockmax = 0;
                if (tail == 0)
                {
                    cntblockmax = unchecked((int)(count / _writesize));
                }
                else
                {
                    cntblockmax = unchecked((int)(count / _writesize)) + 1;
                }
                // The length is formatted as 10 hex digits before BuildHeader pads or cuts it. The
                // name and address come from the parse just done for this file.
                byte[] header = Encoding.GetEncoding(@"Shift_JIS").GetBytes(BuildHeader(count.ToString(@"x10")));

                MD5CryptoServiceProvider md5Prov = new MD5CryptoServiceProvider();

                // MD5ハッシュ値
                fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The MD5 covers the whole binary and is sent as 16 bytes after the last block.
                byte[] hash = md5Prov.ComputeHash(fs);
                fs.Close();
                fs = null;
                // serial
                if (_spPort != null)
                {
                    if (_spPort.IsOpen())
                    {
                        _spPort.Close();
                        _spPort.Dispose();
                        _spPort = null;
                    }
                    else
                    {
                        try
                        {
                            _spPort.Dispose();
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            _spPort = null;
                        }
                    }
                }

                // Each pass opens the port at 115200 baud, 8 data bits, no parity and one stop
                // bit, with 1 s timeouts, then polls for the device's ENQ. A pass without one
                // disposes the port and tries again.
                while (true)
                {
                    // Microbit（CDC）を開く
                    _form.SetStatus(@"送出用ＰＣ用通信ポートをオープンします…");
                    try
                    {
                        if (_spPort == null)
                        {
                            _spPort = new SerialConnection(new PortSettings(_portName, 115200, 8, StopBits.One, Parity.None, false, false, _bufferSize, _bufferSize));
                            _spPort.SetWriteTimeout(1000);
                            _spPort.SetReadTimeout(1000);
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        _form.SetStatus(@"他のアプリケーションに利用されているようです。マイクロビットは？");
                        goto END;   // !!
                    }

                    result = false;

                    // Polls every 100 ms: 120 times (about 12 s) normally, and effectively without
                    // limit when _ftfEX_flag is set. When nothing is waiting an ENQ is sent. A
                    // received ENQ is answered with SYN after 100 ms.
                    for (int i = 0; i < (_ftfEX_flag ? int.MaxValue : 120); i++)
                    {
                        if (IsStopRequested())
                        {
                            goto END;
                        }
                        Thread.Sleep(100);
                        try
                        {
                            // result is set again on every poll. It is cleared only when an ENQ
                            // arrives, and that is what ends the connection loop.
                            result = true;

                            ret = _spPort.BytesToRead();
                            if (0 < ret)
                            {
                                Array.Clear(buffer, 0, buffer.Length);
                                _spPort.Read(buffer, 0, Math.Min(ret, buffer.Length));
                                // The buffer is cleared before each read, so only the bytes just
                                // read can match here.
                                if (buffer.Contains(_enq[0]))   // BootLoaderからの要求電文
                                {
                                    try
                                    {
                                        result = false;

                                        // データ送出をリクエストする
                                        Thread.Sleep(100);
                                        _spPort.Write(_syn, 0, 1);
                                    }
                                    catch (Exception)
                                    {
                                        // With _ftfEX_flag a failed SYN write is ignored and
                                        // result stays false, so sending goes ahead.
                                        if (!_ftfEX_flag)
                                        {
                                            _form.SetStatus(@"値の送出エラー");
                                            goto END;   // !!
                                        }
                                    }
                                    break;
                                }
                                else if (buffer.Contains(_can[0]))
                                {
                                    // チェック失敗
                                    try
                                    {
                                        // A CAN ends the upload after the CAN is echoed together
                                        // with an ACK.
                                        _spPort.Write(_can, 0, 1);
                                        _spPort.Write(_ack, 0, 1);	// 電文なしで異常時なのでRを送る
                                    }
                                    catch
                                    {
                                    }
                                    _form.SetStatus(@"check error");
                                    Thread.Sleep(500);
                                    goto END;   // !!
                                }
                            }
                            else
                            {
                                try
                                {
                                    _spPort.Write(_enq, 0, 1);
                                }
                                catch (Exception)
                                {
                                    if (!_ftfEX_flag)
                                    {
                                        _form.SetStatus(@"値の送出エラー");
                                        goto END;   // !!
                                    }
                                }
                            }

                        }
                        catch (TimeoutException)
                        {
                            // A read timeout counts as no reply and polling continues.
                            result = true;
                            continue;
                        }
                        catch (Exception)
                        {
                            _form.SetStatus(@"値の送出エラー");
                            goto END;   // !!
                        }
                        finally
                        {
                            // ret holds the last BytesToRead value. Zero means nothing arrived, so
                            // the loop keeps waiting.
                            if (ret == 0)
                            {
                                result = true;
                            }
                        }
                    }
                    // result false means the ENQ/SYN exchange completed.
                    if (!result)
                    {
                        break;
                    }
                    // The 20th failed pass aborts. Earlier passes dispose the port so the next
                    // pass reopens it.
                    if (20 <= (++retryCount))
                    {
                        _form.SetStatus(@"デバイスの接続状態を再確認してください。");
                        goto END;   // !!
                    }
                    {
                        try
                        {
                            _spPort.Dispose();
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            _spPort = null;
                        }
                    }
                }

                // timestamp
                if (_timestamp_flag && gi == 0)
                {
                    try
                    {
                        string newHeaderString = StringDecoder.DecodeString(898557500);
                        DateTime now = DateTime.Now;
                        newHeaderString += now.ToString("yy") + now.DayOfYear.ToString("000") + now.ToString("HHmmss");
                        byte[] newHeader = Encoding.GetEncoding(@"Shift_JIS").GetBytes(newHeaderString);
                        _spPort.Write(newHeader, 0, newHeaderString.Length);
                    }
                    catch (Exception)
                    {
                        _form.SetStatus(@"タイムスタンプの書き込みに失敗しました。");
                        goto END;   // !!
                    }
                }

                // File information 
                _form.SetStatus(Path.GetFileName(filelist[gi]) + @" の送出準備中です.");
                try
                {
                    // Exactly 34 bytes go out, matching the field widths that BuildHeader
                    // produces.
                    _spPort.Write(header, 0, 34);
                }
                catch (Exception)
                {
                    _form.SetStatus(Path.GetFileName(filelist[gi]) + @" の送出準備ができませんでした。");
                    goto END;   // !!
                }

                // Wait for
                result = false;
                // Waits up to 300 polls 10 ms apart, about 3 s. ACK continues, NAK aborts, CAN is
                // echoed with ACK and aborts, and no reply leaves result true and aborts below.
                for (int i = 0; i < 300; i++)
                {
                    if (IsStopRequested())
                    {
                        goto END;   // !!
                    }
                    Thread.Sleep(10);
                    try
                    {
                        result = true;
                        ret = _spPort.BytesToRead();
                        if (ret > 0)
                        {
                            Array.Clear(buffer, 0, buffer.Length);
                            _spPort.Read(buffer, 0, Math.Min(ret, buffer.Length));
                            if (buffer.Contains(_ack[0]))
                            {
                                result = false;
                                break;
                            }
                            else if (buffer.Contains(_nak[0]))
                            {
                                _form.SetStatus(Path.GetFileName(filelist[gi]) + @" の送出前に書き込みエラーのため中止しました。");
                                goto END;   // !!
                            }
                            else if (buffer.Contains(_can[0]))
                            {
                                try
                                {
                                    _spPort.Write(_can, 0, 1);
                                    _spPort.Write(_ack, 0, 1);	//  なしで異常時なので送る
                                }
                                catch
                                {
                                }
                                _form.SetStatus(Path.GetFileName(filelist[gi]) + @" の送出前にチェック作業で失敗しました。");
                                Thread.Sleep(500);
                                goto END;   // !!
                            }
                        }
                    }
                    catch (TimeoutException)
                    {
                        result = true;
                        continue;
                    }
                    catch (Exception)
                    {
                        _form.SetStatus(Path.GetFileName(filelist[gi]) + @" の送出準備ができませんでした。");
                        goto END;   // !!
                    }
                    finally
                    {
                        if (ret == 0)
                        {
                            result = true;
                        }
                    }
                }
                if (result)
                {
                    _form.SetStatus(Path.GetFileName(filelist[gi]) + @" の送出前にフォーマットチェックで失敗しました。");
                    goto END;   // !!
                }

                // The header counts as one progress step, so percentages divide by cntblockmax +
                // 1. Example: 3 blocks give 25% after the header, then 50, 75 and 100. Overall
                // progress adds 100 for each finished file.
                progresscounter++;
                _form.SetProgress(100 * gi + progresscounter * 100 / (cntblockmax + 1));
                _form.SetStatus(Path.GetFileName(filelist[gi]) + @" を送出中です…" + ((progresscounter * 100) / (cntblockmax + 1)).ToString() + @"%");

                // Send
                br = new BinaryReader(File.Open(filename, FileMode.Open), Encoding.GetEncoding(@"Shift_JIS"));
                Thread.Sleep(100);
                for (int i = 0; i < cntblockmax; i++)
                {
                    if (IsStopRequested())
                    {
                        goto END;   // !!
                    }
                    int ln;
                    if ((i == cntblockmax - 1) && (tail != 0))
                    {
                        ln = tail;
                    }
                    else
                    {
                        ln = unchecked((int)_writesize);
                    }

                    byte[] fb = br.ReadBytes(ln);
                    try
                    {
                        _spPort.Write(fb, 0, ln);
                    }
                    catch
                    {
                        _form.SetStatus(Path.GetFileName(filelist[gi]) + @" の送出中に書き込みエラーのため中止しました。");
                        goto END;   // !!
                    }

                    // Wait for
                    result = false;
                    // Each block waits for an ACK over up to 3000 polls with a 1 ms sleep. Only
                    // one byte is read per poll, leaving later bytes queued for the next poll.
                    for (int j = 0; j < 3000; j++)
                    {
                        if (IsStopRequested())
                        {
                            goto END;   // !!
                        }
                        try
                        {
                            result = true;
                            ret = _spPort.BytesToRead();
                            if (ret > 0)
                            {
                                Array.Clear(buffer, 0, buffer.Length);
                                _spPort.Read(buffer, 0, 1);
                                if (buffer.Contains(_ack[0]))
                                {
                                    result = false;
                                    break;
                                }
                                else if (buffer.Contains(_can[0]))
                                {
                                    try
                                    {
                                        _spPort.Write(_can, 0, 1);
                                        _spPort.Write(_ack, 0, 1);	//  なしで異常時なので送る
                                    }
                                    catch
                                    {
                                    }
                                    _form.SetStatus(Path.GetFileName(filelist[gi]) + @" の送出中に失敗しました。");
                                    Thread.Sleep(500);
                                    goto END;   // !!
                                }
                            }
                        }
                        catch (TimeoutException)
                        {
                            result = true;
                            continue;
                        }
                        catch (Exception)
                        {
                            _form.SetStatus(Path.GetFileName(filelist[gi]) + @" の送出中に失敗しました。");
                            goto END;   // !!
                        }
                        finally
                        {
                            if (ret == 0)
                            {
                                result = true;
                            }
                        }
                        Thread.Sleep(1);
                    }
                    // result still true means no ACK arrived within the poll limit, so the upload
                    // aborts.
                    if (result)
                    {
                        _form.SetStatus(Path.GetFileName(filelist[gi]) + @" の送出中に失敗しました。");
                        goto END;   // !!
                    }
                    progresscounter++;
                    _form.SetStatus(Path.GetFileName(filelist[gi]) + @" を送出中です…" + ((progresscounter * 100) / (cntblockmax + 1)).ToString() + @"%");

                    // progressの表示をチックしない状態変数
                    if (cntblockmax < 30)
                    {
                        if (progresscounter % 8 == 2)
                        {
                            shouldReport = true;
                        }
                        else
                        {
                            shouldReport = false;
                        }
                    }
                    else if (cntblockmax < 100)
                    {
                        if (progresscounter % 4 == 2)
                        {
                            shouldReport = true;
                        }
                        else
                        {
                            shouldReport = false;
                        }
                    }
                    else
                    {
                        shouldReport = true;
                    }
                    // With reduced reporting the progress bar moves only on some blocks: under 30
                    // blocks when progresscounter % 8 == 2, under 100 when % 4 == 2, and otherwise
                    // every block. Example: 20 blocks update at counts 2, 10 and 18, while the
                    // status text still changes every block.
                    if ((!IsReducedReporting()) || (IsReducedReporting() && shouldReport != false))
                    {
                        _form.SetProgress(100 * gi + progresscounter * 100 / (cntblockmax + 1));
                    }
                }
                br.Close();
                br = null;

                // The 16-byte MD5 follows the last block with no reply awaited.
                _spPort.Write(hash, 0, 16);

                _form.SetProgress(100 * (gi + 1));
                _form.SetStatus(Path.GetFileName(filelist[gi]) + @" を送出しました。");

                // The sent binary is deleted. In basic mode this is the per-port copy, so the
                // binary it came from stays.
                SystemHelper.SetReadOnly(filename, false);
                File.Delete(filename);

                // Wait 
                if ((100 - cntblockmax) > 0)
                {
                    // Fewer than 100 blocks sleep (100 - blocks) * 8 ms, so 40 blocks give 480 ms.
                    // Larger files sleep 500 ms.
                    Thread.Sleep((100 - cntblockmax) * 8);
                }
                else
                {
                    Thread.Sleep(500);
                }
                _form.SetStatus(Path.GetFileName(filelist[gi]) + @" を起動中です…");
                // The per-file wait from waitlist, in seconds; it is zero for the third file.
                Thread.Sleep(waitlist[gi] * 1000);
            }
        }
        catch
        {
            // Any unexpected exception in the send loop ends here, with a failure status naming
            // the current file.
            _form.SetStatus(Path.GetFileName(filelist[gi]) + @" の送出中に失敗しました。");
        }
        finally
        {
            // release
            if (fs != null)
            {
                try
                {
                    fs.Close();
                }
                catch
                {
                }
                finally
                {
                    fs = null;
                }
            }
            if (br != null)
            {
                try
                {
                    br.Close();
                }
                catch
                {
                }
                finally
                {
                    br = null;
                }
            }
            // Only an open port is disposed here. A closed one stays referenced until the disposal
            // at the start of the next file.
            if (_spPort != null)
            {
                if (_spPort.IsOpen())
                {
                    try
                    {
                        _spPort.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        _spPort = null;
                    }
                }
            }

        }
    // Success and failure both end here, so the form leaves its busy state and the flags are ready
    // for the next StartUpload.
    END:
        SetStopRequested(false);
        _form.SetBusy(false);
        SetTransferring(false);
    }
}
