using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading; 
using System.Windows.Forms;
using System.ComponentModel;

namespace FelicaTest
{
    /// <summary>
    /// メインフォーム
    /// フェリカをリードする
    /// フェリカIDをファイルに書き込む
    /// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
        // 読み取り間隔
        private const int RxIntervalTime = 500;

        // モードタイプ
        private enum Modes { 
            None,   // ボタン押下不可
            Init,   // 初期化後 
            Open,   // リーダ/ライター接続後 
            Read,   // 連続読み取り中
        }

        // 変数
        private Modes mode = Modes.None;                // 現在のモード
        /// <summary>
        /// Created in the constructor with this form; the worker thread, the button handlers and
        /// Dispose all call into this one instance.
        /// </summary>
        private Felica felica;                          // Felicaオブジェクト
        /// <summary>
        /// Null whenever no polling worker exists; StartThread creates one only while it is null
        /// and StopThread resets it, so these methods never start a second worker.
        /// </summary>
        private System.Threading.Thread rxThread = null;// リードスレッド 
        /// <summary>
        /// Sleep time in milliseconds between polls; the worker reads it on every loop, so a change
        /// from the interval box applies from the next sleep.
        /// </summary>
        private int rxIntervalTime = RxIntervalTime;    // 読み取り間隔 
        /// <summary>
        /// Defaults to a file beside the executable; LoadSettings may replace it, and the text box
        /// Leave handler or the browse dialog change it at run time.
        /// </summary>
        private string idFileName = Application.StartupPath + "\\id.txt";   // IDファイル名 
        private string settingFileName = Application.StartupPath + "\\setting.txt";// 設定ファイル名
        /// <summary>
        /// When false, SaveIdFile returns at once, so polling still updates the display but writes
        /// no file.
        /// </summary>
        private bool saveEnabled = true;                // 保存するかどうか 
        /// <summary>
        /// Chooses FileShare.None (true) or FileShare.Read (false) for the time SaveIdFile holds
        /// the file open.
        /// </summary>
        private bool lockEnabled = true;                // 保存時にファイルをロックするかどうか 
        /// <summary>
        /// 0 means no card; DealId compares against it so the no-card value is written only once
        /// when a card leaves.
        /// </summary>
        private long currentId = 0;                     // 最後に取得した値 
        /// <summary>
        /// message and statusMessage carry text from SetMessage and SetStatusBar to the handlers
        /// that Invoke runs on the UI thread.
        /// </summary>
        private string message = "";                    // メッセージ
        private string statusMessage = "";              // ステータスメッセージ
        private bool messageEnabled = true;             // メッセージ出力有無

        #region コンポーネント
        // フォーム
        private System.Windows.Forms.TabPage tabPageDebug;
        private System.Windows.Forms.Label labelInterval;
        private System.Windows.Forms.NumericUpDown numericUpDownInterval;
        private System.Windows.Forms.TabPage tabPageOption;
        private System.Windows.Forms.TextBox textBoxId;
        private System.Windows.Forms.GroupBox groupBoxId;
        private System.Windows.Forms.Button buttonInit;
        private System.Windows.Forms.Button buttonOpen;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.Button buttonRead;
        private System.Windows.Forms.Button buttonReadStart;
        private System.Windows.Forms.Button buttonReadStop;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.StatusBar statusBar;
        private System.Windows.Forms.GroupBox groupBoxCommand;
        private System.Windows.Forms.TextBox textBoxMessage;
        private System.Windows.Forms.CheckBox checkBoxMessage;
        private System.Windows.Forms.CheckBox checkBoxSave;
        private System.Windows.Forms.TextBox textBoxSave;
        private System.Windows.Forms.Button buttonSaveDialog;
        private System.Windows.Forms.CheckBox checkBoxLock;
        private System.Windows.Forms.GroupBox groupBoxSave;

        // システム
        private System.ComponentModel.Container components = null;
        #endregion

        #region フォーム構築・破棄処理
        /// <summary>
        /// フォーム構築処理
        ///     Felicaオブジェクト生成
        ///     Utilクラスにインスタンスを保存
        /// </summary>
		public MainForm()
		{
            // windows form デザイナ サポートに必要です。
            InitializeComponent();

            // 設定値取得
            LoadSettings();

            // 表示
            numericUpDownInterval.Value = rxIntervalTime;
            checkBoxMessage.Checked = messageEnabled;
            textBoxSave.Text = idFileName;
            // Setting Checked raises CheckedChanged when the value differs from the designer
            // default, so a saved false also disables the lock box, file name box and browse
            // button.
            checkBoxSave.Checked = saveEnabled;
            checkBoxLock.Checked = lockEnabled;

            // Starts in None: only connect and reset are enabled until the library has been
            // initialised.
            ChangeComponentState(Modes.None);

            // フェリカオブジェクト生成
            felica = new Felica(this);
            // スレッドセーフにインスタンス保持
            Util.form = this;
            // Both statics are set only after the Felica object exists, so neither is null once
            // the constructor returns.
            Util.felica = felica;
		}

