/*
 * A form for sending two image files through an ImageUploader. The update button first checks that
 * each non-empty path names an existing file, then passes the port text, a ResourceExtractor built
 * from both paths, a fixed value and the keep-connection flag to StartUpload. IsPortPresent is
 * static and accepts a name that is either a current serial port or an existing file, and
 * DriveCopyForm calls it as well. Each status, progress, busy and port-check method checks
 * InvokeRequired and re-enters itself through Invoke when called from another thread, and closing
 * is refused while the uploader's worker is alive.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

public sealed class MainForm : Form {
  private IContainer components;
  private Label lblPort;
  private DropDownAdjustingComboBox cmbPort;
  private Label lblFirst;
  private TextBox txtFirst;
  private Button btnFirst;
  private Label lblSecond;
  private TextBox txtSecond;
  private Button btnSecond;
  private CheckBox chkKeep;
  private Label lblStatus;
  private ProgressBar progressBar;
  private Button btnUpdate;
  private Button btnCancel;
  private Button btnQuit;
  /// <summary>
  /// Kept for the life of the form; its worker state decides whether closing is allowed.
  /// </summary>
  private ImageUploader uploader = new ImageUploader();

  // 送出の開始前にImageUploaderが設定する
  public bool Aborted { get; set; }

  //=========================================================
  //　コンストラクタ
  //============================================================
  public MainForm() {
    InitializeComponent();
  }

  //=========================================================
  //　フォームロード時
  //============================================================
  private void MainForm_Load(object sender, EventArgs e) {
    // With no ports the combo stays empty, and its text can still be typed, which IsPortPresent
    // then checks.
    cmbPort.Items.AddRange(SerialPort.GetPortNames());
    if(cmbPort.Items.Count > 0) {
      cmbPort.SelectedIndex = 0;
    }
  }

  //=========================================================
  //　フォーム終了時
  //============================================================
  private void MainForm_FormClosing(object sender, FormClosingEventArgs e) {
    // 送出中は閉じない（中止ボタンで止めてから閉じる）
    e.Cancel = uploader.IsWorkerAlive();
  }

  //=========================================================
  // ファイル選択ボタンを押して画像ファイルを決める
  //============================================================
  private void cmdFileSelect_Click(object sender, EventArgs e) {
    // Any sender other than btnFirst maps to txtSecond, so this handler must stay wired to the two
    // browse buttons only.
    TextBox box = (sender == btnFirst) ? txtFirst : txtSecond;
    OpenFileDialog ofd = new OpenFileDialog();
    ofd.FileName = box.Text;
    if(ofd.ShowDialog(this) == DialogResult.OK) {
      box.Text = ofd.FileName;
    }
  }

  //=========================================================
  // アップデート操作
  //============================================================
  private void cmdUpdate_Click(object sender, EventArgs e) {
    // 空欄の画像は送らない
    foreach(TextBox box in new TextBox[] { txtFirst, txtSecond }) {
      // Empty boxes skip the check; the first missing file shows a message and returns before
      // anything starts.
      if(box.TextLength > 0 && !File.Exists(box.Text)) {
        MessageBox.Show(box.Text + " が見つかりません。");
        return;
      }
    }
    // Both texts go to the extractor even when one is empty.
    uploader.StartUpload(this, cmbPort.Text, new ResourceExtractor(txtFirst.Text, txtSecond.Text), 0x1FFE, chkKeep.Checked);
  }

  //=========================================================
  // アップデートの中断操作
  //============================================================
  private void cmdCancel_Click(object sender, EventArgs e) {
    uploader.SetStopRequested(true);
  }

  //=========================================================
  // フォームを閉じる
  //============================================================
  private void cmdQuit_Click(object sender, EventArgs e) {
    this.Close();
  }

  //=========================================================
  // 指定のポートがあるか（ポート一覧にあるか、同名のファイルがあるか）
  //============================================================
  public static bool IsPortPresent(string portName) {
    // For example "COM3" passes while it is in the port list, and any other text passes only if
    // File.Exists finds it as a path; an empty name matches neither.
    return SerialPort.GetPortNames().Contains(portName) || File.Exists(portName);
  }

  //=========================================================
  // 選択中のポートがあるかを取得する
  //============================================================
  public bool IsHighlighted() {
    if(this.InvokeRequired) {
      // Invoke blocks until the UI thread answers and returns the result as object, hence the cast
      // to bool.
      return (bool)this.Invoke(new HighlightHandler(IsHighlighted));
    }
    return IsPortPresent(cmbPort.Text);
  }

  //=========================================================
  // プログレスバーの範囲と位置を設定する
  //============================================================
  public void SetProgressRange(int minVal, int maxVal) {
    if(this.InvokeRequired) {
      this.Invoke(new ProgressRangeHandler(SetProgressRange), minVal, maxVal);
    } else {
      // Value is reset to minVal after the new range is set, so the bar starts empty and within
      // range.
      progressBar.Minimum = minVal;
      progressBar.Maximum = maxVal;
      progressBar.Value = minVal;
    }
  }
  /// <summary>
  /// The position must lie inside the range last set by SetProgressRange, or ProgressBar throws.
  /// </summary>
  public void SetProgress(int pos) {
    if(this.InvokeRequired) {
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
      // Controls are listed one by one; lblStatus and progressBar are left out, so they stay
      // enabled while busy.
      cmbPort.Enabled = !isCommand;
      txtFirst.Enabled = !isCommand;
      btnFirst.Enabled = !isCommand;
      txtSecond.Enabled = !isCommand;
      btnSecond.Enabled = !isCommand;
      chkKeep.Enabled = !isCommand;
      btnUpdate.Enabled = !isCommand;
      // The cancel button alone works the other way round, usable only while busy.
      btnCancel.Enabled = isCommand;
      btnQuit.Enabled = !isCommand;
    }
  }

  //=========================================================
  // ドロップダウンの幅を調整する
  //============================================================
  private void cmbPort_DropDown(object sender, EventArgs e) {
    cmbPort.AdjustDropDownWidth();
  }

  protected override void Dispose(bool disposing) {
    if(disposing && components != null) {
      components.Dispose();
    }
    base.Dispose(disposing);
  }

  /// <summary>
  /// Both browse buttons share cmdFileSelect_Click, and the cancel button starts disabled until
  /// SetBusy turns it on.
  /// </summary>
  private void InitializeComponent() {
    this.components = new Container();
    this.lblPort = new Label();
    this.cmbPort = new DropDownAdjustingComboBox();
    this.lblFirst = new Label();
    this.txtFirst = new TextBox();
    this.btnFirst = new Button();
    this.lblSecond = new Label();
    this.txtSecond = new TextBox();
    this.btnSecond = new Button();
    this.chkKeep = new CheckBox();
    this.lblStatus = new Label();
    this.progressBar = new ProgressBar();
    this.btnUpdate = new Button();
    this.btnCancel = new Button();
    this.btnQuit = new Button();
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
    // lblFirst
    //
    this.lblFirst.BackColor = Color.MidnightBlue;
    this.lblFirst.ForeColor = Color.White;
    this.lblFirst.Location = new Point(22, 45);
    this.lblFirst.Name = "lblFirst";
    this.lblFirst.Size = new Size(60, 17);
    this.lblFirst.Text = "画像1";
    this.lblFirst.TextAlign = ContentAlignment.MiddleCenter;
    //
    // txtFirst
    //
    this.txtFirst.Location = new Point(81, 44);
    this.txtFirst.Name = "txtFirst";
    this.txtFirst.Size = new Size(277, 19);
    this.txtFirst.TabIndex = 1;
    //
    // btnFirst
    //
    this.btnFirst.Location = new Point(364, 42);
    this.btnFirst.Name = "btnFirst";
    this.btnFirst.Size = new Size(39, 23);
    this.btnFirst.TabIndex = 2;
    this.btnFirst.Text = "...";
    this.btnFirst.UseVisualStyleBackColor = true;
    this.btnFirst.Click += new EventHandler(this.cmdFileSelect_Click);
    //
    // lblSecond
    //
    this.lblSecond.BackColor = Color.MidnightBlue;
    this.lblSecond.ForeColor = Color.White;
    this.lblSecond.Location = new Point(22, 75);
    this.lblSecond.Name = "lblSecond";
    this.lblSecond.Size = new Size(60, 17);
    this.lblSecond.Text = "画像2";
    this.lblSecond.TextAlign = ContentAlignment.MiddleCenter;
    //
    // txtSecond
    //
    this.txtSecond.Location = new Point(81, 74);
    this.txtSecond.Name = "txtSecond";
    this.txtSecond.Size = new Size(277, 19);
    this.txtSecond.TabIndex = 3;
    //
    // btnSecond
    //
    this.btnSecond.Location = new Point(364, 72);
    this.btnSecond.Name = "btnSecond";
    this.btnSecond.Size = new Size(39, 23);
    this.btnSecond.TabIndex = 4;
    this.btnSecond.Text = "...";
    this.btnSecond.UseVisualStyleBackColor = true;
    this.btnSecond.Click += new EventHandler(this.cmdFileSelect_Click);
    //
    // chkKeep
    //
    this.chkKeep.AutoSize = true;
    this.chkKeep.Location = new Point(24, 103);
    this.chkKeep.Name = "chkKeep";
    this.chkKeep.TabIndex = 5;
    this.chkKeep.Text = "ファイル間で接続を維持する";
    this.chkKeep.UseVisualStyleBackColor = true;
    //
    // lblStatus
    //
    this.lblStatus.Location = new Point(24, 133);
    this.lblStatus.Name = "lblStatus";
    this.lblStatus.Size = new Size(379, 17);
    this.lblStatus.TextAlign = ContentAlignment.MiddleLeft;
    //
    // progressBar
    //
    this.progressBar.Location = new Point(24, 153);
    this.progressBar.Name = "progressBar";
    this.progressBar.Size = new Size(379, 19);
    this.progressBar.Style = ProgressBarStyle.Continuous;
    //
    // btnUpdate
    //
    this.btnUpdate.Location = new Point(138, 183);
    this.btnUpdate.Name = "btnUpdate";
    this.btnUpdate.Size = new Size(75, 34);
    this.btnUpdate.TabIndex = 6;
    this.btnUpdate.Text = "更新";
    this.btnUpdate.UseVisualStyleBackColor = true;
    this.btnUpdate.Click += new EventHandler(this.cmdUpdate_Click);
    //
    // btnCancel
    //
    this.btnCancel.Enabled = false;
    this.btnCancel.Location = new Point(233, 183);
    this.btnCancel.Name = "btnCancel";
    this.btnCancel.Size = new Size(75, 34);
    this.btnCancel.TabIndex = 7;
    this.btnCancel.Text = "中止";
    this.btnCancel.UseVisualStyleBackColor = true;
    this.btnCancel.Click += new EventHandler(this.cmdCancel_Click);
    //
    // btnQuit
    //
    this.btnQuit.Location = new Point(328, 183);
    this.btnQuit.Name = "btnQuit";
    this.btnQuit.Size = new Size(75, 34);
    this.btnQuit.TabIndex = 8;
    this.btnQuit.Text = "終了";
    this.btnQuit.UseVisualStyleBackColor = true;
    this.btnQuit.Click += new EventHandler(this.cmdQuit_Click);
    //
    // MainForm
    //
    this.AutoScaleDimensions = new SizeF(6F, 12F);
    this.AutoScaleMode = AutoScaleMode.Font;
    this.ClientSize = new Size(422, 229);
    this.Controls.Add(this.lblPort);
    this.Controls.Add(this.cmbPort);
    this.Controls.Add(this.lblFirst);
    this.Controls.Add(this.txtFirst);
    this.Controls.Add(this.btnFirst);
    this.Controls.Add(this.lblSecond);
    this.Controls.Add(this.txtSecond);
    this.Controls.Add(this.btnSecond);
    this.Controls.Add(this.chkKeep);
    this.Controls.Add(this.lblStatus);
    this.Controls.Add(this.progressBar);
    this.Controls.Add(this.btnUpdate);
    this.Controls.Add(this.btnCancel);
    this.Controls.Add(this.btnQuit);
    this.FormBorderStyle = FormBorderStyle.FixedSingle;
    this.MaximizeBox = false;
    this.Name = "MainForm";
    this.Text = "画像の更新";
    this.Load += new EventHandler(this.MainForm_Load);
    this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
    this.ResumeLayout(false);
    this.PerformLayout();
  }

  /// <summary>
  /// Delegate types matching the methods that re-enter themselves through Invoke.
  /// </summary>
  private delegate bool HighlightHandler();
  private delegate void StatusTextHandler(string text);
  private delegate void ProgressRangeHandler(int minVal, int maxVal);
  private delegate void ProgressValueHandler(int pos);
  private delegate void BusyStateHandler(bool isCommand);
}
