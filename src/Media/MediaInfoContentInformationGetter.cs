/*
 * Reads media properties of one file through the MediaInfo library. The constructor opens the file
 * at once, and GetProperty then reads named fields from stream 0 of the requested kind. The static
 * constructor runs once, before first use. It points native DLL loading at x86 and x64 folders
 * under the current working directory and checks that the library accepts the expected version
 * string.
 */
using System;
using System.Reflection;

using log4net;
using SignageWin.IO;


namespace SignageWin.Media {
    /// <summary>
    /// MediaInfoDLLを使用してコンテンツの情報を取得します。
    /// </summary>
    /// <versio n="1.1.0.0" date="2013/12/11">[added] : クラスを新規作成。</versio>
    public class MediaInfoContentInformationGetter : IContentInformationGetter {
        /// <summary>
        /// ロガーです。
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Media Info
        /// </summary>
        protected MediaInfoLib.MediaInfo MI;

        /// <summary>
        /// 新規にインスタンスを生成します。
        /// </summary>
        /// <param name="contentFileName">コンテンツファイルを指定します。</param>
        public MediaInfoContentInformationGetter(string contentFileName) {
            // Each getter owns its own MediaInfo object, bound to the single file opened below.
            MI = new MediaInfoLib.MediaInfo();
            // The return value of Open is not checked. If the file cannot be opened, later
            // GetProperty calls still run and get back whatever MediaInfo returns for an unopened
            // file.
            MI.Open(contentFileName);
        }

        /// <summary>
        /// アセンブリを初期化します。
        /// </summary>
        static MediaInfoContentInformationGetter() {
            // This depends on the process working directory at the moment the type is first used,
            // not on the executable's location.
            string root = System.Environment.CurrentDirectory;
            NativeDllDir.Set(root + "\\x86", root + "\\x64");

            MediaInfoLib.MediaInfo mi = new MediaInfoLib.MediaInfo();
            // An empty reply rejects the library. The exception escapes the static constructor, so
            // every later use of this type fails with a TypeInitializationException.
            if (mi.Option("Info_Version", "0.7.0.0;MediaInfoDLL_Example_CS;0.7.0.0").Length == 0) {
                throw new Exception("互換性の無いMediaInfo DLL");
            }
        }

        /// <summary>
        /// 指定したStreamKindのParameterをStringで返却します。
        /// </summary>
        /// <param name="PropertyName">取得したいパラメタ名を指定します。</param>
        /// <param name="kind">General,Video,AudioやImageが取得対象</param>
        /// <returns>取得したParameterを返却します。</returns>
        public string GetProperty(string PropertyName, MediaInfoLib.StreamKind kind) {
            // Always reads stream 0 of the given kind. The value comes back as MediaInfo's raw
            // string, and further streams cannot be reached through this method.
            return MI.Get(kind, 0, PropertyName);
        }


    }
}