        /// <summary>
        /// フォーム破棄処理
        /// 開放されていないリソースを開放する
        /// </summary>
        /// <param name="disposing">破棄するか</param>
        protected override void Dispose( bool disposing )
        {
            // 設定値保存
            SaveSettings();
            // 連続読取スレッド終了
            StopThread();
            // フェリカをクローズする
            felica.CloseReaderWriter();
            // フェリカのライブラリを終了する
            felica.DisposeLibrary();
            // Windows フォーム系
            if( disposing && (components != null) ) {
                components.Dispose();
            }
            // By this point settings are saved, the worker has been stopped before the reader is
            // closed so no poll overlaps the close, and the library has been released; only then
            // is the base form disposed.
            base.Dispose( disposing );
        }
        #endregion

        #region 独自関数定義
        /// <summary>
        /// 連続読取スレッド開始
        /// 二回以上起動されないようにする
        /// </summary>
        private void StartThread()
        {
            // While a worker reference exists, even one whose loop has already ended after an
            // error, no new thread is created.
            if (rxThread == null) {
                // リードスレッドを立ち上げる
                rxThread = new System.Threading.Thread(PollingWorker);
                // The worker runs PollingWorker until StopThread aborts it or an unexpected
                // exception ends its loop.
                rxThread.Start();
            }
        }

        /// <summary>
        /// 連続読取スレッド停止
        /// リーダ/ライターの呼び出し中なら、終わるまで待つ
        /// 停止後は、null設定して次回は開始されるようにする
        /// </summary>
        private void StopThread()
        {
            if (rxThread != null) {
                // Abort raises ThreadAbortException inside the worker, which PollingWorker catches
                // so the thread ends without a message.
                rxThread.Abort();
                // Join blocks the UI thread until the worker has ended, so callers such as Dispose
                // and InitFelica can close the reader right after this returns.
                rxThread.Join();
                // Clearing the reference lets the next StartThread create a fresh thread.
                rxThread = null;
            }
        }

        /// <summary>
        /// 連続読み取りスレッド
        ///     正常終了
        ///     異常発生時には連続読み取り停止
        /// </summary>
        private void PollingWorker()
        {
            // 受信IDの格納用
            long id = 0;
            // The loop has no exit of its own; it ends only through the abort or an unexpected
            // exception.
            try {
                // Each pass polls once, hands the result to DealId, then waits rxIntervalTime ms;
                // with the default 500, a card left on the reader has its ID rewritten roughly
                // twice a second plus the polling time.
                while (true) {
                    // ポーリング
                    id = felica.Polling();
                    // 受け取ったIDを処理する
                    DealId(id);
                    // スレッドを休止する
                    Thread.Sleep(rxIntervalTime);
                }

            // スレッド停止時は何もしない
            } catch (System.Threading.ThreadAbortException) {

            // 予期せぬエラー
            } catch (Exception ex) {
                // Any other exception ends the worker after reporting it; rxThread still refers to
                // the ended thread until StopThread clears it.
                Util.PrintMessage(ex.ToString());
            }
        }

        /// <summary>
        /// IDを処理する
        /// </summary>
        /// <param name="id">ID</param>
        private void DealId(long id)
        {
            // Results are taken as negative for no card, zero for nothing to do, and positive for
            // a card ID. Example: a card with ID 123 and then its removal give 123 (file and box
            // set to 123), then -1 (file and box set to 0, "No Card" message once); further -1
            // results change nothing because currentId is already 0.
            if (id < 0) {
                // カードなしの場合は0を書き込む
                if (currentId != 0) {
                    // IDなし
                    // ファイルにIDを書き込み
                    SaveIdFile(0);
                    // IDをフォームに設定
                    SetCurrentId(0);
                    // メッセージ表示
                    Util.PrintMessage(true, "No Card");
                }

            } else if (id != 0) {
                // IDあり
                // ファイルにIDを書き込み
                SaveIdFile(id);
                // IDをフォームに設定
                SetCurrentId(id);
            }
        }

