using System;

namespace CYNOVIA
{
    /// <summary>
    /// An error in a CallXML script or in the data it refers to.
    /// </summary>
    public class CallXmlException : Exception
    {
        public CallXmlException(string message)
            : base(message)
        {
        }
    }
}
