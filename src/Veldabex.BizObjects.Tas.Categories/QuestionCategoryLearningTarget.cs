/*
 * Represents a question category that carries an optional weighting from 0 to 100 and a list of
 * learning recommendations, each identified by a WbtId and ScoId pair. Instances come from the
 * static New overloads, from NewFromXml, or from Clone and CloneWithQuestions, which run the
 * protected copy constructor after the base class copies its own state. ToXml and FromXml mirror
 * each other: the base class writes or reads its elements inside the
 * QuestionCategoryLearningTarget root element first, then this class handles Weighting and
 * LearningRecommendations. AddNewRecommendation is the duplicate-checked way to extend the list,
 * while the list property itself can be replaced or edited directly.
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
  /// business object for a question category
  /// </summary>
  [Serializable]
  public class QuestionCategoryLearningTarget : QuestionCategory, ICloneable
  {
    #region data

    #region fields
    /// <summary>
    /// Null means no weighting; ToXml then omits the Weighting element entirely.
    /// </summary>
    private int? _weighting = null;
    /// <summary>
    /// Starts empty rather than null, so enumeration in ToXml, AddNewRecommendation and the copy
    /// constructor works on a new instance; the setter does not guard against null.
    /// </summary>
    private List<LearningRecommendation> _learningRecommendations = new List<LearningRecommendation>();
    #endregion

    #region XML tags
    private const string XML_TAG_ROOT = @"QuestionCategoryLearningTarget";
    private const string XML_TAG_WEIGHTING = @"Weighting";
    private const string XML_TAG_LEARNINGRECOMMENDATIONS = @"LearningRecommendations";
    
    #endregion

    #region properties

    /// <summary>
    /// get / set the weighting ( 0 - 100 ), null is allowed
    /// </summary>
    public int? Weighting
    {
      get { return _weighting; }
      set
      {
        // Accepts null or a value from 0 to 100 inclusive; for example 100 is stored, but 101 or
        // -1 throws ArgumentOutOfRangeException and leaves the previous value in place.
        if (!value.HasValue || (value >= 0 && value <= 100))
          _weighting = value;
        else
          throw new System.ArgumentOutOfRangeException(@"QuestionCategoryLearningTarget: The weighting value has to be between 0 and 100, but it is " + value);
      }
    }

    public List<LearningRecommendation> LearningRecommendations
    {
      get { return _learningRecommendations; }
      set { _learningRecommendations = value; }
    }

    #endregion
    #endregion

    #region construction
    /// <summary>
    /// Protected so callers go through the New factories or NewFromXml.
    /// </summary>
    protected QuestionCategoryLearningTarget()
    {
    }

    /// <summary>
    /// Copy constructor behind Clone and CloneWithQuestions; the base constructor copies the shared
    /// category state using dl and namePrefix, then this body copies the weighting and clones each
    /// recommendation so the copy shares no recommendation objects with the source.
    /// </summary>
    protected QuestionCategoryLearningTarget(QuestionCategoryLearningTarget that, DataLayer dl, string namePrefix)
      : base(that, dl, namePrefix)
    {
      // Goes through the range-checked setter, which cannot fail here because the source value
      // already passed the same check.
      Weighting = that.Weighting;
      foreach (LearningRecommendation lr in that.LearningRecommendations)
      {
        LearningRecommendations.Add(lr.Clone() as LearningRecommendation);
      }
    }

    #endregion

    #region static functions
    /// <summary>
    /// construct from existing name
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static QuestionCategoryLearningTarget New(PlainMultilingualText name)
    {
      // A null name falls back to the parameterless factory, so Name keeps whatever default the
      // base class gives it.
      if (name == null)
        return New();
      else
        return new QuestionCategoryLearningTarget() { Name = name };
    }

    /// <summary>
    /// construct with creationId
    /// </summary>
    /// <param name="creationId"></param>
    /// <returns></returns>
    public static QuestionCategoryLearningTarget New(Guid creationId)
    {
      // Assigns the supplied id to the inherited _creationId field after construction.
      return new QuestionCategoryLearningTarget() { _creationId = creationId };
    }

    /// <summary>
    /// default construction
    /// </summary>
    /// <returns></returns>
    public static QuestionCategoryLearningTarget New()
    {
      return new QuestionCategoryLearningTarget();
    }

    /// <summary>
    /// Builds an empty instance and lets FromXml fill it, so the reader must be positioned at or
    /// before the QuestionCategoryLearningTarget root element.
    /// </summary>
    public static QuestionCategoryLearningTarget NewFromXml(XmlReader reader, SerializeOptions options)
    {
      QuestionCategoryLearningTarget res = new QuestionCategoryLearningTarget();
      res.FromXml(reader, options);
      return res;
    }
    #endregion

    #region more functions

    /// <summary>
    /// adding a new learning recommendation
    /// </summary>
    /// <param name="wbtId"></param>
    /// <param name="scoId"></param>
    /// <returns>true - if the wbtId and scoId is new - false if it is a duplicate</returns>
    public bool AddNewRecommendation(Guid wbtId, string scoId)
    {
      // Duplicates are matched on the WbtId and ScoId pair with ordinal, case-sensitive string
      // comparison, so for the same wbtId the scoIds "sco1" and "SCO1" count as different
      // recommendations.
      foreach (LearningRecommendation lr in LearningRecommendations)
      {
        if (lr.WbtId == wbtId && lr.ScoId == scoId)
          return false;
      }
      // Only reached when no existing entry matched; the new recommendation is appended at the end
      // of the list.
      LearningRecommendation newLR = LearningRecommendation.New();
      newLR.WbtId = wbtId;
      newLR.ScoId = scoId;
      LearningRecommendations.Add(newLR);
      return true;
    }
    #endregion

    #region QuestionCategory member functions
    /// <summary>
    /// Reads in the same order ToXml writes: check and step past the root start tag, let the base
    /// class consume its own elements, then loop over the remaining children until the root end
    /// tag. The reader is left on that end tag, so an enclosing reader loop can step past it with
    /// one Read.
    /// </summary>
    public override void FromXml(XmlReader reader, SerializeOptions options)
    {
      // Tracks which required elements were seen; the check after the loop throws for any key
      // still false.
      Dictionary<string, bool> valuesRead = new Dictionary<string, bool>();
      valuesRead[XML_TAG_ROOT] = false;
      #region prepare reader
      // Skips whitespace, comments and the XML declaration so the name test below sees the first
      // content node.
      reader.MoveToContent();
      if (reader.Name != XML_TAG_ROOT)
      {
        throw new System.ArgumentException(@"QuestionCategoryLearningTarget.FromXml: Couldn't find root tag (" + XML_TAG_ROOT + @" required, read " + reader.Name + @",  NodeType:" + reader.NodeType.ToString());
      }
      reader.Read(); // position on first subelement
      #endregion

      base.FromXml(reader, options);

      #region read remaining elements
      // Each pass handles at most the current node and then advances one node at the end; unknown
      // elements and their text are stepped over node by node.
      while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
      {
        // An empty <Weighting/> is skipped by the IsEmptyElement test and leaves Weighting
        // unchanged, whereas <Weighting></Weighting> reads "" and sets it to null.
        if (reader.Name == XML_TAG_WEIGHTING && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
        {
          string weighting = reader.ReadString();
          // Parsing uses the shared serialization culture; any failure, including a value outside
          // 0 to 100 rejected by the setter, is rethrown as ArgumentException with the raw text,
          // for example "150" or "abc".
          try
          {
            if (weighting == "")
              Weighting = null;
            else
              Weighting = short.Parse(weighting, SerializeOptions.s_SerializeCulture);
          }
          catch
          {
            throw new System.ArgumentException(@"QuestionCategoryLearningTarget.FromXml: Invalid weighting value (no int?): (" + weighting + @")");
          }
        }
        if (reader.Name == XML_TAG_LEARNINGRECOMMENDATIONS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
        {
          // Moves from the LearningRecommendations start tag to its first child; each child is
          // parsed by LearningRecommendation.NewFromXml and the following Read steps past it.
          reader.Read();

          // Recommendations are appended to the current list rather than replacing it; on an
          // instance built by NewFromXml the list starts empty.
          while (!(reader.Name == XML_TAG_LEARNINGRECOMMENDATIONS && reader.NodeType == XmlNodeType.EndElement))
          {
            LearningRecommendation lr = LearningRecommendation.NewFromXml(reader, options);
            LearningRecommendations.Add(lr);
            reader.Read();
          }
          // Records that the recommendations block was present; an empty
          // <LearningRecommendations/> is skipped above and not recorded.
          valuesRead[XML_TAG_LEARNINGRECOMMENDATIONS] = true;

        }

        reader.Read(); // Element end or next element
      }
      #endregion
      #region check for primary elements
      // The root key is marked as read only after the loop has reached the root end tag.
      valuesRead[XML_TAG_ROOT] = true;
      foreach (string tmpkey in valuesRead.Keys)
      {
        if (valuesRead[tmpkey] == false)
        {
          throw new System.Exception(@"QuestionCategoryLearningTarget.FromXml: no valid content for " + tmpkey + @" found.");
        }
      }
      #endregion
    }

    /// <summary>
    /// Writes the root element, the base class content, then the optional Weighting and the
    /// always-present LearningRecommendations block, in the order FromXml expects.
    /// </summary>
    public override void ToXml(XmlWriter writer, SerializeOptions options)
    {
      writer.WriteStartElement(XML_TAG_ROOT);

      base.ToXml(writer, options);
      // A null weighting writes no element, and FromXml then leaves Weighting at its default null,
      // so null round-trips.
      if (Weighting.HasValue)
      {
        writer.WriteStartElement(XML_TAG_WEIGHTING);
        writer.WriteString(Weighting.ToString());
        writer.WriteEndElement();
      }
      // Written even when the list is empty; XmlWriter then emits an empty element, which FromXml
      // skips, giving back an empty list.
      writer.WriteStartElement(XML_TAG_LEARNINGRECOMMENDATIONS);
      foreach (LearningRecommendation lr in LearningRecommendations)
      {
        lr.ToXml(writer, options);
      }
      writer.WriteEndElement();
      writer.WriteEndElement();
    }

    #region ICloneable Members

    /// <summary>
    /// Passes a null data layer and prefix to the copy constructor, whereas CloneWithQuestions
    /// passes both through to the base class.
    /// </summary>
    public override object Clone()
    {
      return new QuestionCategoryLearningTarget(this, null, null);
    }

    public override object CloneWithQuestions(DataLayer dl, string namePrefix)
    {
      return new QuestionCategoryLearningTarget(this, dl, namePrefix);
    }
    #endregion
    #endregion
  }
}
