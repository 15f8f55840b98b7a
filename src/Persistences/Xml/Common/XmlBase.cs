using System;

namespace SignageWin.Persistences.Xml.Common
{
    /// <summary>
    /// XMLファイルクラスの基底クラスです。
    /// </summary>
    [Serializable]
    public abstract class XmlBase
    {
    }
}
