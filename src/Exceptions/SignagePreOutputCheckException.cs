/*
 * Extends SignageWinException with an output id plus the projector ids and device names of a
 * failed pre-output check; the message defaults to an empty string.
 */
using System.Collections.Generic;

namespace SignageWin.Exceptions
{
    public class SignagePreOutputCheckException : SignageWinException
    {
        public int OutputId { get; set; }
        public IList<int> ProjectorIds { get; set; }

        public IList<string> DeviceNames { get; set; }


        public SignagePreOutputCheckException(string ErrorCode, int OutputId,
            IList<int> ProjectorIds, IList<string> DeviceNames, string ErrorMessage = "") : base(ErrorCode, ErrorMessage)
        {
            this.OutputId = OutputId;
            this.ProjectorIds = ProjectorIds;
            this.DeviceNames = DeviceNames;
        }

    }

}
