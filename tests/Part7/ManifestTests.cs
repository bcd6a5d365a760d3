/*
 * Reads a SCORM 1.2 content package manifest with XmlSerializer, writes it back and reads it
 * again. The checks confirm that metadata, the LOM record, the item with its mastery score, and
 * the resource with its file survive the second pass.
 */
using System.IO;
using System.Xml.Serialization;
using Veldabex.Ims.ContentPackaging.V1P1;
using Xunit;

namespace Program.Tests.Part7;

public class ManifestTests
{
    /// <summary>
    /// The adlcp prefix carries the mastery score and the SCORM type, and the LOM block is in its
    /// own default namespace.
    /// </summary>
    const string Manifest =
        "<manifest identifier='M1' version='1.0' xmlns:adlcp='http://www.adlnet.org/xsd/adlcp_rootv1p2'>" +
        "<metadata><schema>ADL SCORM</schema><schemaversion>1.2</schemaversion>" +
        "<lom xmlns='http://www.imsglobal.org/xsd/imsmd_rootv1p2p1'><general><title><langstring>Fire safety</langstring></title></general></lom>" +
        "</metadata>" +
        "<organizations default='ORG1'><organization identifier='ORG1'><title>Course</title>" +
        "<item identifier='I1' identifierref='R1' isvisible='true'><title>Lesson 1</title><adlcp:masteryscore>80</adlcp:masteryscore></item>" +
        "</organization></organizations>" +
        "<resources><resource identifier='R1' type='webcontent' adlcp:scormtype='sco' href='index.html'><file href='index.html'/></resource></resources>" +
        "</manifest>";

    [Fact]
    public void ManifestReadsAndWritesBackWithItsLomRecord()
    {
        var serializer = new XmlSerializer(typeof(manifestType));
        var read = (manifestType)serializer.Deserialize(new StringReader(Manifest));
        var written = new StringWriter();
        serializer.Serialize(written, read);
        // Asserts run on the second read, so each value must survive serialization as well as
        // parsing.
        var again = (manifestType)serializer.Deserialize(new StringReader(written.ToString()));

        Assert.Equal("1.2", again.metadata.schemaversion);
        // Both properties give the same object, so either name reaches the LOM record.
        Assert.Same(again.metadata.lom_global_v1p2p1, again.metadata.lom);
        // The LOM content is kept as raw XML elements in Any, so its first element is general with
        // the title text inside.
        Assert.Equal("general", again.metadata.lom.Any[0].LocalName);
        Assert.Contains("Fire safety", again.metadata.lom.Any[0].InnerText);
        itemType item = again.organizations[0].organization[0].item[0];
        Assert.Equal("Lesson 1", item.title);
        Assert.Equal("80", item.masteryscore);
        Assert.Equal("sco", again.resources[0].resource[0].scormtype);
        Assert.Equal("index.html", again.resources[0].resource[0].file[0].href);
    }
}
