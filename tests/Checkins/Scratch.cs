using System;
using System.Configuration;
using Xunit;
namespace synchronizer.Tests.Checkins
{
    public class ScratchLog
    {
        static void P(string s) { Console.WriteLine(s + ": " + (ConfigurationManager.ConnectionStrings["SyncProfileContextConnection"] != null)); }
        [Fact] public void Run()
        {
            new DatabaseTests();
            P("start");
            var c = new synchronizer.Services.CryptoService();
            P("crypto");
            var controller = new synchronizer.Controllers.CheckinsController(null, c, null, null, null);
            P("controller");
            var t = new CheckinsTests();
            P("ctor");
            try { t.AWrongKeyOrAnUnknownJiraUrlIsAnsweredWithTheError(); } catch (Exception e) { Console.WriteLine(e.Message); }
            P("wrong");
            try { t.ScannedGitCommitsAreServedToTheAddOnForTheirIssue(); } catch (Exception e) { Console.WriteLine(e.Message); }
            P("job");
        }
    }
}
