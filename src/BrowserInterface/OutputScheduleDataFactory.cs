/*
 * Chooses the output handler for a schedule export from the OutputTo parameter. "LAN" gives a
 * LanOutput and "SD" gives an SdOutput, both built from the same parameter and factory. Any other
 * value raises a SignageWinException that names the OutputTo parameter.
 */
using System;
using SignageWin.Exceptions;
using SignageWin.Persistences;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// スケジュール出力データファクトリクラス
    /// </summary>
    class OutputScheduleDataFactory
    {
        /// <summary>
        /// スケジュールデータ生成メソッド
        /// </summary>
        /// <param name="parameter">パラメータ</param>
        /// <param name="factory">ファクトリ</param>
        /// <returns>スケジュールデータ</returns>
        internal static AbstractOutput Create(Parameter parameter, RegContentFactory factory)
        {
            // The checks below are exact, case-sensitive matches, so a value such as "lan" or "SD
            // " falls through to the error.
            string outputTo = parameter[OutputScheduleData.ParameterName.OutputTo];

            //LANの場合
            if (outputTo.Equals("LAN"))
                return new LanOutput(parameter, factory);
            //SDの場合
            if (outputTo.Equals("SD"))
                return new SdOutput(parameter, factory);

            //それ以外の場合はエラー
            throw new SignageWinException(OutputScheduleData.ErrorCode.InvalidOutputTo, OutputScheduleData.ParameterName.OutputTo);
        }
    }
}
