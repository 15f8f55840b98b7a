/*
 * Extends SignageWinException with the output and projector identifiers that a network error
 * relates to, both set in the constructor.
 */
namespace SignageWin.Exceptions
{
    public class SignageNetworkException : SignageWinException
    {
        public int OutputId { get; set; }
        public int ProjectorId { get; set; }

        public SignageNetworkException(string ErrorCode, int OutputId, 
            int ProjectorId, string Message) : base(ErrorCode, Message)
        {
            this.OutputId = OutputId;
            this.ProjectorId = ProjectorId;
        }
    }

}
