/*
 * Defines the exception raised when a media operation cannot get enough streams.
 */
using System;
using System.ServiceModel;
using System.Security.Principal;
using System.Web;

namespace CYNOVIA.Softswitch
{
    public class NotEnoughStreamsException: ApplicationException
    {
        public NotEnoughStreamsException(string message)
            : base(message)
        {
        }
    }
}
