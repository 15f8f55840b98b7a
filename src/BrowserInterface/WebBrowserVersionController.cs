/*
 * Makes the embedded WebBrowser control render in a newer Internet Explorer mode. It writes this
 * process's executable name and a version value under the current user's FEATURE_BROWSER_EMULATION
 * registry key. The public RegistKey takes the value from the BrowserEmulation app setting or
 * falls back to DefaultEmulationValue. It passes that value to the private overload, which writes
 * only when the stored value differs.
 */
using log4net;
using Microsoft.Win32;
using SignageWin.Exceptions;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// ブラウザのバージョンを制御するクラスです。
    /// </summary>
    /// <remarks>
    /// デフォルトではIEのバージョンで動く。
    /// Internet Explorer 7 拡張によるページの表示のエミュレート モードを切り替えるレジストリ設定によって
    /// IE7 から最新モード（IE100000。IE11で動くモード）に変更して、HTML5で動作できるようにする。
    /// (IE9だとHTML5の仕様である、VIDEOタグが再生できない)
    /// </remarks>
    /// <example>
    /// 参考：http://msdn.microsoft.com/en-us/library/ee330730.aspx#browser_emulation
    /// </example>
    /// <example>
    /// app.configで指定する場合は、キーが<emph>BrowserEmulation</emph>で、値はブラウザのバージョンを数字で指定する。
    /// 例）IE11で動かすようにする。
    /// app.config
    ///	<add key="BrowserEmulation" value="10001"/>
    ///	</example>
    /// <seealso cref="BrowserInterface"/>
    /// <seealso cref="BrowserInterfaceHttpListener"/>
    public class WebBrowserVersionController
    {
        /// <summary>
        /// ロガー
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// エミュレートモードのフィーチャー
        /// </summary>
        private static string FeatureBrowserEmulationPath = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

        /// <summary>
        /// エミュレーションを行う際のデフォルトの設定値。
        /// この値はapp.configの設定で上書きすることができる。
        /// </summary>
        /// <remarks>
        /// ブラウザのバージョンに<emph>100000</emph>を足した値になることに注意。
        /// 例）IE10の場合は110000になる。
        /// IEバージョンは11までだが、フィーチャーの設定値としては、指定がない値の場合は、指定しているバージョンより上に寄せられるロジックで動作するようになっている。
        /// 例えばIEバージョンが12で動作させたい場合は<emph>100012</emph>を指定すればよい。
        /// </remarks>
        private static int DefaultEmulationValue = 100000;

        /// <summary>
        /// レジストリキーを登録します。
        /// </summary>
        /// <remarks>エミュレートバージョンを変更するレジストリ設定を行う。</remarks>
        private static void RegistKey(int version)
        {
            RegistryKey key = null;

            // BrowserEmulationのキーを作成する。
            key = Registry.CurrentUser.CreateSubKey(FeatureBrowserEmulationPath);
            // CreateSubKey opens the key if it exists and creates it otherwise; because it sits
            // under HKEY_CURRENT_USER, no machine-wide rights are involved. A null result is
            // turned into BROWSER_VERSION_SET_ERROR.
            if (key == null)
            {
                throw new SignageWinException("BROWSER_VERSION_SET_ERROR", "レジストリの設定に失敗。");
            }

            // The value name is the running process name plus .exe, so the setting applies only to
            // this program and a renamed executable gets its own entry.
            var keyName = Process.GetCurrentProcess().ProcessName + ".exe";
            // Convert.ToString turns a missing value into an empty string and a stored DWord into
            // its decimal text, so the check compares text: a stored 100000 equals "100000" and
            // the write is skipped.
            var keyValue = Convert.ToString(key.GetValue(keyName));
            if(keyValue != version.ToString())
            {
                // 登録されているbuild付きのファイル名に内部Browser(WebBrowser)を利用するexe名を登録する。

                // フィーチャーコントロールに指定しているバージョンは<emph>DWord</emph>を指定する必要がある。
                key.SetValue(keyName, version, RegistryValueKind.DWord);
            }

            // Close releases the registry handle after the optional write.
            key.Close();
        }

        /// <summary>
        /// 既定の値で、レジストリキーを登録します。既定のバージョンはこのクラスが持っているデフォルト値(IE11)
        /// または、<emph>app.config</emph>の<keyvalue id="object_D13EE21E-0B9C-439b-8673-D542964F0F47">
        /// <key>BrowserEmulation</key>
        /// <value>エミュレーションのデフォルトの値</value>
        /// </keyvalue>
        /// </summary>
        /// <exception cref="System.Exception">レジストリ書込み作成等で例外が発生した場合。</exception>
        public static void RegistKey()
        {
            // The setting is parsed with int.Parse, so a non-numeric BrowserEmulation value throws
            // FormatException; an empty or absent setting uses the class default.
            try
            {
                /// 設定ファイルの<emph>BrowserEmulation</emph>キーに指定があればそれを利用する。
                var app_value = ConfigurationManager.AppSettings["BrowserEmulation"];

                /// <item>指定がしている場合は数値変換する。数値変換に失敗した場合は例外をスロー。</item>
                /// <item>指定がしていない場合はデフォルトの設定値のDefaultEmulationValueを利用。数字であるため副作用はない。</item>
                if(string.IsNullOrEmpty(app_value) == false)
                    RegistKey(int.Parse(app_value));
                else
                    RegistKey(WebBrowserVersionController.DefaultEmulationValue);
            }
            catch (Exception e)
            {
                // Every exception is logged as fatal and rethrown unchanged, so callers still see
                // the original failure.
                logger.Fatal(e);
                throw;
            }
        }
    }
}
