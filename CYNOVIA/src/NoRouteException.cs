using System;

namespace CYNOVIA
{
    /// <summary>
    /// No outbound route was found for the number.
    /// </summary>
    public class NoRouteException : Exception
    {
        public NoRouteException(string number)
            : base(string.Format("no route for number '{0}'", number))
        {
        }
    }
}