        /// <summary>
        /// IDをファイルに保存する
        /// </summary>
        private void SaveIdFile(long id)
        {
            // Declared before the try so that finally can close whichever of them was opened.
            FileStream fs = null;
            StreamWriter writer = null;
            // Checked before any path work, so a disabled save never touches the file system.
            if (saveEnabled == false) {
                return;
            }

            try {
                // For a bare name such as "id.txt" this is an empty string, so no folder is
                // created and the file goes to the current folder.
                string dir = Path.GetDirectoryName(idFileName);
                // フォルダがなければ作成 (ファイル名だけならカレントフォルダに保存する)
                if (dir != "" && Directory.Exists(dir) == false) {
                    // Creates every missing folder along the path in one call.
                    Directory.CreateDirectory(dir);
                }

                // ファイル排他処理
                if (lockEnabled) {
                    // FileMode.Create truncates an existing file, so it holds only the latest ID;
                    // FileShare.None makes other opens of the file fail until this stream closes.
                    fs = new FileStream(idFileName, FileMode.Create, FileAccess.Write, FileShare.None);
                } else {
                    // FileShare.Read still lets other processes open the file for reading while
                    // this write is in progress.
                    fs = new FileStream(idFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
                }

                // 保存 
                writer = new StreamWriter(fs);
                // Writes the decimal number with no line break: 123 becomes "123" and the no-card
                // value becomes "0".
                writer.Write(String.Format("{0}", id));

            } catch (IOException ex) {
                // A sharing conflict, such as another process holding the file, lands here and
                // skips only this write; the worker keeps polling.
                Util.PrintMessage(ex.ToString());

            // 書き込めないフォルダ、空のファイル名でも連続読取は続ける
            } catch (UnauthorizedAccessException ex) {
                Util.PrintMessage(ex.ToString());
            } catch (ArgumentException ex) {
                // An empty or invalid file name makes the path calls throw ArgumentException,
                // which ends here instead of stopping the worker.
                Util.PrintMessage(ex.ToString());

            } finally {
                if (writer != null) {
                    // Closing the writer flushes its buffered text into fs and closes fs too; the
                    // fs.Close that follows then does nothing harmful.
                    writer.Close();
                    writer = null;
                }
                if (fs != null) {
                    fs.Close();
                    fs = null;
                }
            }
        }

        #endregion

        #region Windows フォーム デザイナ サポート メソッド
        /// <summary>
        ///  デザイナ サポートに必要なメソッドです。このメソッドの内容を
        ///  コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonInit = new System.Windows.Forms.Button();
            this.buttonOpen = new System.Windows.Forms.Button();
            this.buttonClose = new System.Windows.Forms.Button();
            this.buttonRead = new System.Windows.Forms.Button();
            this.buttonReadStart = new System.Windows.Forms.Button();
            this.buttonReadStop = new System.Windows.Forms.Button();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPageOption = new System.Windows.Forms.TabPage();
            this.groupBoxSave = new System.Windows.Forms.GroupBox();
            this.textBoxSave = new System.Windows.Forms.TextBox();
            this.buttonSaveDialog = new System.Windows.Forms.Button();
            this.checkBoxSave = new System.Windows.Forms.CheckBox();
            this.checkBoxLock = new System.Windows.Forms.CheckBox();
            this.tabPageDebug = new System.Windows.Forms.TabPage();
            this.checkBoxMessage = new System.Windows.Forms.CheckBox();
            this.textBoxMessage = new System.Windows.Forms.TextBox();
            this.statusBar = new System.Windows.Forms.StatusBar();
            this.groupBoxCommand = new System.Windows.Forms.GroupBox();
            this.labelInterval = new System.Windows.Forms.Label();
            this.numericUpDownInterval = new System.Windows.Forms.NumericUpDown();
            this.textBoxId = new System.Windows.Forms.TextBox();
            this.groupBoxId = new System.Windows.Forms.GroupBox();
            this.tabControl.SuspendLayout();
            this.tabPageOption.SuspendLayout();
            this.groupBoxSave.SuspendLayout();
            this.tabPageDebug.SuspendLayout();
            this.groupBoxCommand.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownInterval)).BeginInit();
            this.groupBoxId.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonInit
            // 
            this.buttonInit.Location = new System.Drawing.Point(192, 24);
            this.buttonInit.Name = "buttonInit";
            this.buttonInit.Size = new System.Drawing.Size(88, 23);
            this.buttonInit.TabIndex = 3;
            this.buttonInit.Text = "リセット";
            this.buttonInit.Click += new System.EventHandler(this.buttonInit_Click);
            // 
            // buttonOpen
            // 
            this.buttonOpen.Location = new System.Drawing.Point(8, 24);
            this.buttonOpen.Name = "buttonOpen";
            this.buttonOpen.TabIndex = 1;
            this.buttonOpen.Text = "接続";
            this.buttonOpen.Click += new System.EventHandler(this.buttonOpen_Click);
            // 
            // buttonClose
            // 
            this.buttonClose.Enabled = false;
            this.buttonClose.Location = new System.Drawing.Point(104, 24);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.TabIndex = 2;
            this.buttonClose.Text = "切断";
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // buttonRead
            // 
            this.buttonRead.Enabled = false;
            this.buttonRead.Location = new System.Drawing.Point(8, 56);
            this.buttonRead.Name = "buttonRead";
            this.buttonRead.TabIndex = 5;
            this.buttonRead.Text = "一回読取";
            this.buttonRead.Click += new System.EventHandler(this.buttonRead_Click);
            // 
            // buttonReadStart
            // 
            this.buttonReadStart.Enabled = false;
            this.buttonReadStart.Location = new System.Drawing.Point(96, 56);
            this.buttonReadStart.Name = "buttonReadStart";
            this.buttonReadStart.Size = new System.Drawing.Size(88, 23);
            this.buttonReadStart.TabIndex = 6;
            this.buttonReadStart.Text = "連続読取開始";
            this.buttonReadStart.Click += new System.EventHandler(this.buttonReadStart_Click);
            // 
            // buttonReadStop
            // 
            this.buttonReadStop.Enabled = false;
            this.buttonReadStop.Location = new System.Drawing.Point(192, 56);
            this.buttonReadStop.Name = "buttonReadStop";
            this.buttonReadStop.Size = new System.Drawing.Size(88, 23);
            this.buttonReadStop.TabIndex = 7;
            this.buttonReadStop.Text = "連続読取停止";
            this.buttonReadStop.Click += new System.EventHandler(this.buttonReadStop_Click);
            // 
            // tabControl
            // 
            this.tabControl.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                     this.tabPageOption,
                                                                                     this.tabPageDebug});
            this.tabControl.Location = new System.Drawing.Point(0, 144);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(312, 160);
            this.tabControl.TabIndex = 8;
            // 
            // tabPageOption
            // 
            this.tabPageOption.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                         this.labelInterval,
                                                                                         this.numericUpDownInterval,
                                                                                         this.groupBoxSave});
            this.tabPageOption.Location = new System.Drawing.Point(4, 21);
            this.tabPageOption.Name = "tabPageOption";
            this.tabPageOption.Size = new System.Drawing.Size(304, 135);
            this.tabPageOption.TabIndex = 1;
            this.tabPageOption.Text = "設定";
            // 
            // groupBoxSave
            // 
            this.groupBoxSave.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                        this.textBoxSave,
                                                                                        this.buttonSaveDialog,
                                                                                        this.checkBoxSave,
                                                                                        this.checkBoxLock});
            this.groupBoxSave.Location = new System.Drawing.Point(0, 32);
            this.groupBoxSave.Name = "groupBoxSave";
            this.groupBoxSave.Size = new System.Drawing.Size(296, 88);
            this.groupBoxSave.TabIndex = 17;
            this.groupBoxSave.TabStop = false;
            this.groupBoxSave.Text = "IDの保存";
            // 
            // textBoxSave
            // 
            this.textBoxSave.Location = new System.Drawing.Point(32, 40);
            this.textBoxSave.Name = "textBoxSave";
            this.textBoxSave.Size = new System.Drawing.Size(200, 19);
            this.textBoxSave.TabIndex = 13;
            this.textBoxSave.Text = "";
            this.textBoxSave.Leave += new System.EventHandler(this.textBoxSave_Leave);
            // 
            // buttonSaveDialog
            // 
            this.buttonSaveDialog.Location = new System.Drawing.Point(248, 40);
            this.buttonSaveDialog.Name = "buttonSaveDialog";
            this.buttonSaveDialog.Size = new System.Drawing.Size(40, 24);
            this.buttonSaveDialog.TabIndex = 15;
            this.buttonSaveDialog.Text = "参照";
            this.buttonSaveDialog.Click += new System.EventHandler(this.buttonSaveDialog_Click);
            // 
            // checkBoxSave
            // 
            this.checkBoxSave.Checked = true;
            this.checkBoxSave.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSave.Location = new System.Drawing.Point(8, 16);
            this.checkBoxSave.Name = "checkBoxSave";
            this.checkBoxSave.Size = new System.Drawing.Size(160, 24);
            this.checkBoxSave.TabIndex = 12;
            this.checkBoxSave.Text = "IDをファイルに保存する";
            this.checkBoxSave.CheckedChanged += new System.EventHandler(this.checkBoxSave_CheckedChanged);
            // 
            // checkBoxLock
            // 
            this.checkBoxLock.Checked = true;
            this.checkBoxLock.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxLock.Location = new System.Drawing.Point(32, 64);
            this.checkBoxLock.Name = "checkBoxLock";
            this.checkBoxLock.Size = new System.Drawing.Size(160, 16);
            this.checkBoxLock.TabIndex = 16;
            this.checkBoxLock.Text = "書込み時ファイルをロックする";
            this.checkBoxLock.CheckedChanged += new System.EventHandler(this.checkBoxLock_CheckedChanged);
            // 
            // tabPageDebug
            // 
            this.tabPageDebug.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                       this.checkBoxMessage,
                                                                                       this.textBoxMessage});
            this.tabPageDebug.Location = new System.Drawing.Point(4, 21);
            this.tabPageDebug.Name = "tabPageDebug";
            this.tabPageDebug.Size = new System.Drawing.Size(296, 127);
            this.tabPageDebug.TabIndex = 2;
            this.tabPageDebug.Text = "デバッグ";
            // 
            // checkBoxMessage
            // 
            this.checkBoxMessage.Checked = true;
            this.checkBoxMessage.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxMessage.Location = new System.Drawing.Point(24, 8);
            this.checkBoxMessage.Name = "checkBoxMessage";
            this.checkBoxMessage.Size = new System.Drawing.Size(136, 24);
            this.checkBoxMessage.TabIndex = 3;
            this.checkBoxMessage.Text = "メッセージを表示する";
            this.checkBoxMessage.CheckedChanged += new System.EventHandler(this.checkBoxMessage_CheckedChanged);
            // 
            // textBoxMessage
            // 
            this.textBoxMessage.Location = new System.Drawing.Point(8, 32);
            this.textBoxMessage.Multiline = true;
            this.textBoxMessage.Name = "textBoxMessage";
            this.textBoxMessage.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxMessage.Size = new System.Drawing.Size(280, 88);
            this.textBoxMessage.TabIndex = 2;
            this.textBoxMessage.Text = "";
            // 
            // statusBar
            // 
            this.statusBar.Location = new System.Drawing.Point(0, 298);
            this.statusBar.Name = "statusBar";
            this.statusBar.SizingGrip = false;
            this.statusBar.Size = new System.Drawing.Size(306, 22);
            this.statusBar.TabIndex = 14;
            // 
            // groupBoxCommand
            // 
            this.groupBoxCommand.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                          this.buttonOpen,
                                                                                          this.buttonClose,
                                                                                          this.buttonRead,
                                                                                          this.buttonReadStart,
                                                                                          this.buttonReadStop,
                                                                                          this.buttonInit});
            this.groupBoxCommand.Location = new System.Drawing.Point(8, 0);
            this.groupBoxCommand.Name = "groupBoxCommand";
            this.groupBoxCommand.Size = new System.Drawing.Size(296, 96);
            this.groupBoxCommand.TabIndex = 1;
            this.groupBoxCommand.TabStop = false;
            this.groupBoxCommand.Text = "コマンド";
            // 
            // labelInterval
            // 
            this.labelInterval.Location = new System.Drawing.Point(8, 8);
            this.labelInterval.Name = "labelInterval";
            this.labelInterval.Size = new System.Drawing.Size(128, 16);
            this.labelInterval.TabIndex = 18;
            this.labelInterval.Text = "読取/保存間隔(msec):";
            // 
            // numericUpDownInterval
            // 
            this.numericUpDownInterval.Location = new System.Drawing.Point(144, 8);
            this.numericUpDownInterval.Maximum = new System.Decimal(new int[] {
                                                                                  100000,
                                                                                  0,
                                                                                  0,
                                                                                  0});
            this.numericUpDownInterval.Minimum = new System.Decimal(new int[] {
                                                                                  500,
                                                                                  0,
                                                                                  0,
                                                                                  0});
            this.numericUpDownInterval.Name = "numericUpDownInterval";
            this.numericUpDownInterval.Size = new System.Drawing.Size(64, 19);
            this.numericUpDownInterval.TabIndex = 19;
            this.numericUpDownInterval.Value = new System.Decimal(new int[] {
                                                                                500,
                                                                                0,
                                                                                0,
                                                                                0});
            this.numericUpDownInterval.ValueChanged += new System.EventHandler(this.numericUpDownInterval_ValueChanged);
            // 
            // textBoxId
            // 
            this.textBoxId.Location = new System.Drawing.Point(64, 16);
            this.textBoxId.Name = "textBoxId";
            this.textBoxId.Size = new System.Drawing.Size(128, 19);
            this.textBoxId.TabIndex = 15;
            this.textBoxId.Text = "";
            // 
            // groupBoxId
            // 
            this.groupBoxId.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                     this.textBoxId});
            this.groupBoxId.Location = new System.Drawing.Point(8, 96);
            this.groupBoxId.Name = "groupBoxId";
            this.groupBoxId.Size = new System.Drawing.Size(296, 48);
            this.groupBoxId.TabIndex = 17;
            this.groupBoxId.TabStop = false;
            this.groupBoxId.Text = "カードID";
            // 
            // MainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
            this.ClientSize = new System.Drawing.Size(306, 320);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.groupBoxId,
                                                                          this.groupBoxCommand,
                                                                          this.statusBar,
                                                                          this.tabControl});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "FelicaToFile";
            this.tabControl.ResumeLayout(false);
            this.tabPageOption.ResumeLayout(false);
            this.groupBoxSave.ResumeLayout(false);
            this.tabPageDebug.ResumeLayout(false);
            this.groupBoxCommand.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownInterval)).EndInit();
            this.groupBoxId.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        #region パブリック関数定義
        /// <summary>
        /// メッセージ出力有無
        /// </summary>
        public bool MessageEnabled
        {
            // Reflects the debug checkbox; it is set by that box's change handler and by
            // LoadSettings.
            get {
                return messageEnabled;
            }
        }

        /// <summary>
        /// ステータスバーにメッセージを設定する
        /// </summary>
        /// <param name="message">設定するメッセージ</param>
        public void SetStatusBar(string message)
        {
            // The text goes through the shared field because the EventHandler delegate carries no
            // message; Invoke runs the handler on the UI thread and waits for it, so the field is
            // read before this call returns.
            statusMessage = message;
            statusBar.Invoke(new EventHandler(StatusBarMessageUpdate));
        }

        /// <summary>
        /// メッセージを追加する
        /// </summary>
        /// <param name="message">表示するメッセージ</param>
        public void SetMessage(string message)
        {
            this.message = message;
            // Like SetStatusBar, it can be called from the worker thread; the handler prepends the
            // text to the box.
            textBoxMessage.Invoke(new EventHandler(TextBoxMessageUpdate));
        }

        /// <summary>
        /// IDを設定する
        /// </summary>
        /// <param name="id">ID</param>
        public void SetCurrentId(long id)
        {
            currentId = id;
            // Called by DealId on the worker thread and by buttonOpen_Click on the UI thread;
            // Invoke works from both.
            textBoxId.Invoke(new EventHandler(TextBoxIdUpdate));
        }

        /// <summary>
        /// IDを取得する
        /// </summary>
        public long GetCurrentId()
        {
            // Returns the value last stored by SetCurrentId; 0 means no card.
            return currentId;
        }
        #endregion

        #region プライベート関数定義
        /// <summary>
        /// マルチスレッド対応のステータスバーメッセージ
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void StatusBarMessageUpdate(object sender, EventArgs e)
        {
            // Runs on the UI thread through Invoke; the Update call repaints at once, so the text
            // shows even while the UI thread stays busy.
            lock (this) {
                statusBar.Text = statusMessage;
            }
            statusBar.Update();
        }

        /// <summary>
        /// マルチスレッド対応のメッセージを表示する
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void TextBoxMessageUpdate(object sender, EventArgs e)
        {
            lock (this) {
                // The newest message goes on top: with "A" shown and message "B", the box becomes
                // "B", a line break, then "A".
                textBoxMessage.Text = message + "\r\n" + textBoxMessage.Text;
            }
            textBoxMessage.Update();
        }

        /// <summary>
        /// マルチスレッド対応のカードIDを設定する
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void TextBoxIdUpdate(object sender, EventArgs e)
        {
            lock (this) {
                // 0 stands for no card, so the box shows "No Card" instead of the number.
                if (currentId == 0) {
                    textBoxId.Text = "No Card";
                } else {
                    textBoxId.Text = currentId.ToString();
                }
            }
            textBoxId.Update();
        }

        /// <summary>
        /// フォームのコンポーネント状態を変更する
        /// </summary>
        private void ChangeComponentState(Modes m)
        {
            // The mode is stored first; buttonOpen_Click reads it to decide whether to initialise
            // before connecting.
            mode = m;
            switch (mode) {
                // None and Init enable the same controls; they differ only in that
                // buttonOpen_Click initialises the library when the mode is None.
                case Modes.None:
                    buttonClose.Enabled = false;
                    buttonOpen.Enabled = true;
                    buttonRead.Enabled = false;
                    buttonReadStart.Enabled = false;
                    buttonReadStop.Enabled = false;
                    buttonInit.Enabled = true;

                    groupBoxSave.Enabled = true;
                    break;
                    
                case Modes.Init:
                    buttonClose.Enabled = false;
                    buttonOpen.Enabled = true;
                    buttonRead.Enabled = false;
                    buttonReadStart.Enabled = false;
                    buttonReadStop.Enabled = false;
                    buttonInit.Enabled = true;

                    groupBoxSave.Enabled = true;
                    break;

                // Reader connected: single read and continuous start are allowed, connect is not.
                case Modes.Open:
                    buttonClose.Enabled = true;
                    buttonOpen.Enabled = false;
                    buttonRead.Enabled = true;
                    buttonReadStart.Enabled = true;
                    buttonReadStop.Enabled = false;
                    buttonInit.Enabled = true;

                    groupBoxSave.Enabled = true;
                    break;

                // While the worker runs, closing is blocked and the save group is disabled, so the
                // file name and flags cannot be edited while SaveIdFile uses them; reset stays
                // enabled because InitFelica stops the worker itself.
                case Modes.Read:
                    buttonClose.Enabled = false;
                    buttonOpen.Enabled = false;
                    buttonRead.Enabled = true;
                    buttonReadStart.Enabled = false;
                    buttonReadStop.Enabled = true;
                    buttonInit.Enabled = true;

                    groupBoxSave.Enabled = false;
                    break;
            };
        }
        #endregion

        #region イベント関数定義
        /// <summary>
        /// リセットボタン押下時の処理
        /// フェリカを初期化する
        /// 初期化した場合、モードはInitになる
        /// </summary>
        private void InitFelica()
        {
            // Drops to None first, so if any step below fails the form is left in None and the
            // next connect initialises again.
            ChangeComponentState(Modes.None);

            // Stops the worker, closes the reader and releases the library before initialising
            // again, so reset works from any mode.
            StopThread();
            felica.CloseReaderWriter();
            felica.DisposeLibrary();

            // ライブラリの初期化
            if (felica.InitLibrary() == false) {
                return;
            }
            // ライブラリのバージョンを取得
            if (felica.GetLibraryVersion() == false) {
                return;
            }
            // ライブラリの著作権情報取得 
            if (felica.GetCopyrightInfo() == false) {
                return;
            }

            // Reached only when all three library calls succeed.
            ChangeComponentState(Modes.Init);
        }

        /// <summary>
        /// リセットボタン押下時の処置
        /// </summary>
        private void buttonInit_Click(object sender, System.EventArgs e)
        {
            InitFelica();
        }

        /// <summary>
        /// 接続ボタン押下時の処置
        /// 必要があればInitしてから、リーダー/ライターを接続する
        /// </summary>
        private void buttonOpen_Click(object sender, System.EventArgs e)
        {
            // 初期化されていない場合は初期化する
            if (mode == Modes.None) {
                // The library is initialised only when nothing has been done yet, and the ID box
                // is reset to show "No Card".
                InitFelica();
                SetCurrentId(0);
            }

            // リーダライターを開く
            if (felica.OpenReaderWriterAuto() == false) {
                // On failure the mode is left as it was, so connect stays enabled for another try.
                return;
            }
            // ファームウェアのバージョンを取得
            if (felica.CheckFirmwareVersion() == false) {
                return;
            }

            ChangeComponentState(Modes.Open);
        }

        /// <summary>
        /// 切断ボタン押下時の処置
        /// 連続読取を停止して、リーダー/ライターを閉じる
        /// </summary>
        private void buttonClose_Click(object sender, System.EventArgs e)
        {
            // The worker is stopped first so that no poll runs while the reader closes; the
            // library stays loaded, so the mode returns to Init rather than None.
            StopThread();
            felica.CloseReaderWriter();

            ChangeComponentState(Modes.Init);
        }

        /// <summary>
        /// 一回読取り押下時の処置
        /// </summary>
        private void buttonRead_Click(object sender, System.EventArgs e)
        {
            // Polls once on the UI thread; the result is not passed to DealId, so neither the file
            // nor the ID box changes here.
            felica.Polling();
        }

        /// <summary>
        /// 連続読取開始押下時の処置
        /// </summary>
        private void buttonReadStart_Click(object sender, System.EventArgs e)
        {
            // StartThread does nothing if a worker reference already exists.
            StartThread();

            ChangeComponentState(Modes.Read);
        }

        /// <summary>
        /// 連続読取停止押下時の処置
        /// </summary>
        private void buttonReadStop_Click(object sender, System.EventArgs e)
        {
            StopThread();
            // The reader is still connected, so the form returns to Open.
            ChangeComponentState(Modes.Open);
        }

        /// <summary>
        /// 保存ファイル名を参照押下時の処置
        /// </summary>
        private void buttonSaveDialog_Click(object sender, System.EventArgs e)
        {
            // ダイアログを開いて、ファイル名を保存し、テキストボックスの表示を設定する
            SaveFileDialog dlg = new SaveFileDialog();
            // The dialog opens in the folder of the current ID file, when a name is set.
            if (idFileName.Trim() != "") {
                dlg.InitialDirectory = Path.GetDirectoryName(idFileName);
            }
            // On Cancel the name stays unchanged; on OK the field and the box are set together,
            // because the box's Leave handler copies the box text back into idFileName.
            if (dlg.ShowDialog(this) == DialogResult.OK) {
                idFileName = dlg.FileName;
                textBoxSave.Text = idFileName;
            }
        }

        /// <summary>
        /// 保存するチェックボックス変更時の処置
        /// </summary>
        private void checkBoxSave_CheckedChanged(object sender, System.EventArgs e)
        {
            // A false value makes SaveIdFile skip writing, and the related controls are disabled
            // to match.
            saveEnabled = checkBoxSave.Checked;

            // ファイル名を入力不可に変更、チェックボックスを有効化
            if (saveEnabled) {
                checkBoxLock.Enabled = true;
                textBoxSave.Enabled = true;
                buttonSaveDialog.Enabled = true;
            } else {
                checkBoxLock.Enabled = false;
                textBoxSave.Enabled = false;
                buttonSaveDialog.Enabled = false;
            }
        }

        /// <summary>
        /// 情報表示チェックボックス変更時の処置
        /// </summary>
        private void checkBoxMessage_CheckedChanged(object sender, System.EventArgs e)
        {
            messageEnabled = checkBoxMessage.Checked;
        }

        /// <summary>
        /// ファイルロックチェックボックス変更時の処置
        /// </summary>
        private void checkBoxLock_CheckedChanged(object sender, System.EventArgs e)
        {
            // Takes effect on the next SaveIdFile call.
            lockEnabled = checkBoxLock.Checked;
        }

        /// <summary>
        /// 保存ファイル名フォーカス判定時の処置
        /// </summary>
        private void textBoxSave_Leave(object sender, System.EventArgs e)
        {
            // The name is taken when focus leaves the box, not on each keystroke; an empty entry
            // is kept and later ends in SaveIdFile's ArgumentException handler.
            idFileName = textBoxSave.Text;
        }

        /// <summary>
        /// 読取間隔フォーカス判定時の処置
        /// </summary>
        private void numericUpDownInterval_Leave(object sender, System.EventArgs e)
        {
            rxIntervalTime = int.Parse(numericUpDownInterval.Text);
        }

        /// <summary>
        /// 読取間隔が変更された時の処置
        /// </summary>
        private void numericUpDownInterval_ValueChanged(object sender, System.EventArgs e)
        {
            // The control's range of 500 to 100000 keeps the cast within int and the sleep at 500
            // ms or more.
            rxIntervalTime = (int)numericUpDownInterval.Value;
        }
        #endregion

        #region 設定保存・取得関数
        /// <summary>
        /// 設定の保存
        /// </summary>
        private void SaveSettings()
        {
            StreamWriter writer = null;
            try {
                // false overwrites the settings file each time rather than appending to it.
                writer = new StreamWriter(settingFileName, false);
                // The header starts with '#', so LoadSettings skips it.
                writer.WriteLine("#Setting: IntervalTime, MessageEnabled, IdFileName, SaveEnabled, LockEnabled");
                // The field order must match what LoadSettings reads (0 interval, 1 message, then
                // the file name, which may hold commas, and the last two save, lock). Booleans are
                // written as True/False, which bool.Parse reads back.
                writer.WriteLine(String.Format("{0},{1},{2},{3},{4}", rxIntervalTime, messageEnabled, idFileName, saveEnabled, lockEnabled));

            } catch (IOException ex) {
                Util.PrintMessage(ex.ToString());

            // 書き込めないフォルダでも、終了処理は続ける
            } catch (UnauthorizedAccessException ex) {
                // Errors are only reported, so Dispose goes on to stop the worker and close the
                // reader.
                Util.PrintMessage(ex.ToString());

            } finally {
                if (writer != null) {
                    writer.Close();
                    writer = null;
                }
            }
        }

        /// <summary>
        /// 設定の取得
        /// </summary>
        private void LoadSettings()
        {
            StreamReader reader = null;
            try {
                // 設定ファイルが存在しなければ何もしない
                if (File.Exists(settingFileName) == false) {
                    // Without a file, the field initialisers remain the settings.
                    return;
                }

                reader = new StreamReader(settingFileName);

                // 1行ずつ読み込んで、デフォルト設定忘れを防ぐ
                while (true) {
                    string line = reader.ReadLine();
                    // 最終行で終了
                    if (line == null) {
                        break;
                    }
                    // コメントは読み込まない
                    if (line.StartsWith("#")) {
                        continue;
                    }
                    string[] items = line.Split(",".ToCharArray());
                    // A line with fewer than five fields is skipped, and the next line is tried.
                    if (items.Length < 5) {
                        continue;
                    }
                    // Only the first valid line is used; the break below stops reading after it.
                    rxIntervalTime  = int.Parse(items[0]);
                    messageEnabled = bool.Parse(items[1]);
                    // ファイル名のカンマで項目が増えても、保存とロックは最後の二つ
                    idFileName = String.Join(",", items, 2, items.Length - 4);
                    saveEnabled = bool.Parse(items[items.Length - 2]);
                    lockEnabled = bool.Parse(items[items.Length - 1]);
                    break;
                }
            } catch (IOException ex) {
                Util.PrintMessage(ex.ToString());

            } finally {
                if (reader != null) {
                    reader.Close();
                    reader = null;
                }
            }
        }
        #endregion

        /// <summary>
        /// アプリケーションのメインポイント
        /// </summary>
		[STAThread]
        static void Main() {
            // Runs the message loop on the STA thread WinForms and SaveFileDialog need; closing
            // the form disposes it, which saves settings and releases the reader through Dispose.
            Application.Run(new MainForm());
        }
    }
}
