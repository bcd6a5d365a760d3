using System.Reflection;

// log4net reads its configuration from DrasaNixSessions.exe.config
[assembly: log4net.Config.XmlConfigurator(Watch = true)]

[assembly: AssemblyTitle("DrasaNixSessions")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]
