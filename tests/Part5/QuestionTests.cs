/*
 * Round-trips every question kind through XML and checks its scoring, with helpers that
 * CategoryTests also imports. Xml and Reader serialise and parse, NewQuestion wraps one question
 * part with a German text, and Choice builds choice parts whose correct options are chosen by
 * index. Kinds supplies the theory with a part, a right answer and a wrong answer for each kind.
 * The theory checks that the XML survives a round trip, that only the right answer matches a
 * specification, and that the right answer scores above zero and the wrong one does not.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Questions;
using Xunit;

namespace Program.Tests.Part5;

public class QuestionTests
{
    /// <summary>
    /// The XML declaration is omitted so results compare as bare elements; null options fall back
    /// to SerializeOptions.Default.
    /// </summary>
    internal static string Xml(IXmlSerializable o, SerializeOptions options = null)
    {
        var sb = new StringBuilder();
        using (var w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            o.ToXml(w, options ?? SerializeOptions.Default);
        return sb.ToString();
    }

    /// <summary>
    /// MoveToContent places the reader on the root element before a NewFromXml call reads it.
    /// </summary>
    internal static XmlReader Reader(string xml)
    {
        var r = XmlReader.Create(new StringReader(xml));
        r.MoveToContent();
        return r;
    }

    internal static Question NewQuestion(Question.QuestionType type, QuestionPart part)
    {
        Question q = Question.New();
        q.Type = type;
        q.AddMultilingualText(MultilingualText.New("Frage", 1031));
        q.AddQuestionElement(part);
        return q;
    }

    /// <summary>
    /// Adds one answer option and one specification for each index from 0 to options-1, marking a
    /// specification correct when its index is listed. For example, Choice(3, 0, 2) marks the first
    /// and third of three options.
    /// </summary>
    internal static QuestionPartChoice Choice(int options, params int[] correct)
    {
        QuestionPartChoice qpc = QuestionPartChoice.New();
        for (int i = 0; i < options; i++)
        {
            AnswerPartChoice apc = AnswerPartChoice.New();
            apc.AddMultilingualText(MultilingualText.New("Antwort " + i, 1031));
            apc.SetAnswerElement(AnswerElementChoice.New());
            qpc.AddAnswerPart(apc);
            qpc.AnswerSpecifications.Add(AnswerChoiceSpecification.New(AnswerChoice.New(apc.Id), correct.Contains(i)));
        }
        return qpc;
    }

    // every kind of question: the part, a right answer and a wrong one
    public static IEnumerable<object[]> Kinds()
    {
        // Choice(3, 1) makes option 1 right and option 0 wrong.
        QuestionPartChoice single = Choice(3, 1);
        yield return new object[] { Question.QuestionType.SingleChoice, single, AnswerChoice.New(single.AnswerParts[1].Id), AnswerChoice.New(single.AnswerParts[0].Id) };
        QuestionPartChoice chained = Choice(2, 0);
        yield return new object[] { Question.QuestionType.ChainedSingleChoice, chained, AnswerChoice.New(chained.AnswerParts[0].Id), AnswerChoice.New(chained.AnswerParts[1].Id) };
        QuestionPartChoice multiple = Choice(3, 0, 2);
        yield return new object[] { Question.QuestionType.MultipleChoice, multiple, AnswerChoice.New(multiple.AnswerParts[2].Id), AnswerChoice.New(multiple.AnswerParts[1].Id) };
        QuestionPartChoice pulldown = Choice(2, 1);
        yield return new object[] { Question.QuestionType.ClozePulldown, pulldown, AnswerChoice.New(pulldown.AnswerParts[1].Id), AnswerChoice.New(pulldown.AnswerParts[0].Id) };

        QuestionPartValue number = QuestionPartValue.New();
        number.SubType = QuestionPartValue.ValueSubType.Numeric;
        number.AnswerElement = AnswerElementValue.New();
        // The number specification is built from 41 and 43; it accepts 42 and rejects 7.
        number.AnswerSpecifications.Add(AnswerValueNumberSpecification.New(AnswerValueNumber.New(41, 43)));
        yield return new object[] { Question.QuestionType.Value, number, AnswerValueNumber.New(42), AnswerValueNumber.New(7) };
        QuestionPartValue gap = QuestionPartValue.New();
        gap.SubType = QuestionPartValue.ValueSubType.Text;
        gap.AnswerElement = AnswerElementValue.New();
        gap.AnswerSpecifications.Add(AnswerValueTextSpecification.New(AnswerValueText.New("Berlin", 1031)));
        yield return new object[] { Question.QuestionType.Cloze, gap, AnswerValueText.New("Berlin", 1031), AnswerValueText.New("Bonn", 1031) };

        QuestionPartOpen open = QuestionPartOpen.New();
        open.AnswerElement = AnswerElementOpen.New();
        AnswerOpenSpecification keywords = AnswerOpenSpecification.New(AnswerValueText.New("Photosynthese", 1031));
        // The keyword 'Licht' lets 'Mit Licht' count as right even though it differs from the
        // model answer 'Photosynthese'.
        keywords.KeyWords = PlainMultilingualText.New("Licht", 1031);
        open.AnswerSpecifications.Add(keywords);
        yield return new object[] { Question.QuestionType.Open, open, AnswerValueText.New("Mit Licht", 1031), AnswerValueText.New("Osmose", 1031) };

        QuestionPartHotspot hotspot = QuestionPartHotspot.New();
        hotspot.AnswerElement = AnswerElementHotspot.New(MultilingualBinary.New(Binary.New("iVBORw0KGgo=", "map.png", "image/png"), 1031));
        // The hotspot specification is built from 100, 100, 10; a click at 104, 97 counts as right
        // and one at 300, 20 does not.
        hotspot.AnswerSpecifications.Add(AnswerHotspotSpecification.New(AnswerHotspot.New(100, 100, 10)));
        yield return new object[] { Question.QuestionType.Hotspot, hotspot, AnswerHotspot.New(104, 97, 1), AnswerHotspot.New(300, 20, 1) };

        QuestionPartMapping mapping = Helper.BasicMappingQuestion();
        AnswerMapping spd = (AnswerMapping)mapping.AnswerSpecifications[0].Answer;
        // The wrong mapping swaps the source and target of the correct pair.
        yield return new object[] { Question.QuestionType.Mapping, mapping, AnswerMapping.New(spd.SourceId, spd.TargetId), AnswerMapping.New(spd.TargetId, spd.SourceId) };
    }

    [Theory]
    [MemberData(nameof(Kinds))]
    public void QuestionRoundTripsAndScoresItsAnswer(Question.QuestionType type, QuestionPart part, Answer right, Answer wrong)
    {
        Question q = NewQuestion(type, part);

        string xml = Xml(q);
        Question back = Question.NewFromXml(Reader(xml), SerializeOptions.Default);
        // Serialising the parsed question again must give exactly the same XML.
        Assert.Equal(xml, Xml(back));
        Assert.Equal(type, back.Type);

        // The question holds one element, its part, and scoring is checked on the parsed copy.
        QuestionPart backPart = (QuestionPart)back.QuestionElements[0];
        Assert.True(backPart.AnswerSpecifications.Any(s => s.IsCorrectAnswer(right)));
        Assert.False(backPart.AnswerSpecifications.Any(s => s.IsCorrectAnswer(wrong)));

        backPart.SetAnswers(new List<Answer> { right });
        Assert.True(back.GetPoints() > 0);
        backPart.SetAnswers(new List<Answer> { wrong });
        Assert.True(back.GetPoints() <= 0);
    }

    [Fact]
    public void CombinedQuestionSumsTheRatingsOfItsQuestions()
    {
        Question first = NewQuestion(Question.QuestionType.SingleChoice, Choice(2, 0));
        Question second = NewQuestion(Question.QuestionType.MultipleChoice, Choice(2, 0, 1));
        Question combined = Question.New();
        combined.Type = Question.QuestionType.Combined;
        combined.AddQuestionElement(first);
        combined.AddQuestionElement(second);

        // A combined question holds two whole questions as its elements and survives the XML round
        // trip.
        Question back = Question.NewFromXml(Reader(Xml(combined)), SerializeOptions.Default);
        Assert.Equal(Xml(combined), Xml(back));
        // 3 is the sum of the two questions' maxima.
        Assert.Equal(3, back.GetPointsMax());
    }

    [Fact]
    public void AtomicPartWithALimitScoresTheLimitWhenAnsweredRight()
    {
        QuestionPartChoice part = Choice(3, 0, 2);
        Question q = NewQuestion(Question.QuestionType.MultipleChoice, part);
        // With atomic rating and the threshold at the part's own maximum, choosing both correct
        // options scores the limit, 4. Choosing only one of them scores 0.
        part.RatingAtomic = true;
        part.RatingThreshold = part.GetPointsMax();
        part.RatingLimit = 4;

        part.SetAnswers(new List<Answer> { AnswerChoice.New(part.AnswerParts[0].Id), AnswerChoice.New(part.AnswerParts[2].Id) });
        Assert.Equal(4, part.GetScoringMax());
        Assert.Equal(4, q.GetPoints());
        part.SetAnswers(new List<Answer> { AnswerChoice.New(part.AnswerParts[0].Id) });
        Assert.Equal(0, q.GetPoints());
    }
}
