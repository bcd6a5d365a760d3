/*
 * Tests question categories using the QuestionTests helpers. A category tree with a topic level
 * must serialise back to the same XML and find the path to a question. A test's question pool must
 * follow changes to its category when the pools are rebuilt.
 */
using System.Linq;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Xunit;
using static Program.Tests.Part5.QuestionTests;

namespace Program.Tests.Part5;

public class CategoryTests
{
    [Fact]
    public void CategoryTreeRoundTripsAndFindsItsQuestions()
    {
        QuestionCategory root = QuestionCategory.New(PlainMultilingualText.New("Fragen", 1031));
        QuestionCategoryTopic topic = QuestionCategoryTopic.New(PlainMultilingualText.New("Recht", 1031));
        QuestionCategory chapter = QuestionCategory.New(PlainMultilingualText.New("Kapitel 1", 1031));
        // Root, topic and chapter form three levels, and the question sits in the chapter.
        root.AddChild(topic);
        topic.AddChild(chapter);
        Question q = NewQuestion(Question.QuestionType.SingleChoice, Choice(2, 0));
        chapter.AddQuestion(q);

        string xml = Xml(root);
        QuestionCategory back = QuestionCategory.NewFromXml(Reader(xml), SerializeOptions.Default);
        // Serialising the parsed tree gives the same XML, and the topic child is read back as
        // QuestionCategoryTopic rather than a plain category.
        Assert.Equal(xml, Xml(back));
        Assert.Equal(new[] { "Fragen", "Recht", "Kapitel 1" }, back.GetPathToQuestion(q.Id).Select(c => c.Name.GetText(1031)));
        Assert.IsType<QuestionCategoryTopic>(back.Children[0]);
    }

    [Fact]
    public void TestPoolsFollowTheQuestionsOfTheirCategory()
    {
        QuestionCategoryTopic topic = QuestionCategoryTopic.New(PlainMultilingualText.New("Recht", 1031));
        QuestionCategory chapter = QuestionCategory.New(PlainMultilingualText.New("Kapitel 1", 1031));
        topic.AddChild(chapter);
        Question first = NewQuestion(Question.QuestionType.SingleChoice, Choice(2, 0));
        chapter.AddQuestion(first);
        Test t = Test.New();
        t.TestParts.Add(TestPart.New());
        // The test needs a part before a category can be added, so one TestPart is added first.
        t.AddQuestionCategory(chapter, topic, 1, false);
        Assert.Equal(new[] { first.Id }, t.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Randomly));

        Question second = NewQuestion(Question.QuestionType.SingleChoice, Choice(2, 0));
        chapter.AddQuestion(second);
        chapter.RemoveQuestionId(first.Id);
        // After the chapter's question is swapped, rebuilding reports a change and the pool holds
        // only the new question. A second rebuild finds nothing to change and returns false.
        Assert.True(t.RebuildQuestionPools(topic));
        Assert.Equal(new[] { second.Id }, t.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Randomly));
        Assert.False(t.RebuildQuestionPools(topic));
    }
}
