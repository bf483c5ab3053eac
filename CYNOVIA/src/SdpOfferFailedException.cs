using System;

namespace CYNOVIA
{
    /// <summary>
    /// The remote side rejected an SDP offer (re-INVITE or UPDATE) with a non-2xx status.
    /// </summary>
    public class SdpOfferFailedException : Exception
    {
        public readonly StatusCode status;
        public readonly string statusText;

        public SdpOfferFailedException(StatusCode status, string statusText)
            : base(string.Format("SDP offer failed: {0} {1}", (int)status, statusText))
        {
            this.status = status;
            this.statusText = statusText;
        }
    }
}
