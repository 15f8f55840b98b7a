namespace SignageWin.Persistences.Xml.Common
{
    /// <summary>
    /// XML定義ファイルです。
    /// </summary>
    public class XmlDefinition
    {
        /// <summary>
        ///  xml ファイルバージョンの開始
        /// </summary>
        public enum InfomationTagType
        {
            #region static field
            /// <summary>
            ///  item バージョン
            /// </summary>
            item,

            /// <summary>
            /// playlist バージョン
            /// </summary>
            playlist,

            /// <summary>
            /// day バージョン
            /// </summary>
            day,

            /// <summary>
            /// schedule バージョン
            /// </summary>
            schedule,

            /// <summary>
            /// weekday バージョン
            /// </summary>
            weekday,

            /// <summary>
            /// interrupt バージョン
            /// </summary>
            interrupt,

            /// <summary>
            /// slideshow バージョン
            /// </summary>
            slideshow,

            /// <summary>
            /// logonaccaunt バージョン
            /// </summary>
            loginaccount,

            /// <summary>
            /// data_mangement バージョン
            /// </summary>
            data_management,

            /// <summary>
            /// environment バージョン
            /// </summary>
            environment,

            /// <summary>
            /// default_info バージョン
            /// </summary>
            default_info,

            /// <summary>
            /// slideshow_setup バージョン
            /// </summary>
            slideshow_setup,

            /// <summary>
            /// codec バージョン
            /// </summary>
            codec,

            #endregion
        }

        /// <summary>
        /// スチルコンテンツ情報タグ
        /// </summary>
        public const string CONTENTS_TYPE_STILL = "still";

        /// <summary>
        /// 動画コンテンツ情報タグ
        /// </summary>
        public const string CONTENTS_TYPE_VIDEO = "video";

        /// <summary>
        /// ミュージックコンテンツ情報タグ
        /// </summary>
        public const string CONTENTS_TYPE_AUDIO = "audio";       
        
        /// <summary>
        /// 外部入力コンテンツ情報タグ
        /// </summary>
        public const string CONTENTS_TYPE_LIVE = "live";

        /// <summary>
        /// 電源コンテンツ情報タグ
        /// </summary>
        public const string CONTENTS_TYPE_POWER = "power";

        /// <summary>
        /// 明るさコンテンツ情報タグ
        /// </summary>
        public const string CONTENTS_TYPE_BRIGHTNESS = "brightness";

        /// <summary>
        /// 日時設定字のフォーマットです。
        /// </summary>
        public const string DATETIME_FORMAT = "yyyy/MM/dd HH:mm:ss";
    }
}
