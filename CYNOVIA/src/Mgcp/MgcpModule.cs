using System;
using System.Threading;

namespace CYNOVIA.Mgcp
{
    /// <summary>
    /// The identifiers of the MGCP commands of this process. The MGCP engine itself is not part of this build.
    /// </summary>
    public static class MgcpModule
    {
        /// <summary>
        /// The call id (32 hexadecimal digits) of every connection this process creates.
        /// </summary>
        public static readonly string CallID = Guid.NewGuid().ToString("N").ToUpper();

        private static int lastTransactionId;

        /// <summary>
        /// A new transaction id, 1 to 999999999 (RFC 3435).
        /// </summary>
        public static int GetId()
        {
            int id = Interlocked.Increment(ref lastTransactionId);
            return (int)((uint)id % 999999999u) + 1;
        }
    }
}
