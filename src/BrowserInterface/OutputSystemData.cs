using System;

namespace SignageWin.BrowserInterface
{
    /// <summary>
    /// システムデータ(バックアップ)出力
    /// </summary>
    public class OutputSystemData : IBrowserInterface
    {
        public string GetInterfaceName()
        {
            return "OutputSystemDataIF.php";
        }

        public bool Request(string parameters, out string responseXml)
        {
            responseXml = ResponseWebIFXmlFactory.CreateFailXml("FAILED_OUTPUT_SYSTEM_DATA");
            return false;
        }
    }
}
