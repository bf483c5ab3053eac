/*
 * Location meaning media is processed inside this process; it reports no host names, and
 * theInstance is a shared instance.
 */
using System.Collections.Generic;

namespace CYNOVIA.Softswitch
{
    public class InprocessMediaProcessorLocation : IMediaProcessorLocation
    {
        List<string> IMediaProcessorLocation.HostNames
        {
            get { return new List<string>(); }
        }

        public static InprocessMediaProcessorLocation theInstance = new InprocessMediaProcessorLocation();

        public override string ToString()
        {
            return "inprocess";
        }
    }
}
