/*
 * Tests of AdministratorsMembershipProvider: the constructor writes an accounts file, which the
 * tests use as the known valid accounts, and an App_Data/administrators.txt that lists only the
 * admin account. Log-on needs a matching password, and the admin flag needs a listed account.
 */
using System;
using System.IO;
using synchronizer.Security.MembershipProviders;
using Xunit;

namespace synchronizer.Tests
{
    /// <summary>
    /// Log-on: a valid account gets in as administrator only when App_Data/administrators.txt lists it.
    /// </summary>
    public class LogOnTests
    {
        private readonly AdministratorsMembershipProvider provider = new AdministratorsMembershipProvider();

        public LogOnTests()
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(baseDirectory, "App_Data"));
            File.WriteAllText(Path.Combine(baseDirectory, "test-accounts.txt"), "WORKGROUP\\admin:admin-pass\nWORKGROUP\\viewer:viewer-pass\n");
            // Listed in a different case from the accounts file, so the passing test below shows
            // the match ignores case.
            File.WriteAllText(Path.Combine(baseDirectory, "App_Data", "administrators.txt"), "workgroup\\ADMIN\n");
        }

        [Fact]
        public void ListedAccountLogsOnAsAdministrator()
        {
            Assert.True(provider.ValidateUserAndCheckIfAdmin("admin", "WORKGROUP", "admin-pass", out var isAdmin));
            Assert.True(isAdmin);
        }

        [Fact]
        public void UnlistedAccountIsValidButNoAdministrator()
        {
            Assert.True(provider.ValidateUserAndCheckIfAdmin("viewer", "WORKGROUP", "viewer-pass", out var isAdmin));
            Assert.False(isAdmin);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            Assert.False(provider.ValidateUserAndCheckIfAdmin("admin", "WORKGROUP", "wrong", out var isAdmin));
            // A refused log-on also clears the admin flag.
            Assert.False(isAdmin);
            // The help text points users to the file that grants administrator rights.
            Assert.Contains("administrators.txt", provider.GetHelpText());
        }
    }
}
