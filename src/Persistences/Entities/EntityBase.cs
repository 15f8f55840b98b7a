/*
 * Root of the serializable entity hierarchy. It defines the per-entity accessors that subclasses
 * override, most of which throw NotImplementedException here. It builds storage paths from the
 * schedule id, a folder name, the type string and the file name, and it makes deep copies through
 * binary serialization. The path helpers call GetScheduleId, GetTypeString and GetFileName, so
 * they work only on subclasses that implement those.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using SignageWin.IO;
using System.IO;

namespace SignageWin.Persistences.Entities
{
    /// <summary>
    /// すべてのエンティティの親です。
    /// </summary>
    /// <versio n="1.1.0" date="2013/12/25">[modified] : コンテンツ情報ワーキングパスを取得するメソッドを
    /// ContentInformationGetter依存へ変更</versio>
    /// <versio n="1.1.0.0" date="2013/12/25">[modified] : コンテンツワーキングパスを取得するメソッドを
    /// SchedulePath依存へ変更</versio>
    /// <versio n="1.1.0.0" date="2013/12/10">[modified] : 各エンティティに固有の情報を取得するメソッドを
    /// publicに変更</versio>
    /// <versio n="1.1.0.0" date="2013/11/08">[modified] : 各エンティティに固有の情報を取得するメソッドを作成Deep Copyの実装を作成
    /// </versio>
    /// <versio n="1.1.0.0" date="2013/08/19">[modified] : 各エンティティに固有の情報を取得するメソッドを作成</versio>
    /// <versio n="1.0.0.0" date="2013/07/11">[added] : クラスを新規作成。</versio>
    [Serializable]
    public abstract class EntityBase
    {
        /// <summary>
        /// 属する型の文字列を返します。
        /// </summary>
        /// <returns>クラスに対応して返す文字列</returns>
        public abstract string GetTypeString();

        /// <summary>
        /// コンテンツ名を返します。
        /// </summary>
        /// <returns>コンテンツ名を返します。</returns>
        public virtual string GetName()
        {
            // Like the other virtual accessors below, this throws until a subclass overrides it,
            // so callers must know the concrete type supports it.
            throw new NotImplementedException();
        }

        /// <summary>
        /// コンテンツファイル名を返します。
        /// </summary>
        /// <returns>コンテンツファイル名を返します。</returns>
        public virtual string GetFileName()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// XMLファイルパスを返します。
        /// </summary>
        /// <returns>XMLファイルパスを返します。</returns>
        public virtual string GetXmlFilePath()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// サムネイル名を返します。
        /// </summary>
        /// <returns>サムネイル名を返します。</returns>
        public virtual string GetThumbnail()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// スケジュールIDを返します。
        /// </summary>
        /// <returns>スケジュールIDを返します。</returns>
        public virtual int GetScheduleId()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// スケジュールIDを設定します。
        /// </summary>
        /// <param name="ScheduleId">スケジュールID</param>
        public virtual void SetScheduleId(int ScheduleId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// コンテンツ情報ファイルパスを取得します。
        /// ※コンテンツ情報ファイルとはinfoフォルダ配下にあるファイルのことです。
        /// </summary>
        /// <returns>コンテンツ情報ファイルパス</returns>
        public virtual string GetInformationXmlPath()
        {
            // Joins the parts with SignagePath.Combine: schedule 3, type "live" and file name
            // "a.mp4" give the parts 3, info, contents, live, a.mp4.info. Path.GetFileName drops
            // any directory part of GetFileName's result.
            return SignagePath.Combine(
                GetScheduleId().ToString(),
                "info",
                "contents",
                GetTypeString(),
                Path.GetFileName(GetFileName()) + ".info");
        }

        /// <summary>
        /// コンテンツファイルパスを取得します。
        /// </summary>
        /// <returns>コンテンツファイルパス</returns>
        public virtual string GetContentFilePath()
        {
            // Same layout as the information path, but under "contents" and with the bare file
            // name, with no ".info" suffix.
            return SignagePath.Combine(
                GetScheduleId().ToString(),
                "contents",
                GetTypeString(),
                Path.GetFileName(GetFileName()));
        }

        /// <summary>
        /// サムネイルファイルパスを取得します。
        /// ※必要であれば、このメソッドを継承クラスにて上書きします。
        /// </summary>
        /// <returns>サムネイルファイルパス</returns>
        public virtual string GetThumbnailFilePath()
        {
            // Only Content subclasses get a thumbnail path, which adds ".jpg" to the file name:
            // "a.mp4" becomes a.mp4.jpg under thumbnail and the type folder.
            if (this is Content)
            {
                Content Content = this as Content;
                return SignagePath.Combine(
                    GetScheduleId().ToString(),
                    "thumbnail",
                    GetTypeString(),
                    Path.GetFileName(Content.GetFileName()) + ".jpg");
            }

            // Any entity that is not a Content gets an empty string, not an exception.
            return "";
        }

        /// <summary>
        /// ディープコピーを作成します。
        /// </summary>
        /// <returns>返ってきたインスタンス</returns>
        public EntityBase Clone()
        {
            // The deep copy round-trips the whole object graph through memory.
            using (MemoryStream st = new MemoryStream())
            {
                BinaryFormatter bf = new BinaryFormatter();
                // Every object reachable from this entity must be marked [Serializable]; otherwise
                // BinaryFormatter throws a SerializationException.
                bf.Serialize(st, this);
                // The stream is rewound so that deserialization reads from the start of what was
                // just written.
                st.Position = 0;
                return (EntityBase)bf.Deserialize(st);
            }
        }
    }
}
