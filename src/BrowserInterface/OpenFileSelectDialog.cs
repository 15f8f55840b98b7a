/*
 * Shows a Windows open-file dialog for a browser request and returns the chosen paths as
 * file_path_list XML. The multi_select and extension parameters must both be present, and an
 * optional title sets the caption. extension is a dialog filter string of label|pattern pairs; the
 * accepted extensions are collected from it, and it is then handed to the dialog unchanged. The
 * dialog runs on the main form's UI thread. Each returned path must exist and, unless a *.*
 * pattern was given, end with one of the collected extensions. Problems surface as
 * SignageWinException codes turned into fail XML.
 */
using log4net;
using SignageWin.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// ファイル選択ダイアログ。
    /// </summary>
    public class OpenFileSelectDialog : IBrowserInterface
    {
        /// <summary>
        /// ロガー。
        /// </summary>
        private static readonly ILog logger =  LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// パラメータ名。
        /// </summary>
        private class ParameterName
        {
            /// <summary>
            /// 複数選択可フラグ。
            /// </summary>
            internal static string MultiSelect = "multi_select";

            /// <summary>
            /// 表示する拡張子。
            /// </summary>
            internal static string Extension = "extension";

            /// <summary>
            /// ダイアログタイトル。
            /// </summary>
            internal static string Title = "title";
        }

        /// <summary>
        /// エラーコード。
        /// </summary>
        private class ErrorCode
        {
            /// <summary>
            /// 複数選択フラグ未送信。
            /// </summary>
            internal static string NullMultiSelect = "NULL_MULTI_SELECT";

            /// <summary>
            /// 拡張子未送信。
            /// </summary>
            internal static string NullExtension = "NULL_EXTENSION";

            /// <summary>
            /// 複数選択フラグ不正。
            /// </summary>
            internal static string InvalidMultiSelect = "INVALIT_MULTI_SELECT";

            /// <summary>
            /// 拡張子不正。
            /// </summary>
            internal static string InvalidExtension = "INVALIT_EXTENSION";

            /// <summary>
            /// ファイル未選択。
            /// </summary>
            internal static string NoSelectedFile = "NO_SELECTED_FILE";
        }

        /// <summary>
        /// インターフェース名取得APIを取得する。
        /// </summary>
        /// <returns>インターフェース名取得API [OpenFileSelectDialogIF.php]</returns>
        public string GetInterfaceName()
        {
            return "OpenFileSelectDialogIF.php";
        }

        /// <summary>
        /// リクエスト処理。
        /// </summary>
        /// <param name="parameters">リクエストパラメータ</param>
        /// <param name="responseXml">レスポンスパラメータ</param>
        /// <returns>true：成功、false：失敗</returns>
        public bool Request(string parameters, out string responseXml)
        {
            var result = true;

            // Only SignageWinException is handled; anything else thrown while reading parameters
            // or showing the dialog propagates to the caller.
            try
            {
                var param = new Parameter(parameters);

                //////////////////////////////////////////////
                // バリデーション
                //////////////////////////////////////////////
                // 複数選択
                if (!param.ContainsKey(ParameterName.MultiSelect))
                {
                    throw new SignageWinException(ErrorCode.NullMultiSelect, parameters);
                }

                // 拡張子
                if (!param.ContainsKey(ParameterName.Extension))
                {
                    // Only the presence of the keys is checked here; an empty multi_select is
                    // accepted later, while an empty extension fails the extension checks.
                    throw new SignageWinException(ErrorCode.NullExtension, parameters);
                }

                //////////////////////////////////////////////
                // ダイアログ表示処理
                //////////////////////////////////////////////
                using (var dialog = new OpenFileDialog())
                {
                    // 複数選択
                    var multi = 0;
                    // An empty multi_select leaves multi at 0, meaning single selection; a
                    // non-numeric value yields INVALIT_MULTI_SELECT.
                    if (!string.IsNullOrEmpty(param[ParameterName.MultiSelect]))
                    {
                        if (!int.TryParse(param[ParameterName.MultiSelect], out multi))
                        {
                            throw new SignageWinException(ErrorCode.InvalidMultiSelect, parameters);
                        }
                    }

                    // Only the value 1 enables multiple selection; any other integer, such as 2 or
                    // -1, parses but still gives single selection.
                    dialog.Multiselect = multi.Equals(1);

                    // *.* で指定されているか
                    // 指定していないとにはフィルタを行う
                    bool allExtension = false;

                    // Holds bare extensions without the dot, such as jpg, collected from the
                    // pattern halves of the filter; every chosen file is checked against them
                    // after the dialog closes.
                    ISet<string> extensionSet = new HashSet<string>();

                    //////////////////////////////////////////////
                    // 拡張子の順番、ファイル絞込みを行うため、自力で回す
                    //////////////////////////////////////////////
                    // なんの区切りも指定していない場合はそのまま設定する。
                    // 拡張子指定で処理
                    // IMAGE;*.bmp;*.jpg;*.jpeg;*.gif;*.tif;*.tiff;*.png;*.raw;*.heif|PDF;*.pdf
                    // ↑のような指定で受け付け無い場合にエラーにする。
                    var extensionList = param[ParameterName.Extension].Split('|');
                    if (extensionList.Length > 0)
                    {
                        for (int i = 1; i < extensionList.Length; i += 2)
                        {
                            // Odd indexes hold the pattern half of each label|pattern pair:
                            // Images|*.bmp;*.jpg|PDF|*.pdf splits into four parts, index 1 gives
                            // *.bmp and *.jpg, index 3 gives *.pdf, and the set ends as bmp, jpg,
                            // pdf.
                            string[] extensions = extensionList[i].Split(';');
                            foreach (var e in extensions)
                            {
                                if (e.Equals("*.*"))
                                {
                                    allExtension = true;
                                    // A *.* pattern sets allExtension and stops reading the rest
                                    // of this pattern group; later groups are still read.
                                    break;
                                }

                                // 区切りを作成しておく
                                var index = e.LastIndexOf(".");
                                if (index < 0)
                                {
                                    // A pattern with no dot in it fails the whole request with
                                    // INVALIT_EXTENSION.
                                    throw new SignageWinException(ErrorCode.InvalidExtension, parameters);
                                }
                                // Only the text after the last dot is kept, so *.tar.gz
                                // contributes gz.
                                extensionSet.Add(e.Substring(index + 1));
                            }
                        }
                    }
                    else
                    {
                        // 区切りも存在しない場合は例外
                        throw new SignageWinException(ErrorCode.InvalidExtension, parameters);
                    }

                    // 拡張子リストから拡張子が取れない場合は例外
                    if (extensionSet.Count == 0 && !allExtension)
                    {
                        // An empty extension value, or one with no | at all, splits into a single
                        // entry, so the loop above never runs and the request ends here with
                        // INVALIT_EXTENSION.
                        throw new SignageWinException(ErrorCode.InvalidExtension, parameters);
                    }

                    // The dialog receives the original filter text; the parsing above only
                    // validates it and collects the extensions.
                    dialog.Filter = param[ParameterName.Extension];

                    if (param.ContainsKey(ParameterName.Title))
                    {
                        dialog.Title = param[ParameterName.Title];
                    }

                    // The dialog is shown on the main form's UI thread. When Request runs on
                    // another thread, Invoke marshals the call there and blocks until the dialog
                    // closes, so FileNames is ready on the next line.
                    Form mainForm = FormMain.Instance;
                    if (mainForm.InvokeRequired)
                    {
                        mainForm.Invoke((Action)delegate { dialog.ShowDialog(); });
                    }
                    else
                    {
                        dialog.ShowDialog();
                    }

                    // The DialogResult is not examined: after Cancel, FileNames is empty, the
                    // checks below are skipped and an empty file_path_list is returned as success.
                    var files = dialog.FileNames;

                    if (files.Length > 0)
                    {
                        for (int i = 0; i < files.Length; i++)
                        {
                            if (!File.Exists(files[i]))
                            {
                                // A chosen path that no longer exists yields NO_SELECTED_FILE with
                                // that path attached.
                                throw new SignageWinException(ErrorCode.NoSelectedFile, files[i]);
                            }

                            if (!allExtension)
                            {
                                var selectedFile = new FileInfo(files[i]);
                                // Matching is a case-insensitive suffix test of the file name
                                // against each collected extension, so Photo.JPG passes for jpg.
                                if (!extensionSet.Any(e => selectedFile.Name.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                                {
                                    throw new SignageWinException(ErrorCode.InvalidExtension, files[i]);
                                }
                            }
                        }
                    }

                    // One file_path element is written per chosen path, in the order the dialog
                    // returned them.
                    var xml = new XElement("file_path_list",
                                           files.Select(file => new XElement("file_path", file)));

                    responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(xml);
                }
            }
            catch (SignageWinException se)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(se.ErrorCode);
                result = false;
            }

            // Both the success and the fail response are logged at Debug level before returning.
            logger.Debug(responseXml);

            return result;
        }

        private DialogResult STAShowDialog(FileDialog dialog)
        {
            FileDialogState State = new FileDialogState(dialog);
            Thread t = new Thread(new ThreadStart(State.ThreadProcShowDialog));
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            return State.Result;
        }
    }

    /// <summary>
    /// 別スレッド起動の為の定義。
    /// </summary>
    class FileDialogState
    {
        /// <summary>
        /// ダイアログ戻り値。
        /// </summary>
        public DialogResult Result { get; set; }

        /// <summary>
        /// ダイアログ本体。
        /// </summary>
        public FileDialog Dialog { get; set; }

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        /// <param name="dialog">ダイアログ本体。</param>
        public FileDialogState(FileDialog dialog)
        {
            Dialog = dialog;
        }

        /// <summary>
        /// シングルスレッド起動処理。
        /// </summary>
        public void ThreadProcShowDialog()
        {
            // Stores the dialog's return value on whichever thread runs this method, for the
            // starter to read once that thread has finished.
            Result = Dialog.ShowDialog();
        }
    }
}
