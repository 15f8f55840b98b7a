/*
 * Imports a daily tar package, then registers a one-time run of the imported schedule on the
 * backup's target date. LoadFromFolder reads the mode and target date from the backup info XML
 * before the base import. A package whose mode is not "backup_day" is therefore rejected before
 * any data is loaded. After the import it adds a ScheduleTimeTable row and writes it out as XML.
 */
using System;
using System.Linq;

using System.Xml.Linq;
using System.Xml.XPath;
using log4net;

using SignageWin.Persistences;

namespace SignageWin.BrowserInterface
{
    using SignageWin.Persistences.Entities;
    using SignageWin.Repositories;
    using SignageWin.Exceptions;
    using System.IO;

    /// <summary>
    /// スケジュールの日次データのアップロード処理を提供します。
    /// </summary>
    class UploadScheduleDataTarDay : UploadScheduleDataTar
    {
        /// <summary>
        /// インポートデータを直接スケジュールに実行させる（スケジュール実行日が日指定）
        /// </summary>
        private string scheduleExecute = null;

        public UploadScheduleDataTarDay(Parameter parameter, RegContentFactory factory)
            : base(parameter, factory)
        {
        }

        /// <summary>
        /// The initial data is inserted for the schedule before it is deployed for the same
        /// schedule ID.
        /// </summary>
        internal override void InitialDataDeploy(RegContentFactory factory, int scheduleId) 
        {
            InitialData.Insert(factory, scheduleId);
            InitialData.Deploy(scheduleId);
        }

        /// <summary>
        /// 日次データのバックアップ情報を取得した上で取込処理を行う
        /// </summary>
        /// <param name="Root">日次データ格納用のフォルダ</param>
        /// <param name="scheduleName">対象のスケジュール名</param>
        protected override void LoadFromFolder(System.IO.DirectoryInfo Root, string scheduleName = null)
        {
            // backup_info_XX.xml
            String infoFilePath = Path.Combine(Root.ToString(), "IMEXPORT", "work", "__backup_info_01.xml");
            using (StreamReader sr = new StreamReader(infoFilePath))
            {
                XDocument doc = XDocument.Load(infoFilePath);
                // A missing mode element makes XPathSelectElement return null, so reading Value
                // throws.
                string backupInfoMode = doc.XPathSelectElement("//backup_info/mode").Value;
                if (backupInfoMode.Equals("backup_day"))
                {
                    // Kept as the raw target_date text and stored unchanged as ScheduleExecute
                    // below.
                    this.scheduleExecute = doc.XPathSelectElement("//backup_info/target_date").Value;
                }
                else
                {
                    throw new SignageWinException(UploadScheduleData.ErrorCode.FailedGetBackupinfo, "想定外のXML backup_info/mode : " + backupInfoMode);
                }
            }

            // 更新ロジックの実行
            base.LoadFromFolder(Root, scheduleName);

            // スケジュール実行（日指定）情報を登録する。
            IRepository<ScheduleTimeTable> scheduleTimeTableRepo = this.factory.CreateRepository(typeof(ScheduleTimeTable)) as IRepository<ScheduleTimeTable>;

            // The one-time run is tied to the schedule's first time table, and First throws if the
            // schedule has none.
            TimeTable firstTimeTable = this.schedule.TimeTables.First();
            ScheduleTimeTable stt = new ScheduleTimeTable()
            {
                ScheduleId = this.schedule.Id,
                TimeTableId = firstTimeTable.Id,
                ScheduleType = ScheduleKind.OnlyOnce,
                ScheduleExecute = this.scheduleExecute
            };
            scheduleTimeTableRepo.Add(stt);
            // The row is saved to the database first, then also written out by
            // Storage.CreateXmlFile.
            scheduleTimeTableRepo.Save(true);
            Storage.CreateXmlFile(stt);

        }

    }
}
