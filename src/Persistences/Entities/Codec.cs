using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using SignageWin.IO;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// コーディックです。
    /// </summary>
    /// <versio n="1.1.1" date="2013/12/25">[modified] : ContentInformationGetter追加に伴い、
    /// PrepareScheduleXmls時のSpecで使用するgetThumbnailFileNameを削除。</versio>
    /// <versio n="1.0.5" date="2013/12/17">[modified] : PrepareScheduleXmls時のSpecに、getThumbnailFileNameを追加。</versio>
    /// <versio n="1.0.5" date="2013/10/25">[modified] : 保存時のファイルパスを、
    /// applicationDataPathの依存から、SignagePathの依存に変更。</versio>
    /// <versio n="1.0.4" date="2013/10/08">[modified] : GetTypeStringへ渡す引数を変更しました。</versio>
    /// <versio n="1.0.0.1" date="2013/07/18">[modified] : インターフェースにGetXmlFilePath()追加。</versio>
    /// <versio n="1.0.0.0" date="2013/07/11">[added] : クラスを新規作成。</versio>
    [Serializable]
    public class Codec : EntityBase
    {

        /// <summary>
        /// コーディックID(プライマリキー)を取得/設定します。
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// メディアタイプを取得/設定します。
        /// </summary>
        public int MediaType { get; set; }

        /// <summary>
        /// 幅を取得/設定します。
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// 高さを取得/設定します。
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// 持続時間を取得/設定します。(静止画：1)
        /// </summary>
        public int Duration { get; set; }

        /// <summary>
        /// タイムスタンプを取得/設定します。
        /// </summary>
        public string TimeStamp { get; set; }

        /// <summary>
        /// ファイルサイズを取得/設定します。
        /// </summary>
        public int FileSize { get; set; }

        /// <summary>
        ///  ビデオStream IDを取得/設定します。
        /// </summary>
        public int VideoId { get; set; }

       /// <summary>
       /// ビデオSub Stream IDを取得/設定します。
       /// </summary>
        public int VideoSubId { get; set; }

        /// <summary>
        /// ビデオフレームレートを取得/設定します。
        /// </summary>
        public int VideoFrameRate { get; set; }

        /// <summary>
        /// オーディオStream IDを取得/設定します。
        /// </summary>
        public int AudioId { get; set; }

        /// <summary>
        /// オーディオSub Stream IDを取得/設定します。
        /// </summary>
        public int AudioSubId { get; set; }

        /// <summary>
        /// オーディオサンブリングレートを取得/設定します。
        /// Live配信ではAudioがない物もある。
        /// </summary>
        public int AudioSamplingRate { get; set; }

        /// <summary>
        /// オーディオチャネル数を取得/設定します。
        /// Live配信ではAudioがない物もある。
        /// </summary>
        public int AudioChannels { get; set; }

        /// <summary>
        /// 再生できないオーディオフォーマットがあった場合のフラグを取得/設定します。
        /// </summary>
        public int AudioUnsupported { get; set; }

        /// <summary>
        /// 元画像幅を取得/設定します。
        /// </summary>
        public int OrgWidth { get; set; }

        /// <summary>
        /// 元画像高さを取得/設定します。
        /// </summary>
        public int OrgHeight { get; set; }

     

        /// <summary>
        /// 対応するコンテンツを返します。
        /// </summary>
        [ForeignKey("Id")]
        public virtual Content Content { get; set; }
 
        /// <summary>
        /// コンテンツに関連づいたスケジュールIDを返却します。
        /// </summary>
        /// <returns>スケジュールID</returns>
        public override int GetScheduleId()
        {
            return Content.GetScheduleId();
        }

        /// <summary>
        /// 属する型の文字列を返します。
        /// </summary>
        /// <returns>再生用XMLファイルに記載する議時制の文字列</returns>
        public override string GetTypeString()
        {
            return Content.GetTypeString();
        }

        /// <summary>
        /// XML出力先のファイルのフルパスを返却します。
        /// </summary>
        /// <returns>XML出力先のファイルのフルパス</returns>
        public override string GetXmlFilePath()
        {
            return SignagePath.Combine(
                GetScheduleId().ToString(),
                "codec",
                GetTypeString(),
                Path.GetFileName(Content.GetFileName()) + ".cod");
        }
    }
}
