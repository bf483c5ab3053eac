using System;

namespace CYNOVIA
{
    /// <summary>
    /// The softswitch is overloaded: a new call or announcement is refused.
    /// </summary>
    public class InsufficientResourcesException : Exception
    {
        public InsufficientResourcesException(string message)
            : base(message)
        {
        }
    }
}
