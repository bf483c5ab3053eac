using System;

namespace CYNOVIA
{
    /// <summary>
    /// The native library does not match this build (or could not be loaded).
    /// </summary>
    public class InvalidDllVersionException : Exception
    {
        public InvalidDllVersionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
