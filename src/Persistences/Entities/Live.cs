using System;
using System.ComponentModel.DataAnnotations.Schema;
using SignageWin.IO;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// ライブ配信コンテンツです。
    /// </summary>
    /// <versio n="1.1.1" date="2013/12/25">[modified] : ContentInformationGetter追加に伴い、
    /// PrepareScheduleXmls時のSpecで使用するgetThumbnailFileNameを削除。</versio>
    /// <versio n="1.1.0.0" date="2013/12/17">[modified] : 新規作成時・編集時のLiveType初期値を訂正。</versio>
    /// <versio n="1.1.0.0" date="2013/12/09">[modified] : クラス名・タイトルを訂正。</versio>
    /// <versio n="1.1.0.0" date="2013/12/09">[modified] : 実装したGetThumbnailFilePathを訂正。</versio>
    /// <versio n="1.1.0.0" date="2013/11/27">[modified] : Live配信のDummy
    /// ThumbnailFilePathsの出力値を訂正</versio>
    /// <versio n="1.1.0.0" date="2013/11/08">[modified] : 各エンティティに固有の情報を取得するメソッドを作成
    /// </versio>
    /// <versio n="1.1.0.0" date="2013/08/30">[modified] : Dummy
    /// ThumbnailFilePathsメソッドをイベントハンドラに対応</versio>
    /// <versio n="1.1.0.0" date="2013/08/19">[modified] : 各エンティティに固有の情報を取得するメソッドを作成</versio>
    /// <versio n="1.0.0.1" date="2013/07/18">[modified] : インターフェースにGetXmlFilePath()追加。</versio>
    /// <versio n="1.0.0.0" date="2013/07/11">[added] : クラスを新規作成。</versio>
    [Serializable]
    public class Live : Content
    {
        /// <summary>
        /// 配信タイプを取得/設定する
        /// </summary>
        public String LiveType { get; set; }

        /// <summary>
        /// Liveに編集が無かった場合のみTRUEが返却されます。
        /// </summary>
        public bool Original { get; set; }

        /// <summary>
        /// コンテンツファイル名を返します。
        /// </summary>
        /// <returns>コンテンツファイル名を返します。</returns>
        public override string GetFileName()
        {
            return Name;
        }

        /// <summary>
        /// 属する型の文字列を返します。
        /// </summary>
        /// <returns>再生用XMLファイルに記載する議時制の文字列</returns>
        public override string GetTypeString()
        {
            return "live";
        }

        /// <summary>
        /// サムネイルファイルパスを取得します。
        /// ※必要であれば、このメソッドを継承クラスにて上書きします。
        /// </summary>
        /// <returns>サムネイルファイルパス</returns>
        public override string GetThumbnailFilePath()
        {
            return SignagePath.Combine(
                ScheduleId.HasValue ? ScheduleId.Value.ToString() : "0",
                "thumbnail",
                GetTypeString(),
                "live_HDMI.png");
        }
    }
}
