using System;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace CYNOVIA.Application
{
    /// <summary>
    /// Clients are the folders under the users root directory: the folder name is the client id
    /// (the called number), and the folder holds the client's settings (UserSettings XML) and its
    /// CallXML script.
    /// </summary>
    public class ClientFoldersDatabase : IDatabaseForCallXmlRuntime
    {
        public const string settingsFileName = "settings.xml";
        public const string callXmlFileName = "callxml.xml";

        readonly IOutboundRouter router;

        public ClientFoldersDatabase(IOutboundRouter router)
        {
            this.router = router;
        }

        /// <summary>
        /// Completes with null when no client folder has the called number as its name.
        /// </summary>
        public IAsyncResult BeginGetInboundRoute(string callerId, AbstractCallUri calledId, FileCache callXmlFileCache, AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback);
            string clientId = calledId.User;
            if (!IsClient(clientId))
            {
                op.completedSynchronously = true;
                op.DoCallback(null);
                return op;
            }

            string directory = Directories.GetApplicationDirectory(clientId);
            callXmlFileCache.BeginGetCachedFile(Path.Combine(directory, settingsFileName), ar =>
            {
                try
                {
                    UserSettings settings = new UserSettings(GetText(callXmlFileCache.EndGetCachedFile(ar)));
                    callXmlFileCache.BeginGetCachedFile(Path.Combine(directory, callXmlFileName), ar2 =>
                    {
                        try
                        {
                            FileCache.CachedFile callXmlFile = callXmlFileCache.EndGetCachedFile(ar2);
                            XDocument callXml = XDocument.Parse(GetText(callXmlFile));
                            op.DoCallback(new ClientDataForCallXmlRuntime(clientId, settings, router,
                                callXml.Root, new Uri(Path.GetDirectoryName(callXmlFile.OpenedFileName))));
                        }
                        catch (Exception exc)
                        {
                            op.DoCallbackWithException(exc);
                        }
                    });
                }
                catch (Exception exc)
                {
                    op.DoCallbackWithException(exc);
                }
            });
            return op;
        }

        public AbstractClientDataForCallXmlRuntime EndGetInboundRoute(IAsyncResult ar)
        {
            return (AbstractClientDataForCallXmlRuntime)Operation.End(ar);
        }

        /// <summary>
        /// The id must be the name of one of the folders, so a number cannot point outside them.
        /// </summary>
        static bool IsClient(string clientId)
        {
            string root = Directories.GetUsersRootDirectory();
            if (String.IsNullOrEmpty(clientId) || !Directory.Exists(root))
                return false;
            foreach (string directory in Directory.GetDirectories(root))
                if (Path.GetFileName(directory) == clientId)
                    return true;
            return false;
        }

        /// <summary>
        /// Text of a file in UTF-8, or in UTF-16 when it starts with a byte order mark.
        /// </summary>
        static string GetText(FileCache.CachedFile file)
        {
            using (StreamReader reader = new StreamReader(new MemoryStream(file.Data), Encoding.UTF8, true))
                return reader.ReadToEnd();
        }
    }
}
