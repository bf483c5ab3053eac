using System;

namespace CYNOVIA
{
    /// <summary>
    /// A fax operation failed.
    /// </summary>
    public class FaxFailureException : Exception
    {
        public FaxFailureException(string message)
            : base(message)
        {
        }
    }
}
