/*
 * Checks that SCORM data refuses element names it has no computed value for, giving error 401, and
 * that error codes map to their texts, with a fallback text for unknown codes.
 */
using System;
using Veldabex.Scorm;
using Xunit;

namespace Program.Tests.Part7;

public class ScormDataTests
{
    [Fact]
    public void NamesWithoutAComputedValueAreRefusedWithScorm12Error401()
    {
        var data = new ScormData(Guid.NewGuid(), "sco_1");
        Assert.Equal("Not implemented error", Assert.Throws<ScormError>(() => data.GetValue("cmi.core.lesson_status")).Message);
        // A name with a target suffix that has no computed value is refused the same way.
        Assert.Equal("Not implemented error", Assert.Throws<ScormError>(() => data.GetValue("cmi.unknown.{target=sco_2}")).Message);

        Assert.Equal("No error", ScormError.GetErrorString(0));
        Assert.Equal("Not implemented error", ScormError.GetErrorString(401));
        Assert.Equal("Element is read only", ScormError.GetErrorString(403));
        // A code with no text of its own gets "Unknown error".
        Assert.Equal("Unknown error", ScormError.GetErrorString(999));
    }
}
