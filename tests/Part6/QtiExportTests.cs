/*
 * Exports choice questions as QTI XML and checks the item's title, response cardinality,
 * correct-answer values, choice count and maximum choices. Export writes through the factory's
 * exporter into a string and parses the result again for the asserts. Open questions get no
 * exporter.
 */
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Program.Tests.Part5;
using Veldabex.BizObjects.Tas.Questions;
using Xunit;

namespace Program.Tests.Part6;

public class QtiExportTests
{
    /// <summary>
    /// Writes the item for language 1031 into a StringBuilder; disposing the writer flushes it
    /// before the text is parsed.
    /// </summary>
    static XElement Export(Question q)
    {
        var sb = new StringBuilder();
        using (XmlWriter w = XmlWriter.Create(sb))
            new QuestionExporterFactoryQTI().GetExporter(q).WriteXML(w, 1031);
        return XElement.Parse(sb.ToString());
    }

    [Fact]
    public void ChoiceQuestionsExportAsQtiItemsWithTheirCorrectAnswersAndOtherKindsNot()
    {
        QuestionPartChoice single = QuestionTests.Choice(3, 1);
        Question q = QuestionTests.NewQuestion(Question.QuestionType.SingleChoice, single);
        q.Name = PlainMultilingualText.New("Chemie", 1031);
        XElement item = Export(q);
        XNamespace qti = "http://www.imsglobal.org/xsd/imsqti_v2p0";
        Assert.Equal("Chemie", (string)item.Attribute("title"));
        Assert.Equal("single", (string)item.Element(qti + "responseDeclaration").Attribute("cardinality"));
        // With three answers and index 1 correct, the single value element holds the id of answer
        // 1.
        Assert.Equal(new[] { single.AnswerParts[1].Id.ToString() }, item.Descendants(qti + "value").Select(v => v.Value));
        Assert.Equal(3, item.Descendants(qti + "simpleChoice").Count());
        // A single-choice item allows one choice.
        Assert.Equal("1", (string)item.Descendants(qti + "choiceInteraction").Single().Attribute("maxChoices"));

        QuestionPartChoice multiple = QuestionTests.Choice(3, 0, 2);
        Question m = QuestionTests.NewQuestion(Question.QuestionType.MultipleChoice, multiple);
        m.Name = PlainMultilingualText.New("Physik", 1031);
        XElement mItem = Export(m);
        Assert.Equal("multiple", (string)mItem.Element(qti + "responseDeclaration").Attribute("cardinality"));
        // Choice(3, 0, 2) marks answers 0 and 2, so the multiple-choice item lists two correct
        // values.
        Assert.Equal(2, mItem.Descendants(qti + "value").Count());

        // The factory returns null for an open question instead of throwing.
        Assert.Null(new QuestionExporterFactoryQTI().GetExporter(QuestionTests.NewQuestion(Question.QuestionType.Open, QuestionPartOpen.New())));
    }
}
