/*
 * A form that gathers a port name, up to three file paths, two wait times and three option check
 * boxes, and hands them all to one FirmwareUploader when the send button is pressed. The form
 * sizes the progress bar before the send starts. SetStatus, SetProgress, SetBusy and
 * HasMatchingEntry check InvokeRequired and re-enter themselves through Invoke, so they work when
 * called from another thread. Closing is refused while the uploader reports its thread alive, and
 * the cancel button only raises the uploader's stop request.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

public sealed class DriveCopyForm : Form {
  private IContainer components;
  private Label lblPort;
  private DropDownAdjustingComboBox cmbPort;
  private Label lblWait;
  private Label lblFile1;
  private TextBox txtFile1;
  private Button btnFile1;
  private NumericUpDown numWait1;
  private Label lblFile2;
  private TextBox txtFile2;
  private Button btnFile2;
  private NumericUpDown numWait2;
  private Label lblFile3;
  private TextBox txtFile3;
  private Button btnFile3;
  private CheckBox chkExtended;
  private CheckBox chkTimestamp;
  private CheckBox chkBasic;
  private Label lblStatus;
  private ProgressBar progressBar;
  private Button btnStart;
  private Button btnCancel;
  private Button btnQuit;
  /// <summary>
  /// One uploader per form, reused on every send, so its thread state is what decides whether the
  /// form may close.
  /// </summary>
  private FirmwareUploader uploader = new FirmwareUploader();

  // 全ファイルの解析が済むとFirmwareUploaderが設定する
  public bool IsReady { get; set; }

  // ポート一覧の先頭：このポートの画面が変換したファイルを基本モードの画面がコピーして送る
  public string DefaultTargetLabel { get; private set; }

  //=========================================================
  //　コンストラクタ
  //============================================================
  public DriveCopyForm(string path) {
    InitializeComponent();
    // The constructor's path fills only the first file box; the other two start empty.
    txtFile1.Text = path;
  }

  //=========================================================
  //　フォームロード時
  //============================================================
  private void DriveCopyForm_Load(object sender, EventArgs e) {
    // The port list is read once, at load, so ports added later do not appear until the form is
    // opened again.
    cmbPort.Items.AddRange(SerialPort.GetPortNames());
    // Set to empty first, so the property is not null even when no port exists.
    DefaultTargetLabel = string.Empty;
    if(cmbPort.Items.Count > 0) {
      cmbPort.SelectedIndex = 0;
      DefaultTargetLabel = cmbPort.Items[0].ToString();
    }
  }

  //=========================================================
  //　フォーム終了時
  //============================================================
  private void DriveCopyForm_FormClosing(object sender, FormClosingEventArgs e) {
    // 送出中は閉じない（中止ボタンで止めてから閉じる）
    e.Cancel = uploader.IsThreadAlive();
  }

  //=========================================================
  // ファイル選択ボタンを押してファイルを決める
  //============================================================
  private void cmdFileSelect_Click(object sender, EventArgs e) {
    // Any sender other than btnFile1 or btnFile2 maps to txtFile3, so this handler must stay wired
    // to the three browse buttons only.
    TextBox box = (sender == btnFile1) ? txtFile1 : (sender == btnFile2) ? txtFile2 : txtFile3;
    OpenFileDialog ofd = new OpenFileDialog();
    // The dialog opens on the current path; cancelling leaves the box unchanged.
    ofd.FileName = box.Text;
    if(ofd.ShowDialog(this) == DialogResult.OK) {
      box.Text = ofd.FileName;
    }
  }

  //=========================================================
  // 送出操作
  //============================================================
  private void cmdStart_Click(object sender, EventArgs e) {
    // プログレスバーはファイル１つにつき100
    int files = new TextBox[] { txtFile1, txtFile2, txtFile3 }.Count(box => box.TextLength > 0);
    // The count is of non-empty boxes, not of existing files: two filled boxes give 200, and none
    // gives 100 through Math.Max, so the bar keeps a non-zero range.
    progressBar.Maximum = 100 * Math.Max(files, 1);
    progressBar.Value = 0;
    // All three paths are passed even when empty, and the wait values are cast from decimal; they
    // stay valid for uint because the boxes run from 0 to 3600.
    uploader.StartUpload(this, cmbPort.Text, txtFile1.Text, txtFile2.Text, txtFile3.Text, 0x1FFE,
      (uint)numWait1.Value, (uint)numWait2.Value, chkExtended.Checked, chkTimestamp.Checked, chkBasic.Checked);
  }

  //=========================================================
  // 送出の中断操作
  //============================================================
  private void cmdCancel_Click(object sender, EventArgs e) {
    // Only raises the request; nothing here waits for the send to end.
    uploader.SetStopRequested(true);
  }

  //=========================================================
  // フォームを閉じる
  //============================================================
  private void cmdQuit_Click(object sender, EventArgs e) {
    // Close raises FormClosing, which can still cancel it while a send runs.
    this.Close();
  }

  //=========================================================
  // 選択中のポートがあるかを取得する
  //============================================================
  public bool HasMatchingEntry() {
    if(this.InvokeRequired) {
      // Invoke blocks until the UI thread has run the call and returns its result as object, hence
      // the cast back to bool.
      return (bool)this.Invoke(new MatchingEntryHandler(HasMatchingEntry));
    }
    // True when the combo text is a current serial port name or the path of an existing file.
    return MainForm.IsPortPresent(cmbPort.Text);
  }

  //=========================================================
  // プログレスバーの位置を設定する
  //============================================================
  public void SetProgress(int pos) {
    if(this.InvokeRequired) {
      // Invoke is synchronous, and the value must lie between the bar's Minimum and Maximum or
      // ProgressBar throws.
      this.Invoke(new ProgressValueHandler(SetProgress), pos);
    } else {
      progressBar.Value = pos;
    }
  }

  //=========================================================
  // ステータス表示
  //============================================================
  public void SetStatus(string show) {
    if(this.InvokeRequired) {
      this.Invoke(new StatusTextHandler(SetStatus), show);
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
      // Every control is a direct child of the form, so this loop disables them all; the three
      // lines after it must come later to switch the status, bar and cancel button back on.
      foreach(Control control in this.Controls) {
        control.Enabled = !isCommand;
      }
      lblStatus.Enabled = true;
      progressBar.Enabled = true;
      btnCancel.Enabled = isCommand;
    }
  }

  //=========================================================
  // ドロップダウンの幅を調整する
  //============================================================
  private void cmbPort_DropDown(object sender, EventArgs e) {
    // The width is recomputed on each drop-down, so it follows the items present at that moment.
    cmbPort.AdjustDropDownWidth();
  }

  protected override void Dispose(bool disposing) {
    if(disposing && components != null) {
      components.Dispose();
    }
    base.Dispose(disposing);
  }

  /// <summary>
  /// The three browse buttons share cmdFileSelect_Click, which is why that handler tells them apart
  /// by sender; both wait boxes are capped at 3600.
  /// </summary>
  private void InitializeComponent() {
    this.components = new Container();
    this.lblPort = new Label();
    this.cmbPort = new DropDownAdjustingComboBox();
    this.lblWait = new Label();
    this.lblFile1 = new Label();
    this.txtFile1 = new TextBox();
    this.btnFile1 = new Button();
    this.numWait1 = new NumericUpDown();
    this.lblFile2 = new Label();
    this.txtFile2 = new TextBox();
    this.btnFile2 = new Button();
    this.numWait2 = new NumericUpDown();
    this.lblFile3 = new Label();
    this.txtFile3 = new TextBox();
    this.btnFile3 = new Button();
    this.chkExtended = new CheckBox();
    this.chkTimestamp = new CheckBox();
    this.chkBasic = new CheckBox();
    this.lblStatus = new Label();
    this.progressBar = new ProgressBar();
    this.btnStart = new Button();
    this.btnCancel = new Button();
    this.btnQuit = new Button();
    ((ISupportInitialize)(this.numWait1)).BeginInit();
    ((ISupportInitialize)(this.numWait2)).BeginInit();
    this.SuspendLayout();
    //
    // lblPort
    //
    this.lblPort.BackColor = Color.MidnightBlue;
    this.lblPort.ForeColor = Color.White;
    this.lblPort.Location = new Point(22, 15);
    this.lblPort.Name = "lblPort";
    this.lblPort.Size = new Size(60, 17);
    this.lblPort.Text = "ポート";
    this.lblPort.TextAlign = ContentAlignment.MiddleCenter;
    //
    // cmbPort
    //
    this.cmbPort.FormattingEnabled = true;
    this.cmbPort.Location = new Point(81, 14);
    this.cmbPort.Name = "cmbPort";
    this.cmbPort.Size = new Size(120, 20);
    this.cmbPort.TabIndex = 0;
    this.cmbPort.DropDown += new EventHandler(this.cmbPort_DropDown);
    //
    // lblWait
    //
    this.lblWait.Location = new Point(337, 15);
    this.lblWait.Name = "lblWait";
    this.lblWait.Size = new Size(66, 17);
    this.lblWait.Text = "待ち(秒)";
    this.lblWait.TextAlign = ContentAlignment.MiddleCenter;
    //
    // lblFile1
    //
    this.lblFile1.BackColor = Color.MidnightBlue;
    this.lblFile1.ForeColor = Color.White;
    this.lblFile1.Location = new Point(22, 45);
    this.lblFile1.Name = "lblFile1";
    this.lblFile1.Size = new Size(60, 17);
    this.lblFile1.Text = "ファイル1";
    this.lblFile1.TextAlign = ContentAlignment.MiddleCenter;
    //
    // txtFile1
    //
    this.txtFile1.Location = new Point(81, 44);
    this.txtFile1.Name = "txtFile1";
    this.txtFile1.Size = new Size(205, 19);
    this.txtFile1.TabIndex = 1;
    //
    // btnFile1
    //
    this.btnFile1.Location = new Point(292, 42);
    this.btnFile1.Name = "btnFile1";
    this.btnFile1.Size = new Size(39, 23);
    this.btnFile1.TabIndex = 2;
    this.btnFile1.Text = "...";
    this.btnFile1.UseVisualStyleBackColor = true;
    this.btnFile1.Click += new EventHandler(this.cmdFileSelect_Click);
    //
    // numWait1
    //
    this.numWait1.Location = new Point(337, 44);
    this.numWait1.Maximum = new decimal(3600);
    this.numWait1.Name = "numWait1";
    this.numWait1.Size = new Size(66, 19);
    this.numWait1.TabIndex = 3;
    //
    // lblFile2
    //
    this.lblFile2.BackColor = Color.MidnightBlue;
    this.lblFile2.ForeColor = Color.White;
    this.lblFile2.Location = new Point(22, 75);
    this.lblFile2.Name = "lblFile2";
    this.lblFile2.Size = new Size(60, 17);
    this.lblFile2.Text = "ファイル2";
    this.lblFile2.TextAlign = ContentAlignment.MiddleCenter;
    //
    // txtFile2
    //
    this.txtFile2.Location = new Point(81, 74);
    this.txtFile2.Name = "txtFile2";
    this.txtFile2.Size = new Size(205, 19);
    this.txtFile2.TabIndex = 4;
    //
    // btnFile2
    //
    this.btnFile2.Location = new Point(292, 72);
    this.btnFile2.Name = "btnFile2";
    this.btnFile2.Size = new Size(39, 23);
    this.btnFile2.TabIndex = 5;
    this.btnFile2.Text = "...";
    this.btnFile2.UseVisualStyleBackColor = true;
    this.btnFile2.Click += new EventHandler(this.cmdFileSelect_Click);
    //
    // numWait2
    //
    this.numWait2.Location = new Point(337, 74);
    this.numWait2.Maximum = new decimal(3600);
    this.numWait2.Name = "numWait2";
    this.numWait2.Size = new Size(66, 19);
    this.numWait2.TabIndex = 6;
    //
    // lblFile3
    //
    this.lblFile3.BackColor = Color.MidnightBlue;
    this.lblFile3.ForeColor = Color.White;
    this.lblFile3.Location = new Point(22, 105);
    this.lblFile3.Name = "lblFile3";
    this.lblFile3.Size = new Size(60, 17);
    this.lblFile3.Text = "ファイル3";
    this.lblFile3.TextAlign = ContentAlignment.MiddleCenter;
    //
    // txtFile3
    //
    this.txtFile3.Location = new Point(81, 104);
    this.txtFile3.Name = "txtFile3";
    this.txtFile3.Size = new Size(205, 19);
    this.txtFile3.TabIndex = 7;
    //
    // btnFile3
    //
    this.btnFile3.Location = new Point(292, 102);
    this.btnFile3.Name = "btnFile3";
    this.btnFile3.Size = new Size(39, 23);
    this.btnFile3.TabIndex = 8;
    this.btnFile3.Text = "...";
    this.btnFile3.UseVisualStyleBackColor = true;
    this.btnFile3.Click += new EventHandler(this.cmdFileSelect_Click);
    //
    // chkExtended
    //
    this.chkExtended.AutoSize = true;
    this.chkExtended.Location = new Point(24, 133);
    this.chkExtended.Name = "chkExtended";
    this.chkExtended.TabIndex = 9;
    this.chkExtended.Text = "拡張ハンドシェイク";
    this.chkExtended.UseVisualStyleBackColor = true;
    //
    // chkTimestamp
    //
    this.chkTimestamp.AutoSize = true;
    this.chkTimestamp.Location = new Point(150, 133);
    this.chkTimestamp.Name = "chkTimestamp";
    this.chkTimestamp.TabIndex = 10;
    this.chkTimestamp.Text = "タイムスタンプ";
    this.chkTimestamp.UseVisualStyleBackColor = true;
    //
    // chkBasic
    //
    this.chkBasic.AutoSize = true;
    this.chkBasic.Location = new Point(260, 133);
    this.chkBasic.Name = "chkBasic";
    this.chkBasic.TabIndex = 11;
    this.chkBasic.Text = "基本モード(コピー)";
    this.chkBasic.UseVisualStyleBackColor = true;
    //
    // lblStatus
    //
    this.lblStatus.Location = new Point(24, 163);
    this.lblStatus.Name = "lblStatus";
    this.lblStatus.Size = new Size(379, 17);
    this.lblStatus.TextAlign = ContentAlignment.MiddleLeft;
    //
    // progressBar
    //
    this.progressBar.Location = new Point(24, 183);
    this.progressBar.Name = "progressBar";
    this.progressBar.Size = new Size(379, 19);
    this.progressBar.Style = ProgressBarStyle.Continuous;
    //
    // btnStart
    //
    this.btnStart.Location = new Point(138, 213);
    this.btnStart.Name = "btnStart";
    this.btnStart.Size = new Size(75, 34);
    this.btnStart.TabIndex = 12;
    this.btnStart.Text = "送出";
    this.btnStart.UseVisualStyleBackColor = true;
    this.btnStart.Click += new EventHandler(this.cmdStart_Click);
    //
    // btnCancel
    //
    this.btnCancel.Enabled = false;
    this.btnCancel.Location = new Point(233, 213);
    this.btnCancel.Name = "btnCancel";
    this.btnCancel.Size = new Size(75, 34);
    this.btnCancel.TabIndex = 13;
    this.btnCancel.Text = "中止";
    this.btnCancel.UseVisualStyleBackColor = true;
    this.btnCancel.Click += new EventHandler(this.cmdCancel_Click);
    //
    // btnQuit
    //
    this.btnQuit.Location = new Point(328, 213);
    this.btnQuit.Name = "btnQuit";
    this.btnQuit.Size = new Size(75, 34);
    this.btnQuit.TabIndex = 14;
    this.btnQuit.Text = "終了";
    this.btnQuit.UseVisualStyleBackColor = true;
    this.btnQuit.Click += new EventHandler(this.cmdQuit_Click);
    //
    // DriveCopyForm
    //
    this.AutoScaleDimensions = new SizeF(6F, 12F);
    this.AutoScaleMode = AutoScaleMode.Font;
    this.ClientSize = new Size(422, 259);
    this.Controls.Add(this.lblPort);
    this.Controls.Add(this.cmbPort);
    this.Controls.Add(this.lblWait);
    this.Controls.Add(this.lblFile1);
    this.Controls.Add(this.txtFile1);
    this.Controls.Add(this.btnFile1);
    this.Controls.Add(this.numWait1);
    this.Controls.Add(this.lblFile2);
    this.Controls.Add(this.txtFile2);
    this.Controls.Add(this.btnFile2);
    this.Controls.Add(this.numWait2);
    this.Controls.Add(this.lblFile3);
    this.Controls.Add(this.txtFile3);
    this.Controls.Add(this.btnFile3);
    this.Controls.Add(this.chkExtended);
    this.Controls.Add(this.chkTimestamp);
    this.Controls.Add(this.chkBasic);
    this.Controls.Add(this.lblStatus);
    this.Controls.Add(this.progressBar);
    this.Controls.Add(this.btnStart);
    this.Controls.Add(this.btnCancel);
    this.Controls.Add(this.btnQuit);
    this.FormBorderStyle = FormBorderStyle.FixedSingle;
    this.MaximizeBox = false;
    this.Name = "DriveCopyForm";
    this.Text = "ファイルの送出";
    this.Load += new EventHandler(this.DriveCopyForm_Load);
    this.FormClosing += new FormClosingEventHandler(this.DriveCopyForm_FormClosing);
    ((ISupportInitialize)(this.numWait1)).EndInit();
    ((ISupportInitialize)(this.numWait2)).EndInit();
    this.ResumeLayout(false);
    this.PerformLayout();
  }

  /// <summary>
  /// Delegate types whose signatures match the methods that re-enter themselves through Invoke.
  /// </summary>
  private delegate bool MatchingEntryHandler();
  private delegate void StatusTextHandler(string text);
  private delegate void ProgressValueHandler(int pos);
  private delegate void BusyStateHandler(bool isCommand);
}
