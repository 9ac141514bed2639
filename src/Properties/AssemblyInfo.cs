using System.Reflection;

[assembly: AssemblyTitle("synchronizer")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "App_Data/config.Release.log4net", Watch = true)]
