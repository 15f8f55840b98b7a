/*
 * Handles a browser request to pick a folder. It parses the query string into a Parameter,
 * validates it and copies the optional labels onto a FolderSelectDialog, then shows that dialog
 * through the main form. It then checks that the chosen folder exists and, unless read mode was
 * requested, that it is writable. The result is success XML holding the path and a device type, or
 * fail XML carrying one of the ErrorCode strings. Every validation failure is raised as
 * SignageWinException and turned into fail XML by the single catch at the end of Request.
 */
namespace SignageWin.BrowserInterface
{
    using log4net;
    using SignageWin.Exceptions;
    using SignageWin.IF;
    using SignageWin.Utilities;
    using System;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Xml.Linq;

    /// <summary>
    /// このクラスは、設定する名前が指定できるフォルダ選択ダイアログ・クラスです。
    /// </summary>
    public class OpenFolderSelectDialog : IBrowserInterface
    {
        /// <summary>
        /// ログ出力用クラス
        /// </summary>
        private static readonly ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// パラメータ名定義クラス
        /// </summary>
        private class ParameterName
        {
            /// <summary>
            /// Query keys read from the request; bottom_access is the only one whose absence is an
            /// error.
            /// </summary>
            internal static string BottomAccess = "bottom_access";
            internal static string Title = "title";
            internal static string Caption = "caption";
            internal static string OkBtnText = "ok_btn_text";
            internal static string CancelBtnText = "cancel_btn_text";
            internal static string CreateNewFolder = "create_new_folder";
            internal static string CreateNewFolderText = "create_new_folder_text";
            internal static string Mode = "mode";
        }

        /// <summary>
        /// エラーコード定義クラス
        /// </summary>
        private class ErrorCode
        {
            /// <summary>
            /// Codes thrown from Request that end up as the error code of the fail XML;
            /// InvalidBottomAccess is thrown from two different checks.
            /// </summary>
            internal static string NullBottomAccess = "NULL_BOTTOM_ACCESS";
            internal static string InvalidBottomAccess = "INVALID_BOTTOM_ACCESS";
            internal static string NoSelectedFolder = "NO_SELECTED_FOLDER";
            internal static string PermissionDenied = "PERMISSION_DENIED";
            internal static string PermissionDeniedRemovableMedia = "PERMISSION_DENIED_REMOVABLE_MEDIA";
            internal static string TooLongOutputFilePath = "TOO_LONG_OUTPUT_FILE_PATH";
        }

        #region コンストラクタ

        /// <summary>
        /// OpenFolderSelectDialogクラスのコンストラクタ
        /// </summary>
        public OpenFolderSelectDialog()
		{
		}
        #endregion // コンストラクタ

        #region メソッド

        /// <summary>
        /// インターフェース名称を返却する。
        /// </summary>
        /// <returns>インターフェース名称</returns>
		public string GetInterfaceName()
		{
			return "OpenFolderSelectDialogIF.php";
		}

