/*
 * Checks the two failure results of importing a question package from a file: a missing file and a
 * minimal package file give different results.
 */
using System;
using System.IO;
using Veldabex.BizObjects.Tas.Questions;
using Xunit;

namespace Program.Tests.Part6;

public class QuestionsImportTests
{
    [Fact]
    public void AMissingPackageGivesAnEmptyInfoAndAPackageTheDatabaseCannotStoreGivesNone()
    {
        QuestionsImport import = new QuestionsImport(Guid.NewGuid(), 1, "trainer", 1031, "imp", false);
        QuestionsImport.PackageInfo missing = import.ImportFromFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));
        // A file that does not exist yields a PackageInfo whose question count is -1.
        Assert.Equal(-1, missing.NrQuestions);

        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        File.WriteAllText(file, "<Veldabex FileVersion=\"2\"/>");
        // A file holding only the root element with a file version yields null. Per the test name,
        // this is the case where the database cannot store the package.
        Assert.Null(import.ImportFromFile(file));
        File.Delete(file);
    }
}
