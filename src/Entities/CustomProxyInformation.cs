/*
 * Splits a proxy string into a server address and optional credentials taken from a user:password@
 * part; without an @ the whole string is the address and Credentials stays null.
 */
using System.Net;

namespace Tulpep.Boardgent.Utils.Entities
{
    public class CustomProxyInformation
    {
        public string ServerAddress { get; set; }

        public NetworkCredential Credentials { get; set; }

        public CustomProxyInformation(string proxy)
        {
            if (proxy.Contains("@"))
            {
                var serverStartPosition = proxy.Contains("://") ? proxy.IndexOf("://") + 3 : 0;
                var credentialsEndPosition = proxy.LastIndexOf("@");
                var credentials = proxy.Substring(serverStartPosition, credentialsEndPosition - serverStartPosition);
                // Splitting at the first colon lets a password hold colons, and the last @ lets
                // credentials hold @.
                var usernameEndPosition = credentials.IndexOf(":");
                var username = credentials.Substring(0, usernameEndPosition);
                var password = credentials.Substring(usernameEndPosition + 1);
                Credentials = new NetworkCredential(username, password);
                this.ServerAddress = proxy.Replace(credentials + "@", string.Empty);
                return;
            }

            Credentials = null;
            this.ServerAddress = proxy;
        }
    }
}
