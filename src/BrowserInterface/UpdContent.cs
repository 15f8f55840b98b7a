/*
 * Updates the label and display duration of one already registered content in response to a
 * browser request. Request parses the parameter string, resolves the item info path under the
 * storage root, and reads the content information both from that file and from the item_info XML
 * sent in the request. It finds the matching Content row by schedule and name, writes the new
 * values, saves the repository and hands the updated row to Storage to write an XML file. Any
 * SignageWinException raised along the way becomes a failure XML response carrying its error code.
 */
using SignageWin.Data;
using SignageWin.IO;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Persistences.Xml;
using SignageWin.Persistences.Xml.Contents;
using SignageWin.Repositories;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.XPath;
using SignageWin.Exceptions;
using log4net;

namespace SignageWin.BrowserInterface
{
    public class UpdContent : IBrowserInterface
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Keys looked up in the parsed request parameters; all three must be present, though
        /// schedule_id may be empty.
        /// </summary>
        private class ParameterName
        {
            internal static string ScheduleId = "schedule_id";
            internal static string ItemInfo = "item_info";
            internal static string ItemInfoPath = "item_info_path";
        }

        /// <summary>
        /// Codes passed to SignageWinException; the catch in Request copies the thrown code into
        /// the failure XML.
        /// </summary>
        private class ErrorCode
        {
            internal static string NullScheduleId = "NULL_SCHEDULE_ID";
            internal static string InvalidScheduleId = "INVALID_SCHEDULE_ID";
            internal static string NullItemInfo = "NULL_ITEM_INFO";
            internal static string InvalidItemInfo = "INVALID_ITEM_INFO";
            internal static string NullItemInfoPath = "NULL_ITEM_INFO_PATH";
            internal static string InvalidItemInfoPath = "INVALID_ITEM_INFO_PATH";

            internal static string InvalidType = "INVALID_TYPE";

            internal static string NullLabel = "NULL_LABEL";
            internal static string InvalidDuration = "INVALID_DURATION";
            

            internal static string NullThumbnail = "NULL_THUMBNAIL";

            //画像
            internal static string InvalidBrightness = "INVALID_BRIGHTNESS";

            internal static string InvalidOriginal = "INVALID_ORIGINAL";

            internal static string UnableReg = "UNABLE_REG";

            internal static string InvalidAccess = "INVALID_ACCESS";
            internal static string SdRootInvalid = "SD_ROOT_INVALID";

            internal static string UpdateFailedInfo = "UPDATE_FAILED_INFO";
            internal static string InvalidXmlFormat = "INVALID_XML_FORMAT";

        }

        /// <summary>
        /// Supplies the Content repository and the XML parsers; the public constructor takes it so
        /// another factory can be passed in, while the parameterless one builds a
        /// RegContentFactory.
        /// </summary>
        private RegContentFactory factory;

        public UpdContent(RegContentFactory factory) : base()
        {
            this.factory = factory;
        }

        public UpdContent() : this(new RegContentFactory()) { }

        public string GetInterfaceName()
        {
            return "UpdContentIF.php";
        }

