/*
 * Drives MainForm through its buttons and controls in xUnit facts. The FELICA_READER variable
 * names a card file whose text is the IDm on the reader. Deleting that file gives the no-card
 * case, and clearing the variable gives reader-not-found. Each test instance gets its own temp
 * folder and starts and ends with no setting.txt beside the executable, so saved settings do not
 * carry over between tests. Start mirrors program start, Click and WaitFor pump Windows messages
 * so handlers and continuous-read updates reach the controls, and Buttons encodes the five button
 * states as a 0/1 string.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FelicaTest.Tests
{
    /// <summary>
    /// MainFormをボタンで操作するテスト
    /// リーダ/ライターはstubs/felica.c(FELICA_READERのファイルにカードのIDmを書く)
    /// </summary>
    public class MainFormTests : IDisposable
    {
        private const string CardA = "0123456789ABCDEF";
        private const string CardB = "0011223344556677";

        /// <summary>
        /// A new GUID per instance keeps runs from sharing card and id files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "felicatest-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The form reads and saves setting.txt next to the executable, so the tests delete it
        /// before and after each case.
        /// </summary>
        private readonly string settingFile = Path.Combine(Application.StartupPath, "setting.txt");
        private readonly string cardFile;
        private MainForm form;

        public MainFormTests()
        {
            Directory.CreateDirectory(dir);
            cardFile = Path.Combine(dir, "card.txt");
            // Process-wide, so it must be set before the form opens the reader;
            // ConnectAndDisconnect clears it to reach the reader-not-found path.
            Environment.SetEnvironmentVariable("FELICA_READER", cardFile);
            File.Delete(settingFile);
        }

        public void Dispose()
        {
            if (form != null && !form.IsDisposed) {
                form.Close();
            }
            File.Delete(settingFile);
            Directory.Delete(dir, true);
        }

        // setting.txt(nullなら無し)を置いてからMainのようにフォームを作り、表示する
        private void Start(string settings)
        {
            if (settings != null) {
                // The leading comment line must be skipped by the loader. The fields are, in
                // order: interval, message flag, id file, save flag, lock flag.
                File.WriteAllText(settingFile, "#comment\n" + settings + "\n");
            }
            form = new MainForm();
            form.Show();
            // Processes messages left pending by Show before any control is inspected.
            Application.DoEvents();
        }

        private T Find<T>(string name) where T : Control
        {
            // Searches nested containers too; an unknown name throws at the [0] index instead of
            // returning null.
            return (T)form.Controls.Find(name, true)[0];
        }

        private void Click(string name)
        {
            Find<Button>(name).PerformClick();
            Application.DoEvents();
        }

        private void Card(string idm)
        {
            File.WriteAllText(cardFile, idm);
        }

        // 連続読取スレッドのためにメッセージを回しながら待つ
        private void WaitFor(Func<bool> condition, string what)
        {
            DateTime limit = DateTime.Now.AddSeconds(10);
            while (!condition()) {
                // Fails after 10 seconds instead of hanging; DoEvents lets queued form messages
                // run between checks.
                Assert.True(DateTime.Now < limit, "timed out: " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private string ReadFile(string path)
        {
            try {
                // Returns null while the file is missing or cannot be opened, for example
                // mid-write, so WaitFor conditions keep waiting.
                return File.ReadAllText(path);
            } catch (IOException) {
                return null;
            }
        }

        // ボタンの状態: 接続, 切断, 一回読取, 連続読取開始, 連続読取停止
        private string Buttons()
        {
            string s = "";
            foreach (string name in new[] { "buttonOpen", "buttonClose", "buttonRead", "buttonReadStart", "buttonReadStop" }) {
                // For example, 01110 means Close, Read once and Start are enabled, while Open and
                // Stop are disabled.
                s += Find<Button>(name).Enabled ? "1" : "0";
            }
            return s;
        }

        [Fact]
        public void StartLoadsSettingTxtIntoControls()
        {
            // ファイル名にカンマがあっても項目はずれない
            string idFile = Path.Combine(dir, "a,b", "id.txt");
            // The path contains a comma, yet each of the five values must still land in its own
            // control.
            Start("1500,False," + idFile + ",False,False");

            Assert.Equal(1500, Find<NumericUpDown>("numericUpDownInterval").Value);
            Assert.False(Find<CheckBox>("checkBoxMessage").Checked);
            Assert.Equal(idFile, Find<TextBox>("textBoxSave").Text);
            Assert.False(Find<CheckBox>("checkBoxSave").Checked);
            Assert.False(Find<CheckBox>("checkBoxLock").Checked);
            // 保存しない設定ではロックとファイル名は入力不可
            Assert.False(Find<CheckBox>("checkBoxLock").Enabled);
            Assert.False(Find<TextBox>("textBoxSave").Enabled);
            // Only Open is enabled before a reader is connected.
            Assert.Equal("10000", Buttons());
        }

        [Fact]
        public void CloseSavesSettingsThatNextStartReads()
        {
            Start(null);
            Find<NumericUpDown>("numericUpDownInterval").Value = 2000;
            Find<CheckBox>("checkBoxMessage").Checked = false;
            Find<CheckBox>("checkBoxLock").Checked = false;
            form.Close();

            string[] lines = File.ReadAllLines(settingFile);
            Assert.StartsWith("#", lines[0]);
            // The id file beside the executable and saving on are defaults the test left alone;
            // the final False is the lock box unchecked above.
            Assert.Equal("2000,False," + Application.StartupPath + "\\id.txt,True,False", lines[1]);

            Start(null);
            Assert.Equal(2000, Find<NumericUpDown>("numericUpDownInterval").Value);
            Assert.False(Find<CheckBox>("checkBoxLock").Checked);

            // 設定ファイルが書き込めなくても、連続読取を止めて閉じる
            form.Close();
            File.Delete(settingFile);
            // A folder at the setting path makes the save fail; the form must still stop
            // continuous reading and dispose.
            Directory.CreateDirectory(settingFile);
            try {
                Start(null);
                Click("buttonOpen");
                Click("buttonReadStart");
                form.Close();
                Assert.True(form.IsDisposed);
            } finally {
                Directory.Delete(settingFile);
            }
        }

        [Fact]
        public void ResetShowsLibraryInfoOnlyWhileMessagesAreOn()
        {
            Start("500,False," + Path.Combine(dir, "id.txt") + ",True,True");
            TextBox messages = Find<TextBox>("textBoxMessage");

            Click("buttonInit");
            // Initializing with messages off leaves the message box empty.
            Assert.Equal("10000", Buttons());
            Assert.Equal("", messages.Text);

            Find<CheckBox>("checkBoxMessage").Checked = true;
            Click("buttonInit");
            // 新しいメッセージが上: バージョンの後に著作権情報が出る
            Assert.True(messages.Text.IndexOf("Library Version: ") > 0, messages.Text);
        }

        [Fact]
        public void ConnectAndDisconnect()
        {
            Start(null);

            Click("buttonOpen");
            // After Open, the Close, Read once and Start buttons are enabled; no card file was
            // written, so the id box already shows No Card.
            Assert.Equal("01110", Buttons());
            Assert.Equal("No Card", Find<TextBox>("textBoxId").Text);
            Assert.Contains("Firmware Version: ", Find<TextBox>("textBoxMessage").Text);

            Click("buttonClose");
            Assert.Equal("10000", Buttons());

            // リーダ/ライターなし: 報告してボタンはそのまま
            Environment.SetEnvironmentVariable("FELICA_READER", null);
            // With the variable cleared the open fails, the buttons stay as they were, and the
            // message shows in the status bar.
            Click("buttonOpen");
            Assert.Equal("10000", Buttons());
            Assert.Equal("リーダ/ライターが見つかりません", Find<StatusBar>("statusBar").Text);
        }

        [Fact]
        public void ReadOnceShowsIdmWithoutSaving()
        {
            string idFile = Path.Combine(dir, "id.txt");
            Start("500,True," + idFile + ",True,True");
            Card(CardA);

            Click("buttonOpen");
            Click("buttonRead");

            // A single read reports the IDm in hex on the status bar and writes no file, even
            // though saving is on.
            Assert.Equal("IDm: " + CardA, Find<StatusBar>("statusBar").Text);
            Assert.False(File.Exists(idFile));
        }

        [Fact]
        public void ContinuousReadFollowsTheCard()
        {
            // 保存先のフォルダはまだない
            string idFile = Path.Combine(dir, "sub", "id.txt");
            Start("500,True," + idFile + ",True,True");
            TextBox id = Find<TextBox>("textBoxId");
            Click("buttonOpen");
            Card(CardA);

            Click("buttonReadStart");
            // While reading, only Read once and Stop are enabled, and the save settings group is
            // locked.
            Assert.Equal("00101", Buttons());
            Assert.False(Find<GroupBox>("groupBoxSave").Enabled);
            // The id box and file hold the decimal form: 0x0123456789ABCDEF gives
            // 81985529216486895.
            string a = Convert.ToInt64(CardA, 16).ToString();
            // The sub folder does not exist yet, so it must be created for the id file to appear.
            WaitFor(() => id.Text == a && ReadFile(idFile) == a, "card A");

            Card(CardB);
            string b = Convert.ToInt64(CardB, 16).ToString();
            WaitFor(() => id.Text == b && ReadFile(idFile) == b, "card B");

            File.Delete(cardFile);
            // Removing the card file means no card: the box shows No Card and the file holds 0.
            WaitFor(() => id.Text == "No Card" && ReadFile(idFile) == "0", "no card");

            Click("buttonReadStop");
            Assert.Equal("01110", Buttons());
        }

        [Fact]
        public void ContinuousReadGoesOnWhenTheIdFileCannotBeWritten()
        {
            string a = Convert.ToInt64(CardA, 16).ToString();
            Card(CardA);
            // ファイル名だけならカレントフォルダに保存する
            string current = Environment.CurrentDirectory;
            // A bare id file name resolves against the current directory, so that is switched to
            // the temp folder and restored in finally.
            Environment.CurrentDirectory = dir;
            try {
                Start("500,True,id.txt,True,True");
                Click("buttonOpen");
                Click("buttonReadStart");
                WaitFor(() => ReadFile(Path.Combine(dir, "id.txt")) == a, "bare file name");
                form.Close();
            } finally {
                Environment.CurrentDirectory = current;
            }

            // 空のファイル名、書き込めない場所(フォルダ)でもIDは表示し続ける
            foreach (string idFile in new[] { "", dir }) {
                // An empty name and a folder path both fail to write, yet the decimal IDm must
                // still reach the id box.
                Start("500,True," + idFile + ",True,True");
                Click("buttonOpen");
                Click("buttonReadStart");
                WaitFor(() => Find<TextBox>("textBoxId").Text == a, "id file " + idFile);
                form.Close();
            }
        }

        [Fact]
        public void SaveDialogOpensWithAnEmptyFileName()
        {
            Start("500,True,,True,True");
            // 開いたダイアログを取り消す
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            // Tick runs on the UI thread while the click is still waiting; it closes the first
            // open form other than the main one and stops itself.
            timer.Interval = 200;
            timer.Tick += (sender, e) => {
                foreach (Form f in Application.OpenForms) {
                    if (f != form) {
                        timer.Stop();
                        f.Close();
                        break;
                    }
                }
            };
            timer.Start();
            // PerformClick returns only after the dialog has closed.
            Click("buttonSaveDialog");
            timer.Dispose();
            // Cancelling leaves the empty file name unchanged.
            Assert.Equal("", Find<TextBox>("textBoxSave").Text);
        }

        [Fact]
        public void SaveOffWritesNoFile()
        {
            string idFile = Path.Combine(dir, "sub", "id.txt");
            // Saving is off here while the lock stays on.
            Start("500,True," + idFile + ",False,True");
            Card(CardA);
            Click("buttonOpen");

            Click("buttonReadStart");
            string a = Convert.ToInt64(CardA, 16).ToString();
            WaitFor(() => Find<TextBox>("textBoxId").Text == a, "card A");

            // With saving off the missing folder is never created, so no id file was written
            // either.
            Assert.False(Directory.Exists(Path.GetDirectoryName(idFile)));
        }
    }
}
