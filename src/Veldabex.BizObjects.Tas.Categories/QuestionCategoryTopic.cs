/*
 * Represents a topic-type question category that may hold a nested SubjectGroup category. The
 * subject group is serialized inline: ToXml wraps the nested category's own XML in a SubjectGroup
 * element, and FromXml hands the inner element to QuestionCategory.NewFromXml. Copies made through
 * Clone or CloneWithQuestions clone the subject group as well, so a copy does not share it with
 * its source. FindByQuestion uses a data layer to walk from a question's parent category up the
 * parent chain to the nearest topic.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.DataLayers;

namespace Veldabex.BizObjects.Tas.Categories
{
  /// <summary>
  /// business object for a question category of type topic
  /// </summary>
  [Serializable]
  public class QuestionCategoryTopic : QuestionCategory, ICloneable
  {
    #region data

    #region fields
    #endregion

    #region XML tags
    private const string XML_TAG_ROOT = @"QuestionCategoryTopic";
    private const string XML_TAG_SUBJECTGROUP = @"SubjectGroup";
    #endregion

    #region properties
    /// <summary>
    /// subject group category of the topic
    /// </summary>
    public QuestionCategory SubjectGroup
    {
      get { return _subject_group; }
      set { _subject_group = value; }
    }
    /// <summary>
    /// Null means no subject group; ToXml then writes no SubjectGroup element.
    /// </summary>
    private QuestionCategory _subject_group;
    #endregion
    #endregion

    #region construction
    protected QuestionCategoryTopic()
    {
    }

    /// <summary>
    /// The subject group is copied with plain Clone, so dl and namePrefix reach only this category
    /// through the base constructor, not the subject group.
    /// </summary>
    protected QuestionCategoryTopic(QuestionCategoryTopic that, DataLayer dl, string namePrefix)
      : base(that, dl, namePrefix)
    {
      if (that.SubjectGroup != null)
        SubjectGroup = that.SubjectGroup.Clone() as QuestionCategory;
    }

    #endregion

    #region static functions
    /// <summary>
    /// construct from existing name
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static QuestionCategoryTopic New(PlainMultilingualText name)
    {
      // A null name falls back to the parameterless factory, so Name keeps the base class default.
      if (name == null)
        return New();
      else
        return new QuestionCategoryTopic() { Name = name };
    }

    /// <summary>
    /// construct with creationId
    /// </summary>
    /// <param name="creationId"></param>
    /// <returns></returns>
    public static QuestionCategoryTopic New(Guid creationId)
    {
      // Assigns the supplied id to the inherited _creationId field after construction.
      return new QuestionCategoryTopic() { _creationId = creationId };
    }

    /// <summary>
    /// default construction
    /// </summary>
    /// <returns></returns>
    public static QuestionCategoryTopic New()
    {
      return new QuestionCategoryTopic();
    }

    /// <summary>
    /// The reader must be positioned at or before the QuestionCategoryTopic root element.
    /// </summary>
    public static QuestionCategoryTopic NewFromXml(XmlReader reader, SerializeOptions options)
    {
      QuestionCategoryTopic res = new QuestionCategoryTopic();
      res.FromXml(reader, options);
      return res;
    }

    /// <summary>
    /// search in the topic tree for the question's category
    /// </summary>
    /// <param name="dl"></param>
    /// <param name="q"></param>
    /// <returns></returns>
    public static QuestionCategoryTopic FindByQuestion(DataLayer dl, BizObjects.Tas.Questions.Question q)
    {
      // Without a data layer there is nothing to search, so null is returned instead of throwing.
      if (dl == null)
        return null;
      // Starts at the category that directly holds the question, which is returned if it is
      // already a topic.
      QuestionCategory cat = dl.GetQuestionParentCategory(q.Id);
      while (cat != null)
      {
        if (cat is QuestionCategoryTopic)
          return cat as QuestionCategoryTopic;
        // Climbs one level per pass through ParentId and ends with null once
        // GetSingleQuestionCategory returns null; for a chain C, then topic B, then A, a question
        // in C yields B.
        cat = dl.GetSingleQuestionCategory(cat.ParentId);
      }
      return null;
    }


    #endregion

    #region QuestionCategory member functions
    /// <summary>
    /// Verifies the root tag, lets the base class read its elements, then scans the children until
    /// the root end tag, where the reader is left.
    /// </summary>
    public override void FromXml(XmlReader reader, SerializeOptions options)
    {
      Dictionary<string, bool> valuesRead = new Dictionary<string, bool>();
      valuesRead[XML_TAG_ROOT] = false;
      #region prepare reader
      reader.MoveToContent();
      if (reader.Name != XML_TAG_ROOT)
      {
        throw new System.ArgumentException(@"QuestionCategoryTopic.FromXml: Couldn't find root tag (" + XML_TAG_ROOT + @" required, read " + reader.Name + @",  NodeType:" + reader.NodeType.ToString());
      }
      reader.Read(); // position on first subelement
      #endregion

      base.FromXml(reader, options);

      #region read remaining elements
      while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
      {
        // An empty <SubjectGroup/> is skipped and leaves SubjectGroup unchanged.
        if (reader.Name == XML_TAG_SUBJECTGROUP && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
        {
          // Moves from the SubjectGroup start tag to the nested category element that NewFromXml
          // expects.
          reader.Read(); // position on the subject group element
          // Any exception from parsing the nested category is replaced by a generic
          // ArgumentException, so its original message is not carried along.
          try
          {
            SubjectGroup = QuestionCategory.NewFromXml(reader, options);
          }
          catch
          {
            throw new System.ArgumentException(@"QuestionCategoryTopic.FromXml: Invalid subject group value ");
          }
          valuesRead[XML_TAG_SUBJECTGROUP] = true;
          // The FromXml methods of these category types leave the reader on the nested category's
          // end tag; this Read moves to the SubjectGroup end tag and the loop's Read below moves
          // past it.
          reader.Read();
        }
        reader.Read();
      }
      #endregion
      #region check for primary elements
      // The root key is marked as read only after the loop has reached the root end tag.
      valuesRead[XML_TAG_ROOT] = true;
      foreach (string tmpkey in valuesRead.Keys)
      {
        if (valuesRead[tmpkey] == false)
        {
          throw new System.Exception(@"QuestionCategoryTopic.FromXml: no valid content for " + tmpkey + @" found.");
        }
      }
      #endregion
    }

    /// <summary>
    /// Writes the base content first and then the optional SubjectGroup, mirroring the order
    /// FromXml reads.
    /// </summary>
    public override void ToXml(XmlWriter writer, SerializeOptions options)
    {

      writer.WriteStartElement(XML_TAG_ROOT);

      base.ToXml(writer, options);
      if (SubjectGroup != null)
      {
        writer.WriteStartElement(XML_TAG_SUBJECTGROUP);
        // The nested category writes its own root element, which FromXml later reads back through
        // QuestionCategory.NewFromXml.
        SubjectGroup.ToXml(writer, options);
        writer.WriteEndElement();
      }

      writer.WriteEndElement();
    }

    #region ICloneable Members

    /// <summary>
    /// Passes a null data layer and prefix to the copy constructor, whereas CloneWithQuestions
    /// passes both through to the base class.
    /// </summary>
    public override object Clone()
    {
      return new QuestionCategoryTopic(this, null, null);
    }
    #region my ICloneable Members

    public override object CloneWithQuestions(DataLayer dl, string namePrefix)
    {
      return new QuestionCategoryTopic(this, dl, namePrefix);
    }
    #endregion
    #endregion
    #endregion
  }
}
