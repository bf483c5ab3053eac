/*
 * WCF service contract for softswitch administration. Every Stream operation is bound to an HTTP
 * GET path and returns its response body as a raw stream.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.IO;

namespace CYNOVIA.Softswitch
{
    [ServiceContract]
    internal interface ISoftswitchForAdmin
    {
        /// <summary>
        /// Has no WebGet attribute, so no GET path below reaches this operation.
        /// </summary>
        [OperationContract]
        System.Collections.Generic.List<string> GetRecentSipMessages(int count);

        /// <summary>
        /// The "*" template matches any path, so GetStatus answers every GET that none of the
        /// literal paths below matches.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "*")]
        Stream GetStatus();

        [WebGet(UriTemplate = "/destroycall")]
        [OperationContract]
        Stream DestroyCall();

        [WebGet(UriTemplate = "/destroycontext")]
        [OperationContract]
        Stream DestroyContext();

        [WebGet(UriTemplate = "/settings")]
        [OperationContract]
        Stream GetSettings();

        [WebGet(UriTemplate = "/contexts")]
        [OperationContract]
        Stream GetContexts();

        [WebGet(UriTemplate = "/mediaprocessorinfo")]
        [OperationContract]
        Stream GetMediaProcessorInfo();

        [WebGet(UriTemplate = "/editsettings")]
        [OperationContract]
        Stream EditSettings();

        [WebGet(UriTemplate = "/savesettings")]
        [OperationContract]
        Stream SaveSettings();

     }
}
