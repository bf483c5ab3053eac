/*
 * Location for media handled by a SIP user agent on one remote host, named in ToString as
 * SipUa@host.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIA.Softswitch
{
    class SipUaMediaProcessorLocation : IMediaProcessorLocation
    {
        private readonly string remoteHostName;

        List<string> IMediaProcessorLocation.HostNames
        {
            // A new one-element list per call, so callers cannot change the stored host name
            // through it.
            get { return new List<string>(1) { remoteHostName }; }
        }

        public SipUaMediaProcessorLocation(string remoteHostName)
        {
            this.remoteHostName = remoteHostName;
        }

        public override string ToString()
        {
            return String.Format("SipUa@{0}", remoteHostName);
        }
    }
}