        /// <summary>
        /// リクエストを処理します。
        /// </summary>
        /// <param name="parameters">URI文字列</param>
        /// <param name="responseXml">返却用XML文</param>
        /// <returns>true:処理継続／false:処理終了</returns>
        public bool Request(String parameters, out string responseXml)
        {
            // Stays true unless a SignageWinException is caught; any other exception is not caught
            // here and leaves the method.
            bool result = true;
            try
            {
                Parameter param = new Parameter(parameters);
                string title;
                string caption;
                string okBtnText;
                string cancelBtnText;
                string createNewFolderText;
                bool createNewFolder = false;
                // Defaults to write, so the writability check runs unless the request asks for
                // read.
                string accessMode = "write";

                // Created up front so each optional parameter below can be applied to it as it is
                // read; it is shown and disposed inside the Invoke block.
                FolderSelectDialog fsd = new FolderSelectDialog();
                fsd.StartPosition = FormStartPosition.CenterParent;

                #region パラメータ存在確認
                if (!param.ContainsKey(ParameterName.BottomAccess))
                {
                    throw new SignageWinException(ErrorCode.NullBottomAccess, parameters);
                }
                #endregion //パラメータ存在確認
                #region パラメータ設定
                // Only a case-insensitive "read" changes the mode, and the raw value is stored,
                // e.g. "READ". The later check compares against "write" exactly, so any spelling
                // of read skips it. A missing mode key or any other value keeps write.
                if (param.ContainsKey(ParameterName.Mode)
                    && param[ParameterName.Mode].Equals("read", StringComparison.OrdinalIgnoreCase))
                {
                    accessMode = param[ParameterName.Mode];
                }

                // An empty value or the literals "null" and "undefined" count as invalid. After
                // this only "0" or "1" pass, so "2" or "true" throw InvalidBottomAccess.
                if (string.IsNullOrEmpty(param[ParameterName.BottomAccess])
                    || param[ParameterName.BottomAccess] == "null"
                    || param[ParameterName.BottomAccess] == "undefined")
                {
                    throw new SignageWinException(ErrorCode.InvalidBottomAccess, parameters);
                }
                else
                {
                    if (param[ParameterName.BottomAccess] != "0" && param[ParameterName.BottomAccess]!="1")
                    {
                        throw new SignageWinException(ErrorCode.InvalidBottomAccess, parameters);
                    }
                }
                // Each optional text is applied only when present, non-empty and not "null" or
                // "undefined"; otherwise the dialog keeps whatever it already has.
                if (param.ContainsKey(ParameterName.Title)
                    && !string.IsNullOrEmpty(param[ParameterName.Title])
                    && param[ParameterName.Title] != "null"
                    && param[ParameterName.Title] != "undefined")
                {
                    title = param[ParameterName.Title];
                    fsd.Text = title;
                }
                if (param.ContainsKey(ParameterName.Caption)
                    && !string.IsNullOrEmpty(param[ParameterName.Caption])
                    && param[ParameterName.Caption] != "null"
                    && param[ParameterName.Caption] != "undefined")
                {
                    caption = param[ParameterName.Caption];
                    fsd.Caption = caption;
                }
                if (param.ContainsKey(ParameterName.OkBtnText)
                    && !string.IsNullOrEmpty(param[ParameterName.OkBtnText])
                    && param[ParameterName.OkBtnText] != "null"
                    && param[ParameterName.OkBtnText] != "undefined")
                {
                    okBtnText = param[ParameterName.OkBtnText];
                    fsd.OkBtnText = okBtnText;
                } 
                if (param.ContainsKey(ParameterName.CancelBtnText)
                    && !string.IsNullOrEmpty(param[ParameterName.CancelBtnText])
                    && param[ParameterName.CancelBtnText] != "null"
                    && param[ParameterName.CancelBtnText] != "undefined")
                {
                    cancelBtnText = param[ParameterName.CancelBtnText];
                    fsd.CancelBtnText = cancelBtnText;
                }
                // Only the exact lowercase string "true" enables folder creation; "True" or "1"
                // leave it off.
                if (param.ContainsKey(ParameterName.CreateNewFolder)
                    && !string.IsNullOrEmpty(param[ParameterName.CreateNewFolder])
                    && param[ParameterName.CreateNewFolder] == "true")
                {
                    createNewFolder = true;
                    fsd.CreateNewFolder = createNewFolder;
                }
                // Unlike the texts above, this value is not screened for "null" or "undefined", so
                // those literals are applied as given.
                if (param.ContainsKey(ParameterName.CreateNewFolderText)
                    && !string.IsNullOrEmpty(param[ParameterName.CreateNewFolderText]))
                {
                    createNewFolderText = param[ParameterName.CreateNewFolderText];
                    fsd.CreateNewFolderText = createNewFolderText;
                }
                // bottom_access is already known to be "0" or "1" here; "1" turns on
                // ShowRemovableDiskSubFolders.
                if (param[ParameterName.BottomAccess] == "1")
                {
                    fsd.ShowRemovableDiskSubFolders = true;
                }
                #endregion //パラメータ設定

                // Stays empty if the dialog is cancelled, which produces a success response with
                // empty path and type rather than an error.
                string selectedPath = string.Empty;
                // The code below reads selectedPath right after this call, so it depends on Invoke
                // returning only once the dialog has closed.
                FormMain.Instance.Invoke(new Action(() =>
                {
                    //フォルダ選択ダイアログを表示
                    using (fsd)
                    {
                        // Returning here only leaves the lambda; the using block still disposes
                        // the dialog.
                        if (fsd.ShowDialog() == DialogResult.Cancel)
                        {
                            return;
                        }
                        selectedPath = fsd.SelectedPath;
                    }
                }), null);
                #region 選択したパスの存在確認
                // Rejects a chosen path that does not exist as a directory; skipped when nothing
                // was chosen.
                if (!string.IsNullOrEmpty(selectedPath)
                    && !System.IO.Directory.Exists(selectedPath))
                {
                    throw new SignageWinException(ErrorCode.NoSelectedFolder, selectedPath);
                }
                #endregion //パスの存在確認
                #region 選択したフォルダがリムーバブルディスクかどうかを確認
                //リムーバブルディスクかどうかのフラグ
                bool isRemovableMedia = false;
                if (!string.IsNullOrEmpty(selectedPath))
                {
                    System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(selectedPath);
                    // The drive comes from the path's root, e.g. E:\ for E:\photos, and is used
                    // both to pick the error code and to decide the device type.
                    System.IO.DriveInfo drive = new System.IO.DriveInfo(di.Root.ToString());

                    // This catch maps a PathTooLongException raised while checking writability to
                    // TOO_LONG_OUTPUT_FILE_PATH.
                    try
                    {
                        //書き込み権限の確認
                        if (accessMode.Equals("write")
                            && !DirectoryUtil.CanWrite(selectedPath))
                        {
                            // An unwritable folder on a removable drive yields a different error
                            // code from other unwritable folders.
                            if (drive.DriveType == System.IO.DriveType.Removable)
                            {
                                throw new SignageWinException(ErrorCode.PermissionDeniedRemovableMedia, selectedPath);
                            }
                            else
                            {
                                throw new SignageWinException(ErrorCode.PermissionDenied, selectedPath);
                            }
                        }
                    }
                    catch (System.IO.PathTooLongException e)
                    {
                        throw new SignageWinException(ErrorCode.TooLongOutputFilePath, e.Message);
                    }

                    // Only the drive root itself counts. E:\ on a removable drive sets
                    // isRemovableMedia, while E:\photos on the same drive leaves it false and
                    // reports HDD.
                    if (di.FullName.Equals(di.Root.FullName)
                        && drive.DriveType == System.IO.DriveType.Removable)
                    {
                        isRemovableMedia = true;
                    }
                }
                #endregion //リムーバブルディスク確認
                #region レスポンス用要素作成
                string deviceName = "";
                if (!string.IsNullOrEmpty(selectedPath))
                {
                    // The type is "SD" for a removable root, "HDD" for any other chosen folder,
                    // and empty when none was chosen.
                    deviceName = isRemovableMedia ? "SD" : "HDD";
                }

                XElement retXml = new XElement("selected_node", new XElement("path", selectedPath), new XElement("type", deviceName));
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(retXml);
                #endregion //レスポンス用要素作成
            }
            catch (SignageWinException e)
            {
                // Only the exception's error code goes into the response; the path or parameters
                // passed to it are not included.
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode, null);
                result = false;
            }
            logger.Debug(responseXml);
            return result;
        }
        #endregion // メソッド
    }
}
