/*
 * Supplies HTTP basic credentials to a WebRequest in two ways: as a NetworkCredential and as an
 * Authorization header that is sent with the first request.
 */
using System;
using System.Net;
using System.Text;

namespace synchronizer.Client
{
    public class BasicAuth : IAuthentication
    {
        public static BasicAuth Create(string user, string password, string domain = null)
        {
            return new BasicAuth
                       {
                           User = user,
                           Password = password,
                           Domain = domain
                       };
        }

        public string User { get; set; }

        public string Password { get; set; }
        public string Domain { get; set; }

        public void SetAuthentication(WebRequest req)
        {
            req.Credentials = string.IsNullOrEmpty(Domain) ? new NetworkCredential(User, Password) : new NetworkCredential(User, Password, Domain);
            // With a null user or password only the credential object is set and no Authorization
            // header is added.
            if ((User == null) || (Password == null))
                return;

            // Example: user "a" and password "b" give "a:b", Base64 "YTpi", so the header is
            // "Basic YTpi".
            var svcCredentials = User + ":" + Password;
            svcCredentials = Convert.ToBase64String(ASCIIEncoding.Default.GetBytes(svcCredentials));
            req.Headers["Authorization"] = "Basic " + svcCredentials;
        }

    }
}