        /// <summary>
        /// Returns true with success XML, or false with failure XML for any SignageWinException;
        /// other exception types are not caught and leave the method.
        /// </summary>
        public bool Request(string parameters,out string responseXml)
        {
            bool result = true;
            try
            {
                Parameter param = new Parameter(parameters);
                //パラメーターの入力チェック

                //コンテンツ登録する予定IDのチェック
                if (!param.ContainsKey(ParameterName.ScheduleId))
                {
                    throw new SignageWinException(ErrorCode.NullScheduleId, parameters);
                }
                //コンテンツ情報(XML)チェック
                if (!param.ContainsKey(ParameterName.ItemInfo))
                {
                    throw new SignageWinException(ErrorCode.NullItemInfo, parameters);
                }
                //コンテンツ情報ファイル(XML)のパスのチェック
                if (!param.ContainsKey(ParameterName.ItemInfoPath))
                {
                    throw new SignageWinException(ErrorCode.NullItemInfoPath, parameters);
                }

                // Stays 0 when schedule_id is present but empty, and 0 selects contents that have
                // no schedule; a value such as abc gives INVALID_SCHEDULE_ID.
                int reqScheduleId = 0;//リクエストされた、コンテンツを登録すべき予定ID
                if (!string.IsNullOrEmpty(param[ParameterName.ScheduleId]))
                {
                    if (!int.TryParse(param[ParameterName.ScheduleId], out reqScheduleId))
                    {
                        throw new SignageWinException(ErrorCode.InvalidScheduleId, parameters);
                    }
                }

                //SDカード内のコンテンツ情報ファイルのパスをSignageWin用の絶対パスを作成
                string itemInfoAbsPath = IO.SignagePath.Combine(SignageWin.Persistences.Storage.StorageRootPath,
                    SignageWin.Persistences.Storage.RelativePath, param[ParameterName.ItemInfoPath]);
                //指定されたコンテンツ情報ファイルが存在するかどうかのチェック
                if (!File.Exists(itemInfoAbsPath))
                {
                    throw new SignageWinException(ErrorCode.InvalidItemInfoPath, parameters);
                }

                IRepository<Persistences.Entities.Content> repCont =
                    this.factory.CreateRepository(typeof(Persistences.Entities.Content)) as IRepository<Persistences.Entities.Content>;

                //SDカード上のコンテンツ情報を読み込む
                Persistences.Xml.Contents.ContentsBase itemInfoSdCard = this.factory.CreateXmlBase(
                        new StringReader(File.ReadAllText(itemInfoAbsPath))) as Persistences.Xml.Contents.ContentsBase;
                //リクエスト上のコンテンツ情報を読み込む
                Persistences.Xml.Contents.ContentsBase itemInfoReq = this.factory.CreateXmlBase(
                    new StringReader(param[ParameterName.ItemInfo])) as Persistences.Xml.Contents.ContentsBase;

                // The lookup name comes from the Url in the file on storage, not from the request
                // XML; for a Url ending in pic.jpg this is pic, while the other branch uses
                // pic.jpg.
                string contentName = Path.GetFileNameWithoutExtension(itemInfoSdCard.Url);

                Persistences.Entities.Content content;
                // Original still images are matched by name without extension and everything else
                // by full file name; both branches use the same schedule test. More than one match
                // makes SingleOrDefault throw instead of producing a failure response.
                if (itemInfoReq.Original.Equals("true") && itemInfoReq.Type.Equals("still"))
                {
                    //静止画で原稿かつ既存のコンテンツの更新
                    content = repCont.SingleOrDefault(c => (reqScheduleId.Equals(0) ? !c.ScheduleId.HasValue :
                        (c.ScheduleId.HasValue && c.ScheduleId.Value.Equals(reqScheduleId))) && c.Name.Equals(contentName));
                }
                else
                {
                    //原稿以外の更新
                    string fileName = Path.GetFileName(itemInfoSdCard.Url);
                    content = repCont.SingleOrDefault(c => (reqScheduleId.Equals(0) ? !c.ScheduleId.HasValue :
                        (c.ScheduleId.HasValue && c.ScheduleId.Value.Equals(reqScheduleId))) && c.Name.Equals(fileName));
                }
                // No matching content is reported with the same code as a missing item info file.
                if (content == null)
                {
                    throw new SignageWinException(ErrorCode.InvalidItemInfoPath, parameters);
                }

                content.Label = itemInfoReq.Label;
                //サインエイド表示用の表示時間は２４時間以内の値
                content.Duration = new Duration(itemInfoReq.Duration).ToInt();
                    // The duration is already on the entity when this check runs, but the throw
                    // skips Save below; 86401 is rejected and 86400 is accepted.
                    if(content.Duration > 86400)
                { 
                    throw new SignageWinException(ErrorCode.InvalidDuration, parameters);
                }

                //コンテンツ情報上書き保存
                repCont.Save(true);

                // Runs only after Save has returned, so the XML is built from the content with its
                // new label and duration.
                Storage storage = Storage.CreateInstance(itemInfoReq, reqScheduleId, "01");
                storage.CreateXml(XmlStringFactory.CreateXmlString(content, reqScheduleId));
                
                responseXml = ResponseWebIFXmlFactory.CreateSuccessXml(null);
            }
            catch (SignageWinException e)
            {
                responseXml = ResponseWebIFXmlFactory.CreateFailXml(e.ErrorCode);
                result = false;
            }
            return result;
        }

    }
}
