using Xunit;
namespace synchronizer.Tests.Checkins
{
    public class ScratchLog
    {
        [Fact] public void Run()
        {
            new DatabaseTests();
            log4net.LogManager.GetLogger(typeof(synchronizer.Services.CheckinsScanningService));
            var a = new log4net.Appender.ConsoleAppender { Layout = new log4net.Layout.PatternLayout("%level %logger - %message %exception%newline") };
            a.ActivateOptions();
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(synchronizer.Services.CheckinsScanningService).Assembly), a);
            new CheckinsTests().ScannedGitCommitsAreServedToTheAddOnForTheirIssue();
        }
    }
}
