/*
 * Represents a question category that adds a LockedForTests flag and a catalog name to the shared
 * category state. The New factories and NewFromXml create instances, while Clone and
 * CloneWithQuestions go through the protected copy constructor, which copies both fields after the
 * base class copies its own. ToXml always writes both fields after the base content inside a
 * QuestionCategorySeminar root element. FromXml reads the same layout back and leaves the reader
 * on the root end tag.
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
  public class QuestionCategorySeminar : QuestionCategory, ICloneable
  {
    #region data

    #region fields
    /// <summary>
    /// Defaults to false, which is also the value after FromXml when no LockedForTests element is
    /// present.
    /// </summary>
    private bool _lockedForTests;
    /// <summary>
    /// Starts as an empty string; the setter accepts null, which ToXml writes as an empty element.
    /// </summary>
    private string _catalogName = string.Empty;
    #endregion

    #region XML tags
    private const string XML_TAG_ROOT = @"QuestionCategorySeminar";
    private const string XML_TAG_LOCKEDFORTESTS = @"LockedForTests";
    private const string XML_TAG_CATALOGNAME = @"CatalogName";
    #endregion
    #region properties
    public string CatalogName
    {
      get { return _catalogName; }
      set {
        _catalogName = value;
      }
    }

    public bool LockedForTests
    {
      get { return _lockedForTests; }
      set { _lockedForTests = value; }
    }


    #endregion
    #endregion

    #region construction
    protected QuestionCategorySeminar()
    {
    }

    /// <summary>
    /// Copy constructor used by both clone methods; the base constructor handles dl and namePrefix,
    /// and the two simple fields are then copied over.
    /// </summary>
    protected QuestionCategorySeminar(QuestionCategorySeminar that, DataLayer dl, string namePrefix)
      : base(that, dl, namePrefix)
    {
      LockedForTests = that.LockedForTests;
      CatalogName = that.CatalogName;
    }

    #endregion

    #region static functions
    /// <summary>
    /// construct from existing name
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static QuestionCategorySeminar New(PlainMultilingualText name)
    {
      // A null name falls back to the parameterless factory, so Name keeps the base class default.
      if (name == null)
        return New();
      else
        return new QuestionCategorySeminar() { Name = name };
    }

    /// <summary>
    /// construct with creationId
    /// </summary>
    /// <param name="creationId"></param>
    /// <returns></returns>
    public static QuestionCategorySeminar New(Guid creationId)
    {
      // Assigns the supplied id to the inherited _creationId field after construction.
      return new QuestionCategorySeminar() { _creationId = creationId };
    }

    /// <summary>
    /// default construction
    /// </summary>
    /// <returns></returns>
    public static QuestionCategorySeminar New()
    {
      return new QuestionCategorySeminar();
    }

    /// <summary>
    /// The reader must be positioned at or before the QuestionCategorySeminar root element.
    /// </summary>
    public static QuestionCategorySeminar NewFromXml(XmlReader reader, SerializeOptions options)
    {
      QuestionCategorySeminar res = new QuestionCategorySeminar();
      res.FromXml(reader, options);
      return res;
    }
    #endregion

    #region QuestionCategory member functions
    /// <summary>
    /// Follows the same reading pattern as the other category types: verify the root tag, let the
    /// base class read its elements, then scan the children until the root end tag, where the
    /// reader is left.
    /// </summary>
    public override void FromXml(XmlReader reader, SerializeOptions options)
    {
      Dictionary<string, bool> valuesRead = new Dictionary<string, bool>();
      valuesRead[XML_TAG_ROOT] = false;
      #region prepare reader
      reader.MoveToContent();
      if (reader.Name != XML_TAG_ROOT)
      {
        throw new System.ArgumentException(@"QuestionCategorySeminar.FromXml: Couldn't find root tag (" + XML_TAG_ROOT + @" required, read " + reader.Name + @",  NodeType:" + reader.NodeType.ToString());
      }
      reader.Read(); // position on first subelement
      #endregion

      base.FromXml(reader, options);

      #region read remaining elements
      while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
      {
        // bool.Parse accepts "True" or "False" in any letter case, matching what ToXml writes with
        // bool.ToString; anything else, such as "1", becomes an ArgumentException carrying the raw
        // text.
        if (reader.Name == XML_TAG_LOCKEDFORTESTS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
        {
          string lockedForTests = reader.ReadString();
          try
          {
            LockedForTests = bool.Parse(lockedForTests);
          }
          catch
          {
            throw new System.ArgumentException(@"QuestionCategorySeminar.FromXml: Invalid lockedForTests value (no bool): (" + lockedForTests + @")");
          }
        }
        // An empty <CatalogName/>, which ToXml produces for an empty or null name, is skipped and
        // leaves CatalogName unchanged, so on a new instance both come back as string.Empty.
        if (reader.Name == XML_TAG_CATALOGNAME && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
        {
          CatalogName = reader.ReadString();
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
          throw new System.Exception(@"QuestionCategorySeminar.FromXml: no valid content for " + tmpkey + @" found.");
        }
      }
      #endregion
    }

    /// <summary>
    /// Both elements are written unconditionally, with LockedForTests as "True" or "False".
    /// </summary>
    public override void ToXml(XmlWriter writer, SerializeOptions options)
    {
      writer.WriteStartElement(XML_TAG_ROOT);

      base.ToXml(writer, options);
      writer.WriteStartElement(XML_TAG_LOCKEDFORTESTS);
      writer.WriteString(LockedForTests.ToString());
      writer.WriteEndElement();
      writer.WriteStartElement(XML_TAG_CATALOGNAME);
      writer.WriteString(CatalogName);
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
      return new QuestionCategorySeminar(this, null, null);
    }

    public override object CloneWithQuestions(DataLayer dl, string namePrefix)
    {
      return new QuestionCategorySeminar(this, dl, namePrefix);
    }
    #endregion
    #endregion
  }
}
