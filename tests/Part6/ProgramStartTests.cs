/*
 * Starts the sessions console program under mono from the folder of the data layer assembly. It
 * then checks from its combined output and exit code that, without a reachable SQL Server, it logs
 * its start, its version and the database error, and still exits with code 0.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Program.Tests.Part6;

public class ProgramStartTests
{
    [Fact]
    public void WithoutSqlServerTheProgramLogsItsStartAndTheDatabaseErrorAndEndsCleanly()
    {
        // The executable is looked up next to the assembly that contains DataLayerDb.
        string exe = Path.Combine(Path.GetDirectoryName(typeof(Veldabex.BizObjects.Tas.DataLayers.DataLayerDb).Assembly.Location), "DrasaNixSessions.exe");
        var start = new ProcessStartInfo("mono", "\"" + exe + "\"")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe)
        };
        using (Process p = Process.Start(start))
        {
            // Both streams are read to the end before waiting, so the log text is complete when it
            // is checked.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("DrasaNixSessions started", output);
            Assert.Contains("Version is 1.0.0.0", output);
            Assert.Contains("Database version is", output);
            Assert.Contains("Removing unused test sessions...", output);
            // The SQL exception is expected as a logged error line, while the last assert rules
            // out an unhandled crash.
            Assert.Contains("ERROR DrasaNixSessions.Program - System.Data.SqlClient.SqlException", output);
            Assert.DoesNotContain("Unhandled Exception", output);
        }
    }
}
