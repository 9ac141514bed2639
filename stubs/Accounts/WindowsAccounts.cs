// Stand-in for the Windows account check (LogonUser against the machine or its domain), which
// can't be had here: the accounts of this machine's stand-in are the lines "DOMAIN\user:password"
// (or "user:password") of the file named by the appSetting "standInAccountsFile", relative to the site root.
using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace synchronizer.Security.MembershipProviders
{
    public static class WindowsAccounts
    {
        public static bool Validate(string domain, string userName, string password)
        {
            var file = ConfigurationManager.AppSettings["standInAccountsFile"];
            if (string.IsNullOrEmpty(file))
            {
                return false;
            }

            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            var name = string.IsNullOrEmpty(domain) ? userName : domain + "\\" + userName;
            return File.Exists(path) && File.ReadAllLines(path)
                .Select(line => line.Split(new[] { ':' }, 2))
                .Any(parts => parts.Length == 2
                              && string.Equals(parts[0].Trim(), name, StringComparison.OrdinalIgnoreCase)
                              && parts[1] == password);
        }
    }
}
