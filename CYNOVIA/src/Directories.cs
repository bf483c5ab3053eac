using System.IO;

namespace CYNOVIA
{
    /// <summary>
    /// Folders of the clients: &lt;program folder&gt;/users/&lt;client id&gt;/ holds the client's settings and
    /// CallXML, and the sub-folders cdr, fax (faxes to send), receivedfax, recordings.
    /// </summary>
    public static class Directories
    {
        public static string GetUsersRootDirectory()
        {
            return Path.Combine(StaticObjects.BaseDirectory, "users");
        }

        public static string GetApplicationDirectory(string clientId)
        {
            return Path.Combine(GetUsersRootDirectory(), clientId);
        }

        public static string GetApplicationCdrDirectory(string clientId)
        {
            return Path.Combine(GetApplicationDirectory(clientId), "cdr");
        }

        public static string GetApplicationFaxDirectory(string clientId)
        {
            return Path.Combine(GetApplicationDirectory(clientId), "fax");
        }

        /// <summary>
        /// Created when missing: received faxes are written into it.
        /// </summary>
        public static string GetApplicationReceivedFaxDirectory(string clientId)
        {
            return CreateIfMissing(Path.Combine(GetApplicationDirectory(clientId), "receivedfax"));
        }

        /// <summary>
        /// Created when missing: recordings are written into it.
        /// </summary>
        public static string GetApplicationRecordingsDirectory(string clientId)
        {
            return CreateIfMissing(Path.Combine(GetApplicationDirectory(clientId), "recordings"));
        }

        static string CreateIfMissing(string directory)
        {
            Directory.CreateDirectory(directory);
            return directory;
        }
    }
}
