/*
 * Runs a Windows Forms window that starts a SerialFileTransfer send or receive on a numbered port,
 * or an ImageDownloader run into a folder, and shows each run's status and progress. Form1_Load
 * reads the XmlSettingsStore, fills the port, mode and size lists and lays out the controls for
 * updateMode. Form1_FormClosing stops any running worker and then writes the same settings back.
 * WndProc reacts to device arrival and removal by rereading connectedDevices and stopping a run
 * whose port has gone. The workers report back through SetStatusText, SetProgressRange,
 * SetProgressValue, SetBusy and ShowReport, and each of these re-enters itself on the UI thread
 * with Invoke. Throughout, chkFileSel chooses between file mode and folder (download) mode.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Owns two workers, transfer and downloader, and at most one of them is expected to run at a time.
/// Which one a handler talks to is chosen by chkFileSel.Checked, except in WndProc and
/// Form1_FormClosing, which ask the workers directly whether they are alive.
/// </summary>
public sealed class MainForm2 : Form {
  /// <summary>
  /// Window message and DBT event codes from the Windows device-change API. DBT_DEVTYP_PORT and
  /// DBT_DEVTYP_DEVICEINTERFACE are compared with the device-type field of the broadcast header in
  /// DBT2Device.
  /// </summary>
  private const int WM_DEVICECHANGE = 0x0219;
  private const int DBT_DEVICEARRIVAL = 0x8000;
  private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
  private const int DBT_DEVTYP_PORT = 3;
  private const int DBT_DEVTYP_DEVICEINTERFACE = 5;

  private XmlSettingsStore init;
  private bool vistaOrLater;            // Windows Vista以降の場合true、それ以外はfalse。
  /// <summary>
  /// Handle returned by RegisterDeviceNotification. It stays IntPtr.Zero when registration fails or
  /// after unregistering, so UnregisterUsbDeviceNotification can be called twice without harm.
  /// </summary>
  private IntPtr devNotify = IntPtr.Zero;
  /// <summary>
  /// Captured in Form1_Load, because RegisterUsbDeviceNotification needs the window handle that
  /// will receive WM_DEVICECHANGE.
  /// </summary>
  private IntPtr formHandle;
  private string[] connectedDevices;    // デバイスリスト（描画時に必要になるため保持しておく）
  /// <summary>
  /// Set by cmbDevList_DrawItem for each item it draws and read through IsHighlighting. It tells
  /// whether the item drawn most recently was found in connectedDevices.
  /// </summary>
  private bool highlighting;
  private int updateMode = 0;           // 2：差分ファイル更新, 3：フルクリーン更新
  /// <summary>
  /// Taken from the selected modeList entry when a download starts in cmdUpdate_Click.
  /// </summary>
  private uint imageWidth;
  private uint imageHeight;
  private IContainer components;
  private Button btnUpdate;
  private Button btnCancel;
  private Button btnQuit;
  private Label lblUpdatePath;
  private DropDownAdjustingComboBox cmbUpdatePath;
  private Button cmdFileSelect;
  private GroupBox grpWriting;
  private RadioButton rdoFile;
  private RadioButton rdoChunk;
  private ProgressBar progressBar;
  private ToolTip ToolTip1;
  private Label lblStatus;
  private Label lblConnected;
  private CheckBox chkPatchBackup;
  private DropDownAdjustingComboBox cmbEepSize;
  private Label lblCacheSize;
  private Label lblDevice;
  private DropDownAdjustingComboBox cmbDevList;
  private DropDownAdjustingComboBox cmbGameList;
  private Label lblExceptions;
  private CheckBox chkFileSel;
  private TextBox txtUpdatePath;
  private CheckBox chkTimestamp;
  /// <summary>
  /// The two workers are created once with the form and reused for every run. Their Set/Is methods
  /// carry the cancel handshake used by the cancel, close and device-removal paths.
  /// </summary>
  private SerialFileTransfer transfer = new SerialFileTransfer();
  private ImageDownloader downloader = new ImageDownloader();
  /// <summary>
  /// Mode table whose order matches cmbGameList, because Form1_Load adds each entry's Name in array
  /// order. A cmbGameList.SelectedIndex can therefore index this array directly.
  /// </summary>
  private readonly PortInfo[] modeList = new PortInfo[] {
    new PortInfo(StringDecoder.DecodeString(898558462), 0x08300000, StringDecoder.DecodeString(898558434), 0x1FFE, 0x1FFE, 0xA000, 0x80, 0xA0),
    new PortInfo(StringDecoder.DecodeString(898558416), 0x08300000, StringDecoder.DecodeString(898558394), 0x1FFE, 0x1FFE, 0xA000, 0x80, 0xA0),
    new PortInfo(StringDecoder.DecodeString(898558376), 0x20C00000, StringDecoder.DecodeString(898558365), 0x1FFE, 0x1FFE, 0x25800, 0xF0, 0x140),
    new PortInfo(StringDecoder.DecodeString(898558339), 0x08000000, StringDecoder.DecodeString(898558325), 0x1FFE, 0x1FFE, 0xA000, 0x80, 0xA0),
    new PortInfo(StringDecoder.DecodeString(898558299), 0x20C00000, StringDecoder.DecodeString(898558275), 0x1FFE, 0x1FFE, 0x25800, 0xF0, 0x140),
    new PortInfo(StringDecoder.DecodeString(898558257), 0x20000000, StringDecoder.DecodeString(898558235), 0x1FFE, 0x1FFE, 0x25800, 0xF0, 0x140),
    new PortInfo(StringDecoder.DecodeString(898558217), 0x20010000, StringDecoder.DecodeString(898558198), 0x1FFE, 0x1FFE, 0x25800, 0xF0, 0x140),
    new PortInfo(StringDecoder.DecodeString(898557158), 0x05080000, StringDecoder.DecodeString(898557135), 0x1FFE, 0x1FFE, 0x4000, 0x80, 0x40)
  };

  //=========================================================
  //　コンストラクタ
  //============================================================
  public MainForm2() {
    // Creates and wires every control. Nothing is filled with data until the Load event runs
    // Form1_Load.
    InitializeComponent();
  }

  //=========================================================
  //　フォームロード時
  //============================================================
  private void Form1_Load(object sender, EventArgs e) {
    // Hidden while the lists are filled and the layout is shifted, and shown again as the last
    // step, so the user never sees the half-built form.
    this.Visible = false;
    this.FormBorderStyle = FormBorderStyle.FixedSingle;     // フォームのサイズ固定

    // Windows Vista以降かどうかを判定する
    if(Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6) {
      vistaOrLater = true;
    } else {
      vistaOrLater = false;
    }
    // Both workers receive the OS check as a flag, so their reporting behaviour is decided once,
    // here, before any run can start.
    transfer.SetReducedReporting(vistaOrLater);
    downloader.SetReducedReporting(vistaOrLater);

    // フォームハンドル取得
    devNotify = IntPtr.Zero;
    // Reading Handle forces the window handle to exist, and it must exist before the registration
    // below asks Windows to send it device notifications.
    formHandle = this.Handle;

    // USBデバイスの変更通知を受け取るよう指定する
    RegisterUsbDeviceNotification();

    // デバイス書き込み対象のドロップダウンリスト
    connectedDevices = SystemHelper.ReadRegistryValues();
    // Always lists 256 port entries, labelled from 1 to 256, so a saved port index must lie
    // between 0 and 255. Which ports are really connected is shown only when each item is drawn,
    // using connectedDevices.
    for(int i = 0; i < 256; i++) {
      cmbDevList.Items.Add(StringDecoder.DecodeString(898556818) + (i + 1).ToString());
    }

    // ゲームモード名
    for(int i = 0; i < modeList.GetLength(0); i++) {
      cmbGameList.Items.Add(modeList[i].Name);
    }

    // 書き込みサイズのドロップダウンリスト
    for(int i = 1024, j = 0; j < 4; j++) {
      if(j == 3) {
        i = i - 2;
      }
      cmbEepSize.Items.Add(i.ToString());
      i *= 2;
    }

    // 設定を読み込む
    init = new XmlSettingsStore();
    // RestoreDefaults is called on a fresh store before its values and Items are read below. The
    // Get methods that follow return what it loaded.
    init.RestoreDefaults();
    for(int i = 0; i < init.Items.Count; i++) {
      cmbUpdatePath.Items.Add(init.Items[i]);
    }
    // 保存されたアップデートファイルのパスをツールチップ付きのリストに登録
    if(cmbUpdatePath.Items.Count > 0) {
      cmbUpdatePath.SelectedIndex = 0;
      ToolTip1.SetToolTip(cmbUpdatePath, cmbUpdatePath.Text);
    }

    // ゲーム選択
    // ※インデックスが保存されている場合、リストと一致するか比較し、
    // 一致しない場合はデフォルト値(0番目)に上書きする。
    if(init.GetModeListIndex() < 0 || cmbGameList.Items.Count <= init.GetModeListIndex()) {
      init.SetModeListIndex(0);
    }
    if(init.GetPort() < 0 || cmbDevList.Items.Count <= init.GetPort()) {
      init.SetPort(0);
    }
    cmbGameList.SelectedIndex = init.GetModeListIndex();
    cmbDevList.SelectedIndex = init.GetPort();

    // updateMode is read once and decides the layout below and the title suffix. Mode 3 shows
    // every option, mode 2 hides the writing options but keeps folder selection, and any other
    // value hides both.
    updateMode = init.GetMode();
    // txtUpdatePath is laid over cmbUpdatePath at the same point. The two are then swapped by
    // visibility in chkFileSel_CheckedChanged rather than both being shown.
    txtUpdatePath.Location = new Point(cmbUpdatePath.Location.X, cmbUpdatePath.Location.Y);
    txtUpdatePath.Text = init.GetFolder();
    txtUpdatePath.Hide();
    chkFileSel.Checked = false;

    // 更新モードに応じてコントロールの表示を切り替える
    if(updateMode == 3) {
      // Only mode 3 restores the saved write size, write method, backup and timestamp choices. The
      // other modes force chunk writing at size index 3 with both check boxes cleared.
      if(init.GetWriteSizeIndex() >= cmbEepSize.Items.Count || init.GetWriteSizeIndex() < 0) {
        init.SetWriteSizeIndex(cmbEepSize.Items.Count - 1);
      }
      cmbEepSize.SelectedIndex = init.GetWriteSizeIndex();
      if(init.GetWriteMethod() == 0) {
        rdoChunk.Checked = true;
        rdoFile.Checked = false;
        chkPatchBackup.Enabled = true;
      } else {
        rdoChunk.Checked = false;
        rdoFile.Checked = true;
        chkPatchBackup.Enabled = false;
      }
      chkPatchBackup.Checked = init.IsSendWithHeader();
      // The game list and its label follow the saved backup flag, matching what
      // chkPatchBackup_CheckedChanged does when the box is toggled later.
      lblExceptions.Visible = init.IsSendWithHeader();
      cmbGameList.Visible = init.IsSendWithHeader();
      chkTimestamp.Checked = init.IsTimestamp();
      txtUpdatePath.Text = init.GetFolder();
      // An empty saved folder falls back to the desktop path plus the same separator string used
      // wherever a folder path is built in this form.
      if(txtUpdatePath.TextLength == 0) {
        txtUpdatePath.Text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + StringDecoder.DecodeString(898556598);
        ToolTip1.SetToolTip(txtUpdatePath, txtUpdatePath.Text);
      }
    } else if(updateMode == 2) {        // 差分ファイル更新モード
      cmbEepSize.SelectedIndex = 3;
      cmbEepSize.Visible = false;
      lblCacheSize.Visible = false;
      lblExceptions.Visible = false;
      cmbGameList.Visible = false;
      rdoChunk.Checked = true;
      rdoFile.Checked = false;
      rdoChunk.Visible = false;
      rdoFile.Visible = false;
      grpWriting.Visible = false;
      chkPatchBackup.Checked = false;
      chkPatchBackup.Visible = false;
      chkTimestamp.Checked = false;
      chkTimestamp.Visible = false;
      txtUpdatePath.Text = init.GetFolder();
      if(txtUpdatePath.TextLength == 0) {
        txtUpdatePath.Text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + StringDecoder.DecodeString(898556598);
      }
    } else {
      cmbEepSize.SelectedIndex = 3;
      cmbEepSize.Visible = false;
      lblCacheSize.Visible = false;
      lblExceptions.Visible = false;
      cmbGameList.Visible = false;
      chkFileSel.Visible = false;
      rdoChunk.Checked = true;
      rdoFile.Checked = false;
      rdoChunk.Visible = false;
      rdoFile.Visible = false;
      grpWriting.Visible = false;
      chkPatchBackup.Checked = false;
      chkPatchBackup.Visible = false;
      chkTimestamp.Checked = false;
      chkTimestamp.Visible = false;

      // フォームを上詰め
      lblStatus.Top -= 58;
      progressBar.Top -= 58;
      btnUpdate.Top -= 58;
      btnCancel.Top -= 58;
      btnQuit.Top -= 58;
      this.Height = this.Height - 58;
    }
    if(updateMode == 3) {
      this.Text = this.Text + StringDecoder.DecodeString(898558180);
    } else if(updateMode == 2) {
      this.Text = this.Text + StringDecoder.DecodeString(898558141);
    }
    // The product version is appended after any mode suffix, so the title always ends with the
    // version.
    this.Text += StringDecoder.DecodeString(898557043) + Application.ProductVersion;

    // コマンドライン引数でアップデートファイルのパスを指定できる
    if(Environment.GetCommandLineArgs().Length > 2 &&
        Environment.GetCommandLineArgs()[1] == StringDecoder.DecodeString(898557039)) {
      AddPathItem(Environment.GetCommandLineArgs()[2]);
    }
    this.Visible = true;
  }

  //=========================================================
  //　フォーム終了時
  //============================================================
  private void Form1_FormClosing(object sender, CancelEventArgs e) {
    // データ通信中にフォームを閉じる場合は確認を表示
    if(chkFileSel.Checked && downloader.IsRunning()) {
      if(MessageBox.Show(StringDecoder.DecodeString(898557028), StringDecoder.DecodeString(898556981), MessageBoxButtons.YesNo) == DialogResult.No) {
        e.Cancel = true;
        return;
      }
      downloader.SetStopRequested(true);
      // Application.DoEvents keeps the message loop running during the wait. A worker blocked in
      // Invoke on one of the Set methods can then finish; a plain blocking wait here would never
      // end.
      while(downloader.IsWorkerAlive()) {
        SetStatusText(StringDecoder.DecodeString(898556960));
        Application.DoEvents();
      }
    } else if(transfer.IsWorkerActive()) {
      if(MessageBox.Show(StringDecoder.DecodeString(898557028), StringDecoder.DecodeString(898556981), MessageBoxButtons.YesNo) == DialogResult.No) {
        e.Cancel = true;
        return;
      }
      transfer.SetCancelRequested(true);
      while(transfer.IsThreadAlive()) {
        SetStatusText(StringDecoder.DecodeString(898556960));
        Application.DoEvents();
      }
    }
    // Device notifications stop before the settings are saved, so no WM_DEVICECHANGE handling runs
    // against a closing form.
    UnregisterUsbDeviceNotification();
    // The text currently in the combo is pushed into the history first, so the path the user last
    // typed or chose is saved as the newest entry.
    AddPathItem(cmbUpdatePath.Text);

    // 設定を保存
    init.Items.Clear();
    for(int i = 0; i < cmbUpdatePath.Items.Count; i++) {
      init.Items.Add(cmbUpdatePath.Items[i].ToString());
    }
    init.SetModeListIndex(cmbGameList.SelectedIndex);
    init.SetWriteSizeIndex(cmbEepSize.SelectedIndex);
    init.SetPort(cmbDevList.SelectedIndex);
    init.SetWriteMethod(rdoChunk.Checked ? 0 : 1);
    init.SetSendWithHeader(chkPatchBackup.Checked);
    init.SetTimestamp(chkTimestamp.Checked);

    // ※通常モードでは書き込み先のフォルダパスは保存しない。
    if(updateMode == 2 || updateMode == 3) {
      init.SetFolder(txtUpdatePath.Text);
    } else {
      init.SetFolder(string.Empty);
    }
    init.Save();
  }

  //=========================================================
  // Windowsメッセージ処理
  //============================================================
  protected override void WndProc(ref Message m) {

    // メッセージがWM_DEVICECHANGEに対応しているか確認
    int wmsg = m.Msg;
    // All messages, device-change or not, fall through to base.WndProc at the end, so this
    // override only adds behaviour.
    if(wmsg == WM_DEVICECHANGE) {

      // デバイスが追加されたらリストを更新する
      IntPtr wparam = m.WParam;
      if(wparam.ToInt32() == DBT_DEVICEARRIVAL) {
        // DBT2Device returns an empty string for device types it does not handle or when the
        // lookup fails. Such events are ignored, and the list is not refreshed.
        string usbName = DBT2Device(m.LParam);
        if(usbName.Length > 0) {
          connectedDevices = SystemHelper.ReadRegistryValues();
          cmbDevList.Refresh();
        }
      } else if(m.WParam.ToInt32() == DBT_DEVICEREMOVECOMPLETE) {
        string usbName = DBT2Device(m.LParam);
        if(usbName.Length > 0) {
          if(transfer.IsThreadAlive()) {

            // 通信中のデバイスが取り外された場合、通信を中断する
            if(usbName == cmbDevList.SelectedItem.ToString()) {
              transfer.SetCancelRequested(true);
              while(transfer.IsThreadAlive()) {
                SetStatusText(StringDecoder.DecodeString(898558941));
                Application.DoEvents();
              }
              SetStatusText(StringDecoder.DecodeString(898558914));
            }
          } else if(downloader.IsWorkerAlive() && usbName == cmbDevList.SelectedItem.ToString()) {
            downloader.SetStopRequested(true);
            while(downloader.IsWorkerAlive()) {
              SetStatusText(StringDecoder.DecodeString(898558941));
              Application.DoEvents();
            }
            SetStatusText(StringDecoder.DecodeString(898558914));
          }

          // The list is reread after any removal with a name, whether or not a run was stopped.
          // Refresh redraws cmbDevList so cmbDevList_DrawItem re-marks each port.
          connectedDevices = SystemHelper.ReadRegistryValues();
          cmbDevList.Refresh();
        }
      }
    }
    base.WndProc(ref m);
  }

  //=========================================================
  // 通知構造体からデバイス名を取得
  //============================================================
  // デバイスの追加・取り外し時に実行される処理の１つ
  // ポートの場合はポート名、デバイスインターフェースの場合はFriendlyNameを返す。
  private string DBT2Device(IntPtr wLParam) {
    string stDbcc_name = string.Empty;
    // Offset 4 is the device-type field that follows the size field at the start of every device
    // broadcast header. It is read first to choose which structure to marshal.
    int devType = Marshal.ReadInt32(wLParam, 4);
    if(devType == DBT_DEVTYP_PORT) {
      NativeMethods.BroadcastHeader port = (NativeMethods.BroadcastHeader)Marshal
        .PtrToStructure(wLParam, typeof(NativeMethods.BroadcastHeader));
      stDbcc_name = port.dbcp_name;
    } else if(devType == DBT_DEVTYP_DEVICEINTERFACE) {
      NativeMethods.DeviceInterfaceBroadcast broadcast = (NativeMethods.DeviceInterfaceBroadcast)Marshal
        .PtrToStructure(wLParam, typeof(NativeMethods.DeviceInterfaceBroadcast));
      IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
      // Builds a device info set of present devices for the broadcast's interface class. An
      // invalid handle returns the empty name and skips the destroy call at the end.
      IntPtr hDevInfo = NativeMethods.SetupDiGetClassDevs(ref broadcast.dbcc_classguid, 0, IntPtr.Zero,
        Convert.ToUInt32(NativeMethods.SetupFlags.DIGCF_PRESENT | NativeMethods.SetupFlags.DIGCF_DEVICEINTERFACE));
      if(hDevInfo == INVALID_HANDLE_VALUE)
        return stDbcc_name;
      NativeMethods.DeviceInterfaceData DeviceInterfaceData = default(NativeMethods.DeviceInterfaceData);
      // SetupAPI structures must carry their own size in cbSize before each call, or the calls
      // reject them.
      DeviceInterfaceData.cbSize = Marshal.SizeOf(DeviceInterfaceData);
      string DeviceInterface = broadcast.dbcc_name;
      StringBuilder buffer = new StringBuilder();
      buffer.Append(DeviceInterface);
      bool getDevInfoData = NativeMethods.SetupDiOpenDeviceInterface(hDevInfo, buffer, 0, ref DeviceInterfaceData);
      if(getDevInfoData) {
        NativeMethods.DeviceInfoData DevInfoData = default(NativeMethods.DeviceInfoData);
        DevInfoData.cbSize = (uint)Marshal.SizeOf(DevInfoData);
        NativeMethods.DeviceInterfaceDetail interfaceDetailData = default(NativeMethods.DeviceInterfaceDetail);
        // For the detail structure, cbSize is the size of its fixed part, not of the whole buffer.
        // That is 8 in a 64-bit process and 4 plus one character in a 32-bit one.
        if(IntPtr.Size == 8) {
          interfaceDetailData.cbSize = 8;
        } else {
          interfaceDetailData.cbSize = 4 + Marshal.SystemDefaultCharSize;
        }
        uint nRequiredSize = 0;
        if(NativeMethods.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref DeviceInterfaceData,
            ref interfaceDetailData, 1024, out nRequiredSize, ref DevInfoData)) {
          // Opens the device's hardware registry key for reading and reads one string value from
          // it. The name is replaced only when RegQueryValueEx returns 0, which means success.
          UIntPtr hRegKey = NativeMethods.SetupDiOpenDevRegKey(hDevInfo, ref DevInfoData,
            Convert.ToInt32(NativeMethods.ConfigScope.DICS_FLAG_GLOBAL), 0, Convert.ToInt32(NativeMethods.RegistryKind.DIREG_DEV),
            Convert.ToInt32(NativeMethods.RegistryAccess.KEY_READ));
          uint lpRegLength = 1024;
          StringBuilder lpRegValue = new StringBuilder(1024);
          uint lpRegType = Convert.ToUInt32(NativeMethods.RegistryValueKind2.REG_SZ);
          int retval = NativeMethods.RegQueryValueEx(hRegKey, StringDecoder.DecodeString(898558832), 0, out lpRegType, lpRegValue, ref lpRegLength);
          // The key is closed whether or not the query succeeded, and the info set is destroyed
          // after every successful SetupDiGetClassDevs.
          NativeMethods.RegCloseKey(hRegKey);
          if(retval == 0) {
            stDbcc_name = lpRegValue.ToString();
          }
        }
      }
      NativeMethods.SetupDiDestroyDeviceInfoList(hDevInfo);
    }
    return stDbcc_name;
  }

  //=========================================================
  // 変更通知を受け取るよう指定する
  //============================================================
  private void RegisterUsbDeviceNotification() {
    // The filter is built as a managed struct, its size is written into dbcc_size, and it is
    // copied into unmanaged memory with StructureToPtr, because RegisterDeviceNotification takes a
    // pointer.
    NativeMethods.DeviceInterfaceBroadcast filter = default(NativeMethods.DeviceInterfaceBroadcast);
    Guid classGuid = new Guid(StringDecoder.DecodeString(898558819));
    filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
    filter.dbcc_classguid = classGuid;
    filter.dbcc_reserved = 0;
    int dbcc_size = Marshal.SizeOf(filter);
    filter.dbcc_size = dbcc_size;
    IntPtr devBroadcastDeviceInterface = Marshal.AllocHGlobal(dbcc_size);
    Marshal.StructureToPtr(filter, devBroadcastDeviceInterface, true);
    devNotify = NativeMethods.RegisterDeviceNotification(formHandle, devBroadcastDeviceInterface, 4);
    // The unmanaged copy is freed right after registering. Only the returned handle in devNotify
    // is kept for the later unregister.
    Marshal.FreeHGlobal(devBroadcastDeviceInterface);
  }

  //=========================================================
  // 変更通知の受け取りを停止をするよう指定する
  //============================================================
  private void UnregisterUsbDeviceNotification() {
    if(devNotify != IntPtr.Zero)
      NativeMethods.UnregisterDeviceNotification(devNotify);
    // devNotify is cleared even if it was already zero, so the handle is never unregistered twice.
    devNotify = IntPtr.Zero;
  }

  //=========================================================
  // ファイル選択ボタンを押してパスを決める
  //============================================================
  private void cmdFileSelect_Click(object sender, EventArgs e) {

    // ファイル選択時と書き込み先のフォルダ選択時を切り替える
    if(chkFileSel.Checked) {
      // In folder mode the chosen folder must be local. On success the separator string is
      // appended, so txtUpdatePath ends with it, as the load and drag-and-drop paths also produce.
      FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
      folderBrowserDialog.Description = StringDecoder.DecodeString(898558110);
      folderBrowserDialog.RootFolder = Environment.SpecialFolder.Desktop;
      folderBrowserDialog.SelectedPath = txtUpdatePath.Text;
      folderBrowserDialog.ShowNewFolderButton = true;
      if(folderBrowserDialog.ShowDialog(this) == DialogResult.OK) {
        if(SystemHelper.IsNetworkPath(folderBrowserDialog.SelectedPath)) {
          MessageBox.Show(StringDecoder.DecodeString(898558087));
        } else {
          txtUpdatePath.Text = folderBrowserDialog.SelectedPath + StringDecoder.DecodeString(898556598);
          ToolTip1.SetToolTip(txtUpdatePath, txtUpdatePath.Text);
        }
      }
    } else {
      OpenFileDialog ofd = new OpenFileDialog();
      // The dialog opens at the current history entry: at its folder with the file preselected if
      // it is a file, at the folder itself if it is one, and at the default location otherwise.
      if(cmbUpdatePath.Items.Count > 0) {
        string currPath = cmbUpdatePath.Text;
        if(File.Exists(currPath)) {
          ofd.FileName = Path.GetFileName(currPath);
          ofd.InitialDirectory = Path.GetDirectoryName(currPath);
        } else if(Directory.Exists(currPath)) {
          ofd.InitialDirectory = currPath;
        }
      }
      ofd.Filter = StringDecoder.DecodeString(898558044);
      ofd.FilterIndex = 1;
      ofd.Title = StringDecoder.DecodeString(898557955);
      ofd.RestoreDirectory = true;

      // ファイル単位の読み込みの場合は存在しないファイルでも指定できるようにする
      ofd.CheckFileExists = !rdoFile.Checked;
      if(ofd.ShowDialog() == DialogResult.OK) {
        if(SystemHelper.IsNetworkPath(ofd.FileName)) {
          MessageBox.Show(StringDecoder.DecodeString(898559988));
        } else {
          AddPathItem(ofd.FileName);
        }
      }
    }
  }

  //=========================================================
  // アップデート操作
  //============================================================
  private void cmdUpdate_Click(object sender, EventArgs e) {
    string updatePath;

    // 書き込み先のフォルダ選択
    if(chkFileSel.Checked) {
      updatePath = txtUpdatePath.Text;
      if(updatePath.Length == 0 || !Directory.Exists(updatePath)) {
        MessageBox.Show(StringDecoder.DecodeString(898559949));
        return;
      }

      if(SystemHelper.IsNetworkPath(updatePath)) {
        MessageBox.Show(StringDecoder.DecodeString(898558087));
        return;
      }
      if(cmbGameList.SelectedIndex < 0 || cmbGameList.Items.Count <= cmbGameList.SelectedIndex) {
        MessageBox.Show(StringDecoder.DecodeString(898559912));
        return;
      }
      // For image download the entry's ImageWidth and ImageHeight are used.
      // ShowReport reads the same pair for the viewer.
      imageWidth = modeList[cmbGameList.SelectedIndex].ImageWidth;
      imageHeight = modeList[cmbGameList.SelectedIndex].ImageHeight;
      downloader.StartDownload(this, cmbDevList.Text, txtUpdatePath.Text, (uint)modeList[cmbGameList.SelectedIndex].CaptureBlockSize, modeList[cmbGameList.SelectedIndex].CaptureSize, imageWidth, imageHeight);
    } else {
      updatePath = string.Empty;
      // True selects a send from an existing file; false selects a receive into a file that may
      // not exist yet. Only mode 3 with rdoFile checked makes it false.
      bool confirmCreateFile = true;

      // アップデートファイルのパス決め
      if(cmbUpdatePath.Items.Count > 0) {
        updatePath = cmbUpdatePath.Text;
      }

      // フルクリーン更新モードでファイル単位を選んだ場合は、記録先のファイルがなければ新規作成して記録先にする。
      if(updateMode == 3) {
        confirmCreateFile = rdoChunk.Checked;
      }
      if(confirmCreateFile) {
        if(updatePath.Length == 0 || !File.Exists(updatePath)) {
          MessageBox.Show(StringDecoder.DecodeString(898559893));
          return;
        }

        if(SystemHelper.IsNetworkPath(updatePath)) {
          MessageBox.Show(StringDecoder.DecodeString(898559988));
          return;
        }
        // An out-of-range game selection is quietly reset to 0 here rather than rejected, because
        // every send below reads a modeList entry.
        if(cmbGameList.SelectedIndex < 0 || cmbGameList.Items.Count <= cmbGameList.SelectedIndex) {
          cmbGameList.SelectedIndex = 0;
        }
        AddPathItem(updatePath);
        // Mode 3 passes the size chosen in cmbEepSize, and with the backup box checked it also
        // sends the entry's device name and start address. Other modes pass the entry's BlockSize
        // instead.
        if(updateMode == 3) {
          if(chkPatchBackup.Checked) {
            transfer.StartSendWithHeader(this, cmbDevList.Text, updatePath, modeList[cmbGameList.SelectedIndex].DeviceName, modeList[cmbGameList.SelectedIndex].StartAddress, Convert.ToUInt32(cmbEepSize.Text), SystemHelper.IsMatchingDevice(cmbDevList.Text, false), chkTimestamp.Checked);
          } else {
            transfer.StartSend(this, cmbDevList.Text, updatePath, Convert.ToUInt32(cmbEepSize.Text), SystemHelper.IsMatchingDevice(cmbDevList.Text, false), chkTimestamp.Checked);
          }
        } else {
          transfer.StartSend(this, cmbDevList.Text, updatePath, modeList[cmbGameList.SelectedIndex].BlockSize, SystemHelper.IsMatchingDevice(cmbDevList.Text, false), chkTimestamp.Checked);
        }
      } else {
        // A receive needs an existing parent folder, a path that is not itself a folder, a local
        // path, and, if the file already exists, the user's consent to overwrite it.
        if(updatePath.Length == 0 || !Directory.Exists(Path.GetDirectoryName(updatePath))) {
          MessageBox.Show(StringDecoder.DecodeString(898559856));
          return;
        }
        if(Directory.Exists(updatePath)) {
          MessageBox.Show(StringDecoder.DecodeString(898559819));
          return;
        }
        if(SystemHelper.IsNetworkPath(updatePath)) {
          MessageBox.Show(StringDecoder.DecodeString(898559988));
          return;
        }
        if(File.Exists(updatePath) && MessageBox.Show(StringDecoder.DecodeString(898559768), StringDecoder.DecodeString(898556981), MessageBoxButtons.YesNo) == DialogResult.No) {
          return;
        }
        AddPathItem(updatePath);
        transfer.StartReceive(this, cmbDevList.Text, updatePath, SystemHelper.IsMatchingDevice(cmbDevList.Text, false));
      }
    }
  }

  //=========================================================
  // アップデートの中断操作
  //============================================================
  private void cmdCancel_Click(object sender, EventArgs e) {
    if(chkFileSel.Checked) {
      // The IsStopRequested and IsCancelRequested guards stop a second click, processed by
      // DoEvents during the wait, from starting a nested wait loop.
      if(downloader.IsWorkerAlive() && !downloader.IsStopRequested()) {
        downloader.SetStopRequested(true);
        while(downloader.IsWorkerAlive()) {
          SetStatusText(StringDecoder.DecodeString(898558941));
          Application.DoEvents();
        }
        SetStatusText(StringDecoder.DecodeString(898558782));
      }
    } else {
      if(transfer.IsThreadAlive() && !transfer.IsCancelRequested()) {
        transfer.SetCancelRequested(true);
        while(transfer.IsThreadAlive()) {
          SetStatusText(StringDecoder.DecodeString(898558941));
          Application.DoEvents();
        }
        SetStatusText(StringDecoder.DecodeString(898558782));
      }
    }
  }

  //=========================================================
  // フォームを閉じる
  //============================================================
  private void cmdQuit_Click(object sender, EventArgs e) {
    this.Close();
  }

  //=========================================================
  // ドラッグ＆ドロップ
  //============================================================
  private void Form1_DragEnter(object sender, DragEventArgs e) {
    // Every drag is accepted here. Form1_DragDrop then filters out network paths and, in folder
    // mode, anything that is not a folder.
    e.Effect = DragDropEffects.All;
  }
  private void Form1_DragDrop(object sender, DragEventArgs e) {
    if(e.Data.GetDataPresent(DataFormats.FileDrop)) {
      // Only the first dropped item is used; any others are ignored.
      string[] spath = (string[])e.Data.GetData(DataFormats.FileDrop);

      if(SystemHelper.IsNetworkPath(spath[0])) {
        if(chkFileSel.Checked) {
          MessageBox.Show(StringDecoder.DecodeString(898558087));
        } else {
          MessageBox.Show(StringDecoder.DecodeString(898559988));
        }
        return;
      }

      // フォルダ選択モードの場合は、フォルダのみ受け付ける
      if(chkFileSel.Checked) {
        if(Directory.Exists(spath[0])) {
          // The separator string is appended so a dropped folder takes the same form as one picked
          // in cmdFileSelect_Click.
          txtUpdatePath.Text = spath[0] + StringDecoder.DecodeString(898556598);
          ToolTip1.SetToolTip(txtUpdatePath, txtUpdatePath.Text);
        }
      } else {
        AddPathItem(spath[0]);
      }
    }
  }

  //=========================================================
  // 設定保存用
  //============================================================
  // Note：コンボボックスにアイテムを重複しない形で最新のものを先頭にして登録する
  private void AddPathItem(string path) {
    // Folders and empty paths are never added to the history. The list holds no duplicates, the
    // newest entry is at index 0, and it keeps at most 15 items, so the oldest is dropped.
    if(path.Length > 0 && !Directory.Exists(path)) {
      // A path with one particular extension is stored under the same folder and name with a
      // different suffix, so the history and the file later used by cmdUpdate_Click hold the
      // rewritten path.
      if(Path.GetExtension(path) == StringDecoder.DecodeString(898558755)) {
        path = Path.GetDirectoryName(path) + StringDecoder.DecodeString(898556598) +
            Path.GetFileNameWithoutExtension(path) + StringDecoder.DecodeString(898558750);
      }
      // Removing the existing copy before inserting moves a reused path to the top without growing
      // the list. Traced: with 15 entries and a new path, the count reaches 16 and the entry at
      // index 15, the oldest, is dropped.
      if(cmbUpdatePath.Items.Contains(path)) {
        cmbUpdatePath.Items.Remove(path);
      }
      cmbUpdatePath.Items.Insert(0, path);
      cmbUpdatePath.SelectedIndex = 0;
      ToolTip1.SetToolTip(cmbUpdatePath, path);
      if(cmbUpdatePath.Items.Count > 15) {
        cmbUpdatePath.Items.RemoveAt(15);
      }
    }
  }

  //=========================================================
  // ツールチップ用
  //============================================================
  private void cmbUpdatePath_SelectionChangeCommitted(object sender, EventArgs e) {
    // The tooltip follows the committed selection so long paths cut off by the combo width can
    // still be read.
    ToolTip1.SetToolTip(cmbUpdatePath, cmbUpdatePath.Text);
  }
  private void cmbUpdatePath_MouseLeave(object sender, EventArgs e) {
    // Switching Active off and on again hides a tooltip that is showing, so it does not linger
    // after the pointer leaves.
    ToolTip1.Active = false;
    ToolTip1.Active = true;
  }

  //=========================================================
  // 書き込み方法切り替え時のコントロールの無効化
  //============================================================
  private void rdoChunk_CheckedChanged(object sender, EventArgs e) {
    // Switching the writing method always clears the backup and timestamp check boxes, so neither
    // stays checked for a method that does not allow it.
    cmbEepSize.Enabled = rdoChunk.Checked;
    chkPatchBackup.Enabled = rdoChunk.Checked;
    chkPatchBackup.Checked = false;
    chkTimestamp.Enabled = rdoChunk.Checked;
    chkTimestamp.Checked = false;
  }

  //=========================================================
  // フォルダ選択時のコントロールの無効化
  //============================================================
  private void chkFileSel_CheckedChanged(object sender, EventArgs e) {
    // Folder mode shows the folder text box in place of the file history and disables the
    // file-only options. The game list is shown because a download needs a modeList entry.
    txtUpdatePath.Enabled = chkFileSel.Checked;      // 書き込み先のフォルダパス使用可否
    txtUpdatePath.Visible = chkFileSel.Checked;
    cmbUpdatePath.Enabled = !chkFileSel.Checked;     // アップデートファイルパス使用不可
    cmbUpdatePath.Visible = !chkFileSel.Checked;
    rdoFile.Enabled = !chkFileSel.Checked;           // 書き込み方法
    rdoChunk.Enabled = !chkFileSel.Checked;

    cmbEepSize.Enabled = !chkFileSel.Checked;        // 書き込みサイズ
    // Both check boxes are cleared on every switch, so a file-mode choice cannot carry over into
    // folder mode or back.
    chkPatchBackup.Checked = false;
    chkPatchBackup.Enabled = !chkFileSel.Checked;
    lblExceptions.Visible = chkFileSel.Checked;
    cmbGameList.Visible = chkFileSel.Checked;
    chkTimestamp.Checked = false;
    chkTimestamp.Enabled = !chkFileSel.Checked;

    // フォルダ選択モード
    if(chkFileSel.Checked) {
      lblUpdatePath.Text = StringDecoder.DecodeString(898559717);
      ToolTip1.SetToolTip(cmbUpdatePath, string.Empty);
      ToolTip1.SetToolTip(txtUpdatePath, txtUpdatePath.Text);
    } else {
      lblUpdatePath.Text = StringDecoder.DecodeString(898559700);
      ToolTip1.SetToolTip(cmbUpdatePath, cmbUpdatePath.Text);
      ToolTip1.SetToolTip(txtUpdatePath, string.Empty);
    }
  }

  //=========================================================
  // チェック時のゲーム選択の表示切り替え
  //============================================================
  private void chkPatchBackup_CheckedChanged(object sender, EventArgs e) {
    // The game list is needed only when sending with the header, which reads the device name and
    // start address from the selected modeList entry.
    lblExceptions.Visible = chkPatchBackup.Checked;
    cmbGameList.Visible = chkPatchBackup.Checked;
  }

  //=========================================================
  // プログレスバーの範囲と位置を設定する
  //============================================================
  public void SetProgressRange(int minVal, int maxVal) {
    // Called from a worker thread, Invoke runs this same method on the UI thread and blocks the
    // worker until it returns. This is why the waits elsewhere pump messages with DoEvents.
    if(this.InvokeRequired) {
      this.Invoke(new ProgressRangeHandler(SetProgressRange), minVal, maxVal);
    } else {
      progressBar.Minimum = minVal;
      progressBar.Maximum = maxVal;
      // The value is reset to the minimum along with the range, so each new range starts empty.
      progressBar.Value = minVal;
    }
  }
  public void SetProgressValue(int pos) {
    if(this.InvokeRequired) {
      this.Invoke(new ProgressValueHandler(SetProgressValue), pos);
    } else {
      progressBar.Value = pos;
      progressBar.Invalidate();
      // DoEvents lets the bar repaint even when this runs on the UI thread inside a loop that does
      // not return to the message loop.
      Application.DoEvents();
    }
  }

  //=========================================================
  // ステータス表示
  //============================================================
  public void SetStatusText(string show) {
    if(this.InvokeRequired) {
      this.Invoke(new StatusTextHandler(SetStatusText), show);
    } else {
      lblStatus.Text = show;
    }
  }

  //=========================================================
  // UIのアクティブ化、非アクティブ化
  //============================================================
  public void SetBusy(bool isCommand) {
    if(this.InvokeRequired) {
      this.Invoke(new BusyStateHandler(SetBusy), isCommand);
    } else {
      cmbUpdatePath.Enabled = !isCommand;
      cmbDevList.Enabled = !isCommand;
      cmbGameList.Enabled = !isCommand;
      grpWriting.Enabled = !isCommand;
      cmdFileSelect.Enabled = !isCommand;
      btnUpdate.Enabled = !isCommand;
      btnCancel.Enabled = isCommand;
      btnQuit.Enabled = !isCommand;
      // chkFileSel and txtUpdatePath are touched only when the box is visible, so the modes that
      // hide it do not re-enable it.
      if(chkFileSel.Visible) {
        chkFileSel.Enabled = !isCommand;
        txtUpdatePath.Enabled = !isCommand;
      }
      // In file mode, re-enabling follows the writing method as rdoChunk_CheckedChanged does. The
      // size list and backup box come back only for chunk writing.
      if(!chkFileSel.Checked) {
        if(!isCommand) {
          cmbEepSize.Enabled = rdoChunk.Checked;
          chkPatchBackup.Enabled = rdoChunk.Checked;
        } else {
          cmbEepSize.Enabled = !isCommand;
          chkPatchBackup.Enabled = !isCommand;
        }
      }
      if(chkTimestamp.Visible) {
        chkTimestamp.Enabled = !isCommand;
      }
      SetProgressRange(0, 100);
    }
  }

  //=========================================================
  // 取得結果の画像表示
  //============================================================
  public void ShowReport(string msg) {
    if(this.InvokeRequired) {
      this.Invoke(new ReportHandler(ShowReport), msg);
    } else {
      // A new viewer is opened for each report. Its image size comes from the game selected at the
      // time the report arrives, and the image is loaded from txtUpdatePath.Text with msg.
      ImageViewerForm viewer = new ImageViewerForm();
      viewer.SetImageSize(modeList[cmbGameList.SelectedIndex].ImageWidth,
        modeList[cmbGameList.SelectedIndex].ImageHeight);
      viewer.LoadImage(txtUpdatePath.Text, msg);
      viewer.Show();
    }
  }

  //=========================================================
  // コンボボックスのアイテムを描画する
  //============================================================
  private void cmbUpdatePath_DrawItem(object sender, DrawItemEventArgs e) {
    // Index -1 is drawn when no item is selected. Nothing is painted in that case.
    if(e.Index == -1)
      return;
    ComboBox combo = (ComboBox)sender;
    // This handler also draws cmbEepSize and cmbGameList, as wired in InitializeComponent. The
    // normal background is drawn only for enabled items, and the text always uses the item's
    // ForeColor.
    if((e.State & DrawItemState.Disabled) == 0) {
      e.DrawBackground();
    }
    using(SolidBrush brush = new SolidBrush(e.ForeColor)) {
      e.Graphics.DrawString(combo.Items[e.Index].ToString(), this.Font,
        brush, e.Bounds.X, e.Bounds.Y);
    }
    e.DrawFocusRectangle();
  }
  private void cmbDevList_DrawItem(object sender, DrawItemEventArgs e) {
    if(e.Index == -1)
      return;
    ComboBox combo = (ComboBox)sender;
    // Connected ports get the normal look and set lblConnected to its text. Other ports are
    // painted with a grey background and dark blue text, and lblConnected is cleared. Because both
    // fields are set per item drawn, they end up describing the last item drawn.
    if(connectedDevices.Length >= 0 &&
        connectedDevices.Contains(combo.Items[e.Index].ToString())) {

      // 接続中のデバイス一覧にある場合
      highlighting = true;
      if((e.State & DrawItemState.Disabled) == 0) {
        e.DrawBackground();
      }
      lblConnected.Text = StringDecoder.DecodeString(898559687);
      using(SolidBrush brush = new SolidBrush(e.ForeColor)) {
        e.Graphics.DrawString(combo.Items[e.Index].ToString(), this.Font, brush,
          e.Bounds.X, e.Bounds.Y);
      }
    } else {

      // 接続中のデバイス一覧にない場合
      highlighting = false;
      if((e.State & DrawItemState.Disabled) == 0) {
        // The second fill covers the first entirely, so the visible background of an absent port
        // is Gainsboro.
        using(SolidBrush brush = new SolidBrush(e.BackColor)) {
          e.Graphics.FillRectangle(brush, e.Bounds);
        }
        using(SolidBrush brush = new SolidBrush(Color.Gainsboro)) {
          e.Graphics.FillRectangle(brush, e.Bounds);
        }
      }
      lblConnected.Text = string.Empty;
      using(SolidBrush brush = new SolidBrush(Color.MidnightBlue)) {
        e.Graphics.DrawString(combo.Items[e.Index].ToString(), this.Font, brush,
          e.Bounds.X, e.Bounds.Y);
      }
    }
    e.DrawFocusRectangle();
  }

  //=========================================================
  // ドロップダウンの幅を調整する
  //============================================================
  private void cmbUpdatePath_DropDown(object sender, EventArgs e) {
    DropDownAdjustingComboBox combo = (DropDownAdjustingComboBox)sender;
    // Shared by all four combos in this form. Each widens its own drop-down just before it opens.
    combo.AdjustDropDownWidth();
  }

  //=========================================================
  // 選択中のデバイスが一覧にあるかのフラグを取得する
  //============================================================
  public bool IsHighlighting() {
    return highlighting;
  }
  //=========================================================
  // ゲーム切り替え時のフォルダ選択の可否を指定する
  //============================================================
  private void cmbGameList_SelectedIndexChanged(object sender, EventArgs e) {
    // Only modes 2 and 3 change chkFileSel here. Other modes hide it in Form1_Load.
    if(updateMode == 3 || updateMode == 2) {
      // Entries with a negative CaptureBlockSize cannot use folder mode, so it is forced off and
      // locked.
      if(modeList[cmbGameList.SelectedIndex].CaptureBlockSize < 0) {
        chkFileSel.Checked = false;
        chkFileSel.Enabled = false;
        return;
      }
      // Any entry with a CaptureBlockSize of zero or more re-enables folder mode after a negative
      // one had locked it.
      chkFileSel.Enabled = true;
    }
  }

  /// <summary>
  /// components holds the ToolTip, so disposing it releases the tooltip together with the form.
  /// </summary>
  protected override void Dispose(bool disposing) {
    if(disposing && components != null) {
      components.Dispose();
    }
    base.Dispose(disposing);
  }

  /// <summary>
  /// Builds and positions every control and wires their events, including Load, FormClosing and the
  /// drag-and-drop handlers. txtUpdatePath starts above the client area at y -7 until Form1_Load
  /// moves it onto cmbUpdatePath.
  /// </summary>
  private void InitializeComponent() {
    this.components = new Container();
    ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm2));
    this.btnUpdate = new Button();
    this.btnCancel = new Button();
    this.btnQuit = new Button();
    this.lblUpdatePath = new Label();
    this.cmbUpdatePath = new DropDownAdjustingComboBox();
    this.cmdFileSelect = new Button();
    this.grpWriting = new GroupBox();
    this.rdoFile = new RadioButton();
    this.rdoChunk = new RadioButton();
    this.progressBar = new ProgressBar();
    this.ToolTip1 = new ToolTip(this.components);
    this.lblStatus = new Label();
    this.lblConnected = new Label();
    this.chkPatchBackup = new CheckBox();
    this.cmbEepSize = new DropDownAdjustingComboBox();
    this.lblCacheSize = new Label();
    this.lblDevice = new Label();
    this.cmbDevList = new DropDownAdjustingComboBox();
    this.cmbGameList = new DropDownAdjustingComboBox();
    this.lblExceptions = new Label();
    this.chkFileSel = new CheckBox();
    this.txtUpdatePath = new TextBox();
    this.chkTimestamp = new CheckBox();
    this.grpWriting.SuspendLayout();
    this.SuspendLayout();
    //
    // btnUpdate
    //
    this.btnUpdate.Location = new Point(138, 183);
    this.btnUpdate.Name = StringDecoder.DecodeString(898558741);
    this.btnUpdate.Size = new Size(75, 34);
    this.btnUpdate.TabIndex = 0;
    this.btnUpdate.Text = StringDecoder.DecodeString(898558724);
    this.btnUpdate.UseVisualStyleBackColor = true;
    this.btnUpdate.Click += new EventHandler(this.cmdUpdate_Click);
    //
    // btnCancel
    //
    this.btnCancel.Enabled = false;
    this.btnCancel.Location = new Point(233, 183);
    this.btnCancel.Name = StringDecoder.DecodeString(898558705);
    this.btnCancel.Size = new Size(75, 34);
    this.btnCancel.TabIndex = 1;
    this.btnCancel.Text = StringDecoder.DecodeString(898558688);
    this.btnCancel.UseVisualStyleBackColor = true;
    this.btnCancel.Click += new EventHandler(this.cmdCancel_Click);
    //
    // btnQuit
    //
    this.btnQuit.Location = new Point(328, 183);
    this.btnQuit.Name = StringDecoder.DecodeString(898558685);
    this.btnQuit.Size = new Size(75, 34);
    this.btnQuit.TabIndex = 2;
    this.btnQuit.Text = StringDecoder.DecodeString(898558671);
    this.btnQuit.UseVisualStyleBackColor = true;
    this.btnQuit.Click += new EventHandler(this.cmdQuit_Click);
    //
    // lblUpdatePath
    //
    this.lblUpdatePath.BackColor = Color.MidnightBlue;
    this.lblUpdatePath.Font = new Font(StringDecoder.DecodeString(898558639), 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
    this.lblUpdatePath.ForeColor = Color.White;
    this.lblUpdatePath.Location = new Point(22, 15);
    this.lblUpdatePath.Name = StringDecoder.DecodeString(898559666);
    this.lblUpdatePath.Size = new Size(60, 17);
    this.lblUpdatePath.TabIndex = 10;
    this.lblUpdatePath.Text = StringDecoder.DecodeString(898559700);
    this.lblUpdatePath.TextAlign = ContentAlignment.MiddleCenter;
    //
    // cmbUpdatePath
    //
    this.cmbUpdatePath.DrawMode = DrawMode.OwnerDrawFixed;
    this.cmbUpdatePath.FormattingEnabled = true;
    this.cmbUpdatePath.Location = new Point(81, 14);
    this.cmbUpdatePath.Name = StringDecoder.DecodeString(898559663);
    this.cmbUpdatePath.Size = new Size(277, 20);
    this.cmbUpdatePath.TabIndex = 3;
    this.cmbUpdatePath.DrawItem += new DrawItemEventHandler(this.cmbUpdatePath_DrawItem);
    this.cmbUpdatePath.SelectionChangeCommitted += new EventHandler(this.cmbUpdatePath_SelectionChangeCommitted);
    this.cmbUpdatePath.MouseLeave += new EventHandler(this.cmbUpdatePath_MouseLeave);
    this.cmbUpdatePath.DropDown += new EventHandler(this.cmbUpdatePath_DropDown);
    //
    // cmdFileSelect
    //
    this.cmdFileSelect.Location = new Point(364, 12);
    this.cmdFileSelect.Name = StringDecoder.DecodeString(898559641);
    this.cmdFileSelect.Size = new Size(39, 23);
    this.cmdFileSelect.TabIndex = 5;
    this.cmdFileSelect.Text = StringDecoder.DecodeString(898559625);
    this.cmdFileSelect.UseVisualStyleBackColor = true;
    this.cmdFileSelect.Click += new EventHandler(this.cmdFileSelect_Click);
    //
    // grpWriting
    //
    this.grpWriting.Controls.Add(this.rdoFile);
    this.grpWriting.Controls.Add(this.rdoChunk);
    this.grpWriting.Location = new Point(232, 42);
    this.grpWriting.Name = StringDecoder.DecodeString(898559620);
    this.grpWriting.Size = new Size(74, 55);
    this.grpWriting.TabIndex = 8;
    this.grpWriting.TabStop = false;
    //
    // rdoFile
    //
    this.rdoFile.AutoSize = true;
    this.rdoFile.Location = new Point(4, 33);
    this.rdoFile.Name = StringDecoder.DecodeString(898559604);
    this.rdoFile.Size = new Size(65, 16);
    this.rdoFile.TabIndex = 1;
    this.rdoFile.Text = StringDecoder.DecodeString(898559590);
    this.rdoFile.UseVisualStyleBackColor = true;
    //
    // rdoChunk
    //
    this.rdoChunk.AutoSize = true;
    this.rdoChunk.Checked = true;
    this.rdoChunk.Location = new Point(4, 11);
    this.rdoChunk.Name = StringDecoder.DecodeString(898559575);
    this.rdoChunk.Size = new Size(65, 16);
    this.rdoChunk.TabIndex = 0;
    this.rdoChunk.TabStop = true;
    this.rdoChunk.Text = StringDecoder.DecodeString(898559553);
    this.rdoChunk.UseVisualStyleBackColor = true;
    this.rdoChunk.CheckedChanged += new EventHandler(this.rdoChunk_CheckedChanged);
    //
    // progressBar
    //
    this.progressBar.Location = new Point(24, 153);
    this.progressBar.Name = StringDecoder.DecodeString(898558648);
    this.progressBar.Size = new Size(379, 19);
    this.progressBar.Step = 1;
    this.progressBar.Style = ProgressBarStyle.Continuous;
    this.progressBar.TabIndex = 0;
    //
    // ToolTip1
    //
    this.ToolTip1.AutoPopDelay = 5000;
    this.ToolTip1.InitialDelay = 500;
    this.ToolTip1.ReshowDelay = 100;
    //
    // lblStatus
    //
    this.lblStatus.Location = new Point(24, 133);
    this.lblStatus.Name = StringDecoder.DecodeString(898558610);
    this.lblStatus.Size = new Size(379, 17);
    this.lblStatus.TabIndex = 15;
    this.lblStatus.TextAlign = ContentAlignment.MiddleLeft;
    //
    // lblConnected
    //
    this.lblConnected.Location = new Point(161, 45);
    this.lblConnected.Name = StringDecoder.DecodeString(898559542);
    this.lblConnected.Size = new Size(60, 17);
    this.lblConnected.TabIndex = 12;
    this.lblConnected.TextAlign = ContentAlignment.MiddleLeft;
    //
    // chkPatchBackup
    //
    this.chkPatchBackup.AutoSize = true;
    this.chkPatchBackup.Enabled = false;
    this.chkPatchBackup.Location = new Point(231, 103);
    this.chkPatchBackup.Name = StringDecoder.DecodeString(898559514);
    this.chkPatchBackup.Size = new Size(49, 16);
    this.chkPatchBackup.TabIndex = 10;
    this.chkPatchBackup.Text = StringDecoder.DecodeString(898559511);
    this.chkPatchBackup.UseVisualStyleBackColor = true;
    this.chkPatchBackup.CheckedChanged += new EventHandler(this.chkPatchBackup_CheckedChanged);
    //
    // cmbEepSize
    //
    this.cmbEepSize.DrawMode = DrawMode.OwnerDrawFixed;
    this.cmbEepSize.DropDownStyle = ComboBoxStyle.DropDownList;
    this.cmbEepSize.FormattingEnabled = true;
    this.cmbEepSize.Location = new Point(308, 75);
    this.cmbEepSize.Name = StringDecoder.DecodeString(898559490);
    this.cmbEepSize.Size = new Size(95, 20);
    this.cmbEepSize.TabIndex = 9;
    this.cmbEepSize.DrawItem += new DrawItemEventHandler(this.cmbUpdatePath_DrawItem);
    this.cmbEepSize.DropDown += new EventHandler(this.cmbUpdatePath_DropDown);
    //
    // lblCacheSize
    //
    this.lblCacheSize.BackColor = Color.MidnightBlue;
    this.lblCacheSize.Font = new Font(StringDecoder.DecodeString(898558639), 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
    this.lblCacheSize.ForeColor = Color.White;
    this.lblCacheSize.Location = new Point(308, 57);
    this.lblCacheSize.Name = StringDecoder.DecodeString(898559485);
    this.lblCacheSize.Size = new Size(66, 17);
    this.lblCacheSize.TabIndex = 8;
    this.lblCacheSize.Text = StringDecoder.DecodeString(898559470);
    this.lblCacheSize.TextAlign = ContentAlignment.MiddleCenter;
    //
    // lblDevice
    //
    this.lblDevice.BackColor = Color.MidnightBlue;
    this.lblDevice.Font = new Font(StringDecoder.DecodeString(898558639), 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
    this.lblDevice.ForeColor = Color.White;
    this.lblDevice.Location = new Point(22, 45);
    this.lblDevice.Name = StringDecoder.DecodeString(898558595);
    this.lblDevice.Size = new Size(60, 17);
    this.lblDevice.TabIndex = 11;
    this.lblDevice.Text = StringDecoder.DecodeString(898558588);
    this.lblDevice.TextAlign = ContentAlignment.MiddleCenter;
    //
    // cmbDevList
    //
    this.cmbDevList.DrawMode = DrawMode.OwnerDrawFixed;
    this.cmbDevList.DropDownStyle = ComboBoxStyle.DropDownList;
    this.cmbDevList.FormattingEnabled = true;
    this.cmbDevList.Location = new Point(81, 44);
    this.cmbDevList.Name = StringDecoder.DecodeString(898558569);
    this.cmbDevList.Size = new Size(74, 20);
    this.cmbDevList.TabIndex = 6;
    this.cmbDevList.DrawItem += new DrawItemEventHandler(this.cmbDevList_DrawItem);
    this.cmbDevList.DropDown += new EventHandler(this.cmbUpdatePath_DropDown);
    //
    // cmbGameList
    //
    this.cmbGameList.DrawMode = DrawMode.OwnerDrawFixed;
    this.cmbGameList.DropDownStyle = ComboBoxStyle.DropDownList;
    this.cmbGameList.FormattingEnabled = true;
    this.cmbGameList.Location = new Point(81, 74);
    this.cmbGameList.Name = StringDecoder.DecodeString(898559455);
    this.cmbGameList.Size = new Size(150, 20);
    this.cmbGameList.TabIndex = 7;
    this.cmbGameList.DrawItem += new DrawItemEventHandler(this.cmbUpdatePath_DrawItem);
    this.cmbGameList.SelectedIndexChanged += new EventHandler(this.cmbGameList_SelectedIndexChanged);
    this.cmbGameList.DropDown += new EventHandler(this.cmbUpdatePath_DropDown);
    //
    // lblExceptions
    //
    this.lblExceptions.BackColor = Color.MidnightBlue;
    this.lblExceptions.Font = new Font(StringDecoder.DecodeString(898558639), 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
    this.lblExceptions.ForeColor = Color.White;
    this.lblExceptions.Location = new Point(22, 75);
    this.lblExceptions.Name = StringDecoder.DecodeString(898559433);
    this.lblExceptions.Size = new Size(60, 17);
    this.lblExceptions.TabIndex = 13;
    this.lblExceptions.Text = StringDecoder.DecodeString(898559418);
    this.lblExceptions.TextAlign = ContentAlignment.MiddleCenter;
    //
    // chkFileSel
    //
    this.chkFileSel.AutoSize = true;
    this.chkFileSel.Location = new Point(24, 103);
    this.chkFileSel.Name = StringDecoder.DecodeString(898559409);
    this.chkFileSel.Size = new Size(92, 16);
    this.chkFileSel.TabIndex = 11;
    this.chkFileSel.Text = StringDecoder.DecodeString(898559398);
    this.chkFileSel.UseVisualStyleBackColor = true;
    this.chkFileSel.CheckedChanged += new EventHandler(this.chkFileSel_CheckedChanged);
    //
    // txtUpdatePath
    //
    this.txtUpdatePath.Location = new Point(81, -7);
    this.txtUpdatePath.Name = StringDecoder.DecodeString(898559371);
    this.txtUpdatePath.Size = new Size(277, 19);
    this.txtUpdatePath.TabIndex = 4;
    //
    // chkTimestamp
    //
    this.chkTimestamp.AutoSize = true;
    this.chkTimestamp.Location = new Point(138, 103);
    this.chkTimestamp.Name = StringDecoder.DecodeString(898559364);
    this.chkTimestamp.Size = new Size(72, 16);
    this.chkTimestamp.TabIndex = 16;
    this.chkTimestamp.Text = StringDecoder.DecodeString(898559351);
    this.chkTimestamp.UseVisualStyleBackColor = true;
    //
    // MainForm2
    //
    this.AllowDrop = true;
    this.AutoScaleDimensions = new SizeF(6F, 12F);
    this.AutoScaleMode = AutoScaleMode.Font;
    this.ClientSize = new Size(422, 229);
    this.Controls.Add(this.chkTimestamp);
    this.Controls.Add(this.txtUpdatePath);
    this.Controls.Add(this.chkFileSel);
    this.Controls.Add(this.cmbGameList);
    this.Controls.Add(this.lblExceptions);
    this.Controls.Add(this.lblCacheSize);
    this.Controls.Add(this.cmbEepSize);
    this.Controls.Add(this.chkPatchBackup);
    this.Controls.Add(this.lblConnected);
    this.Controls.Add(this.lblStatus);
    this.Controls.Add(this.progressBar);
    this.Controls.Add(this.grpWriting);
    this.Controls.Add(this.cmdFileSelect);
    this.Controls.Add(this.cmbDevList);
    this.Controls.Add(this.cmbUpdatePath);
    this.Controls.Add(this.lblDevice);
    this.Controls.Add(this.lblUpdatePath);
    this.Controls.Add(this.btnQuit);
    this.Controls.Add(this.btnCancel);
    this.Controls.Add(this.btnUpdate);
    this.Cursor = Cursors.Default;
    this.Icon = ((Icon)(resources.GetObject(StringDecoder.DecodeString(898558515))));
    this.MaximizeBox = false;
    this.Name = StringDecoder.DecodeString(898559334);
    this.SizeGripStyle = SizeGripStyle.Hide;
    this.Text = StringDecoder.DecodeString(898559313);
    this.Load += new EventHandler(this.Form1_Load);
    this.DragDrop += new DragEventHandler(this.Form1_DragDrop);
    this.DragEnter += new DragEventHandler(this.Form1_DragEnter);
    this.FormClosing += new FormClosingEventHandler(this.Form1_FormClosing);
    this.grpWriting.ResumeLayout(false);
    this.grpWriting.PerformLayout();
    this.ResumeLayout(false);
    this.PerformLayout();
  }

  /// <summary>
  /// Delegate types passed to Invoke by the UI-update methods. Each must match the signature of the
  /// method it re-enters.
  /// </summary>
  private delegate void StatusTextHandler(string text);
  private delegate void ProgressRangeHandler(int minVal, int maxVal);
  private delegate void ProgressValueHandler(int pos);
  private delegate void BusyStateHandler(bool isCommand);
  private delegate void ReportHandler(string msg);
}
