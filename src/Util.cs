namespace FelicaTest
{
    /// <summary>
    /// ユーティリティ
    /// フォームとFelicaオブジェクトを保持し、どのスレッドからもメッセージを出せるようにする
    /// </summary>
    public class Util
    {
        // 変数
        public static MainForm form = null;     // メインフォーム (MainFormのコンストラクタで設定)
        public static Felica felica = null;     // Felicaオブジェクト (MainFormのコンストラクタで設定)

        /// <summary>
        /// メッセージを出力する
        /// </summary>
        /// <param name="message">表示するメッセージ</param>
        public static void PrintMessage(string message)
        {
            PrintMessage(false, message);
        }

        /// <summary>
        /// メッセージを出力する
        ///     ステータスバー指定時はステータスバーにも表示する
        ///     デバッグタブへはメッセージ表示有効時のみ出力する
        /// </summary>
        /// <param name="statusBar">ステータスバーに表示するか</param>
        /// <param name="message">表示するメッセージ</param>
        public static void PrintMessage(bool statusBar, string message)
        {
            // フォーム設定前 (設定値取得中) は何もしない
            if (form == null) {
                return;
            }
            if (statusBar) {
                form.SetStatusBar(message);
            }
            if (form.MessageEnabled) {
                form.SetMessage(message);
            }
        }
    }
}
