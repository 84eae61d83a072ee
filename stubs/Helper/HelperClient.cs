// Stand-in for the client of the WMI helper program, which is not among these sources and can't
// be had. This machine has no Windows network identities, so TryNetworkIdentity answers false and
// WmiQueryObject goes the direct way; RunQuery and Run are not reached then.
using System;

namespace Helper
{
    public static class HelperClient
    {
        private const string NoHelperMessage = "There is no WMI helper here.";

        public static bool TryNetworkIdentity(string domain, string username, out string credUser, out string credPass)
        {
            credUser = null;
            credPass = null;
            return false;
        }

        public static string RunQuery(string domain, string serverAddress, string username, string password, string wql)
        {
            throw new NotSupportedException(NoHelperMessage);
        }

        public static string Run(string domain, string serverAddress, string username, string password,
            string saveFilePath, string wql, int maxCount, int watchDogTimeout)
        {
            throw new NotSupportedException(NoHelperMessage);
        }
    }
}
