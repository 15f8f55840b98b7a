namespace SignageWin.Exceptions
{
    /// <summary>
    /// パラメータ不正例外
    /// </summary>
    public class ParameterException : SignageWinException
    {
        /// <summary>
        /// パラメータ不正例外
        /// </summary>
        public ParameterException(string Message) : base("PARAMETER_ERROR", Message) { }
    }
}
