/*
 * Connects a caller to a separate progress dialog over a local named pipe and drives it with
 * pipe-delimited text commands, one line per command. Initialize(pipeName) opens the pipe and the
 * shared static reader and writer. Each public progress method then builds command lines and
 * passes them to SendMessages, which writes them and blocks for a single reply line naming the
 * button state. That reply becomes a TaskMgrResult, and any reply other than OK also cancels the
 * shared CancelTokenSource. The parameterless Initialize instead makes every progress call return
 * OK at once without touching the pipe, and End sends the final result and closes the pipe.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO.Pipes;
using System.IO;

namespace RebroLinkBimRv
{
    /// <summary>
    /// RegisterSectionInfosメソッドの引数用クラス
    /// </summary>
    public class TaskMgrSectionInfo
    {
        /// <summary>
        /// 現在のセクションのメッセージ
        /// </summary>
        public string Message;

        /// <summary>
        /// 件数
        /// </summary>
        public string CountText;

        /// <summary>
        /// 進捗バーの比率(0～100)
        /// </summary>
        public int Ratio;

        /// <summary>
        /// 一時停止ボタンの使用可能フラグ
        /// </summary>
        public bool EnabledPause;

        /// <summary>
        /// 処理停止ボタンの使用可能フラグ
        /// </summary>
        public bool EnabledCancel;

        /// <summary>
        /// Fields are copied as given; Ratio is not clamped here, so keeping it within 0–100 is up
        /// to the caller.
        /// </summary>
        public TaskMgrSectionInfo(string message, string countText, int ratio, bool enabledPause, bool enabledCancel)
        {
            Message = message;
            CountText = countText;
            Ratio = ratio;
            EnabledPause = enabledPause;
            EnabledCancel = enabledCancel;
        }
    }

    /// <summary>
    /// 進捗ダイアログのプロセス間通信用クラス
    /// </summary>
    public class TaskMgrProcess
    {
        /// <summary>
        /// 名前付きパイプクライアント
        /// </summary>
        static NamedPipeClientStream pipeClient;

        /// <summary>
        /// Reader
        /// </summary>
        static StreamReader processReader;

        /// <summary>
        /// Writer
        /// </summary>
        static StreamWriter processWriter;

        /// <summary>
        /// 独立プロセスかどうかのフラグ
        /// </summary>
        static bool IsIndependentProcess;

        /// <summary>
        /// キャンセルトークンソース
        /// </summary>
        public static CancellationTokenSource CancelTokenSource;

        /// <summary>
        /// 何もしないデフォルトコンストラクタ
        /// </summary>
        public TaskMgrProcess()
        {
        }

        /// <summary>
        /// 進捗ダイアログに接続するイニシャライザ(独自のプロセスとして起動した場合)
        /// </summary>
        public static bool Initialize()
        {
            // Independent mode still creates a token source so CancelTokenSource is non-null, but
            // nothing in this class cancels it in this mode because SendMessages returns before
            // the pipe logic.
            CancelTokenSource = new CancellationTokenSource();
            IsIndependentProcess = true;
            return true;
        }

        /// <summary>
        /// 進捗ダイアログに接続するイニシャライザ
        /// </summary>
        public static bool Initialize(string pipeName)
        {
            // This overload does not reset IsIndependentProcess, so if the parameterless overload
            // ran earlier, every message still short-circuits to OK.
            CancelTokenSource = new CancellationTokenSource();

            try
            {
                // "." targets a pipe server on the local machine, and the stream is opened both
                // for writing commands and for reading replies.
                pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Impersonation);
                // Connect without a timeout waits until the dialog's pipe server accepts; any
                // failure here or while building the reader and writer is reported only as false.
                pipeClient.Connect();

                processReader = new StreamReader(pipeClient);
                processWriter = new StreamWriter(pipeClient);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 進捗ダイアログにメッセージを送信
        /// </summary>
        static TaskMgrResult SendMessage(string message)
        {
            string[] messages = new string[1];
            messages[0] = message;
            return SendMessages(messages);
        }

        /// <summary>
        /// 進捗ダイアログにメッセージを送信
        /// </summary>
        static TaskMgrResult SendMessages(string[] messages)
        {
            string buttonValue = null;

            //独立プロセスでの実行時はOKを返す
            if (IsIndependentProcess)
                return TaskMgrResult.OK;

            if (pipeClient != null && pipeClient.IsConnected)
            {
                try
                {
                    // Each line is flushed immediately so the dialog receives every command before
                    // the reply is awaited.
                    foreach (string message in messages)
                    {
                        processWriter.WriteLine(message);
                        processWriter.Flush();
                    }
                    // Exactly one reply line is read per batch, however many lines were sent; a
                    // null from a closed pipe falls through to Error.
                    buttonValue = processReader.ReadLine();

                    if (buttonValue == "OK")
                        return TaskMgrResult.OK;

                    // Reached for Pause, Cancel, unknown replies and a null reply alike, so the
                    // token is cancelled on every non-OK answer before the specific result is
                    // chosen.
                    CancelTokenSource.Cancel();

                    if (buttonValue == "Pause")
                        return TaskMgrResult.Pause;

                    if (buttonValue == "Cancel")
                        return TaskMgrResult.Cancel;

                    // Any reply text other than the three known words maps to Error.
                    return TaskMgrResult.Error;
                }
                catch (Exception)
                {
                    return TaskMgrResult.Error;
                }
            }
            return TaskMgrResult.Error;
        }

        /// <summary>
        /// セクション情報の登録
        /// </summary>
        /// <param name="sectionInfos">セクション情報のリスト</param>
        /// <returns>ユーザーが押したボタンに対する振る舞いの選択肢</returns>
        /// <remarks>進捗ダイアログからの応答を受信するまでブロックされる</remarks>
        public static TaskMgrResult RegisterSectionInfos(List<TaskMgrSectionInfo> sectionInfos)
        {
            //独立プロセスでの実行時はOKを返す
            if (IsIndependentProcess)
                return TaskMgrResult.OK;

            TaskMgrSectionInfo sectionInfo = null;
            string separator = null;
            // One header slot plus one line per section; for two sections the array holds three
            // lines.
            string[] messages = new string[sectionInfos.Count + 1];

            // The header carries the count so the dialog knows how many following lines belong to
            // this command.
            messages[0] = "RegisterSectionInfos|" + sectionInfos.Count;

            for (int i = 0; i < sectionInfos.Count; i++)
            {
                sectionInfo = sectionInfos[i];
                separator = "|";
                // Numbers and flags use their default text forms, e.g. ("Export", "3/10", 30,
                // true, false) becomes "Export|3/10|30|True|False".
                messages[i + 1] = sectionInfo.Message + separator + sectionInfo.CountText + separator + sectionInfo.Ratio + separator + sectionInfo.EnabledPause + separator + sectionInfo.EnabledCancel;
            }

            return SendMessages(messages);
        }

        /// <summary>
        /// セクション進捗バーを進める
        /// </summary>
        /// <param name="section">処理中のセクション番号</param>
        /// <param name="maxValue">処理目標値</param>
        /// <returns>ユーザーが押したボタンに対する振る舞いの選択肢</returns>
        /// <remarks>進捗ダイアログからの応答を受信するまでブロックされる</remarks>
        public static TaskMgrResult SetProgressSection(int section, int maxValue)
        {
            // For example, section 2 with a maximum of 500 sends "SetProgressSection|2|500".
            return SendMessage("SetProgressSection|" + section + "|" +  maxValue);
        }

        /// <summary>
        /// 全体進捗バーを進める
        /// </summary>
        /// <returns>ユーザーが押したボタンに対する振る舞いの選択肢</returns>
        /// <remarks>進捗ダイアログからの応答を受信するまでブロックされる</remarks>
        public static TaskMgrResult ProgressPerformStep()
        {
            return SendMessage("ProgressPerformStep");
        }

        /// <summary>
        /// セクション及び全体進捗バーの進捗値を変更
        /// </summary>
        /// <param name="value">進捗値</param>
        /// <returns>ユーザーが押したボタンに対する振る舞いの選択肢</returns>
        /// <remarks>進捗ダイアログからの応答を受信するまでブロックされる</remarks>
        public static TaskMgrResult SetProgressValue(int value)
        {
            return SendMessage("SetProgressValue|" + value);
        }

        /// <summary>
        /// プロセス間通信終了
        /// </summary>
        /// <param name="result">プロセスからホストに返す終了結果</param>
        public static void End(TaskMgrResult result)
        {
            string response = null;
            // Independent mode and a missing or disconnected pipe both skip the closing handshake.
            if (!IsIndependentProcess && pipeClient != null && pipeClient.IsConnected)
            {
                try
                {
                    // The enum is written by name, e.g. "End|Cancel".
                    processWriter.WriteLine("End|" + result);
                    processWriter.Flush();

                    // The read blocks until the dialog replies or closes its end, so the close
                    // below follows the dialog's response; write or read failures are ignored.
                    response = processReader.ReadLine();
                }
                catch(Exception)
                {
                }
                finally
                {
                    // Runs whether the exchange succeeded or threw, so a connected pipe is always
                    // closed here.
                    pipeClient.Close();
                }
            }
            else
            {
                // A pipe that failed to connect or has disconnected is closed too.
                pipeClient?.Close();
            }
        }
    }
}
