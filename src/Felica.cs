/*
 * Wraps the native felica.dll reader/writer functions for the main form. Most wrappers call one
 * export and, when it returns false, send a message to the status bar through Util.PrintMessage
 * and return false. The two close calls ignore the result and print nothing. The text getters
 * share ShowText, which gives the export a fixed 256-character buffer. Polling builds one
 * unmanaged block that holds the system code, IDm and PMm, passes pointers into it to the library,
 * and turns the eight IDm bytes into a long that it also writes to the form's status bar.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FelicaTest
{
    /// <summary>
    /// Felicaクラス
    /// リーダ/ライターのライブラリ(felica.dll)を呼び出す
    /// 失敗時はメッセージを出力してfalseを返す
    /// </summary>
    public class Felica
    {
        // 文字列取得用のバッファサイズ
        private const int TextSize = 256;
        // IDmのバイト数
        private const int IdmSize = 8;

        // 変数
        private MainForm form;                          // メインフォーム

        #region felica.dll
        // 文字列を取得する関数
        private delegate bool TextFunction(StringBuilder text, int size);

        // ポーリング条件
        [StructLayout(LayoutKind.Sequential)]
        private struct structure_polling {
            /// <summary>
            /// Polling points this at the start of its shared buffer, where the two-byte system
            /// code has already been written.
            /// </summary>
            public IntPtr system_code;                  // システムコード(2バイト)
            public byte time_slot;                      // タイムスロット
        }

        // カード情報
        [StructLayout(LayoutKind.Sequential)]
        private struct structure_card_information {
            /// <summary>
            /// Both pointers refer to memory owned by the caller, so eight bytes must be available
            /// at each before the polling call.
            /// </summary>
            public IntPtr card_idm;                     // IDm(8バイト)
            public IntPtr card_pmm;                     // PMm(8バイト)
        }

        [DllImport("felica.dll")]
        private static extern bool initialize_library();
        [DllImport("felica.dll")]
        private static extern bool dispose_library();
        [DllImport("felica.dll")]
        private static extern bool get_library_version(StringBuilder version, int size);
        [DllImport("felica.dll")]
        private static extern bool get_copyright_info(StringBuilder info, int size);
        [DllImport("felica.dll")]
        private static extern bool open_reader_writer_auto();
        [DllImport("felica.dll")]
        private static extern bool close_reader_writer();
        [DllImport("felica.dll")]
        private static extern bool get_firmware_version(StringBuilder version, int size);
        /// <summary>
        /// Polling treats a zero number_of_cards as no card and reads the IDm only through the
        /// pointer in card_information.
        /// </summary>
        [DllImport("felica.dll")]
        private static extern bool polling_and_get_card_information(
            ref structure_polling polling, out byte number_of_cards, ref structure_card_information card_information);
        #endregion

        /// <summary>
        /// 構築処理
        /// </summary>
        /// <param name="form">ステータスバーを表示するフォーム</param>
        public Felica(MainForm form)
        {
            this.form = form;
        }

        /// <summary>
        /// ライブラリを初期化する
        /// </summary>
        public bool InitLibrary()
        {
            if (initialize_library() == false) {
                Util.PrintMessage(true, "ライブラリの初期化に失敗しました");
                return false;
            }
            return true;
        }

        /// <summary>
        /// ライブラリを終了する
        /// 初期化されていなくても呼ばれるので、何も出力しない
        /// </summary>
        public void DisposeLibrary()
        {
            dispose_library();
        }

        /// <summary>
        /// ライブラリのバージョンを取得して表示する
        /// </summary>
        public bool GetLibraryVersion()
        {
            return ShowText(get_library_version, "Library Version: ", "ライブラリのバージョン取得に失敗しました");
        }

        /// <summary>
        /// ライブラリの著作権情報を取得して表示する
        /// </summary>
        public bool GetCopyrightInfo()
        {
            return ShowText(get_copyright_info, "", "著作権情報の取得に失敗しました");
        }

        /// <summary>
        /// 最初に見つかったリーダ/ライターを開く
        /// </summary>
        public bool OpenReaderWriterAuto()
        {
            if (open_reader_writer_auto() == false) {
                Util.PrintMessage(true, "リーダ/ライターが見つかりません");
                return false;
            }
            return true;
        }

        /// <summary>
        /// リーダ/ライターのファームウェアのバージョンを取得して表示する
        /// </summary>
        public bool CheckFirmwareVersion()
        {
            return ShowText(get_firmware_version, "Firmware Version: ", "ファームウェアのバージョン取得に失敗しました");
        }

        /// <summary>
        /// リーダ/ライターを閉じる
        /// 開いていなくても呼ばれるので、何も出力しない
        /// </summary>
        public void CloseReaderWriter()
        {
            close_reader_writer();
        }

        /// <summary>
        /// 一回ポーリングする
        /// 結果はステータスバーに表示する
        /// </summary>
        /// <returns>IDm(先頭バイトが上位)、カードなしは-1、失敗は0</returns>
        public long Polling()
        {
            // Stays 0 unless a card is read, so the return values 0 (failure) and -1 (no card)
            // separate the outcomes.
            long id = 0;
            // システムコード(0,1)、IDm(2-9)、PMm(10-17)を一つの領域に置く
            IntPtr buffer = Marshal.AllocHGlobal(2 + IdmSize * 2);
            // The finally block frees the buffer on every exit, including the early returns for
            // failure and no card.
            try {
                // 全システムコード(FFFF)を対象にする
                Marshal.WriteInt16(buffer, -1);
                structure_polling polling = new structure_polling();
                polling.system_code = buffer;
                polling.time_slot = 0;
                structure_card_information info = new structure_card_information();
                info.card_idm = buffer + 2;
                info.card_pmm = buffer + 2 + IdmSize;
                byte count;

                // count is only meaningful after a successful call, so the failure check comes
                // first.
                if (polling_and_get_card_information(ref polling, out count, ref info) == false) {
                    Util.PrintMessage(true, "ポーリングに失敗しました");
                    return 0;
                }
                // カードなし
                if (count == 0) {
                    form.SetStatusBar("No Card");
                    return -1;
                }
                // The IDm is assembled big-endian: bytes 01 23 45 67 89 AB CD EF shift in one per
                // step to give 0x0123456789ABCDEF.
                for (int i = 0; i < IdmSize; i++) {
                    id = (id << 8) | Marshal.ReadByte(info.card_idm, i);
                }
            } finally {
                Marshal.FreeHGlobal(buffer);
            }
            // Reached only after a card was read. X16 keeps leading zeros, so 0x0011223344556677
            // shows as 0011223344556677.
            form.SetStatusBar("IDm: " + id.ToString("X16"));
            return id;
        }

        /// <summary>
        /// ライブラリから文字列を取得して表示する
        /// </summary>
        /// <param name="function">文字列を取得する関数</param>
        /// <param name="label">表示時に前に付ける文字列</param>
        /// <param name="error">失敗時のメッセージ</param>
        private bool ShowText(TextFunction function, string label, string error)
        {
            // Capacity and the size argument both come from TextSize, so the export is told the
            // same 256-character limit the buffer holds.
            StringBuilder text = new StringBuilder(TextSize);
            if (function(text, TextSize) == false) {
                Util.PrintMessage(true, error);
                return false;
            }
            // Printed without the statusBar flag, so it reaches only the message area, and only
            // while messages are enabled on the form.
            Util.PrintMessage(label + text);
            return true;
        }
    }
}
