/*
 * Keeps a topic id and a tree of QuestionPool objects rooted at BasePool, whose levels follow
 * category paths that start at a topic. AddQuestionCategory and AddQuestion walk that tree along a
 * path, creating missing child pools. A pool is filled with question ids the first time it is
 * switched to assigned. RemoveQuestionCategory prunes or unassigns pools. For a test session,
 * selection is handed to the first child of BasePool, and the chosen ids are loaded through the
 * data layer into TestSessionQuestion objects. Blocks are written to and read from XML, and
 * cloning and equality look at TopicId and BasePool but not at Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.Tests
{
  /// <summary>
  /// Diese Klasse stellt eine Frageblock dar (eine QuestionPool mit der TopicId)
  ///   und stellt Funktionen zur serialisierung/deserialisierung, sowie zur Auswahl zufaelliger Fragen bereit
  /// </summary>
  [System.SerializableAttribute()]
  public class QuestionBlock : IXmlSerializable, ICloneable
  {
    #region Serialisierungskonstanten

    private const string XML_TAG_ROOT = "QuestionBlock";
    private const string XML_ATT_ID = "id";
    private const string XML_ATT_TOPICID = "topicId";
    private const string XML_TAG_BASEPOOL = "BasePool";
    #endregion

    #region Konstruktoren
    /// <summary>
    /// Construction goes through New, NewFromXml or Clone; the field initializers still give every
    /// instance a fresh Id and an empty BasePool.
    /// </summary>
    private QuestionBlock()
    {
    }
    public static QuestionBlock New()
    {
      return new QuestionBlock();
    }

    /// <summary>
    /// Expects the reader on or before the QuestionBlock element and leaves it on that element's
    /// end tag.
    /// </summary>
    public static QuestionBlock NewFromXml(XmlReader reader, SerializeOptions options)
    {
      QuestionBlock c = new QuestionBlock();
      c.FromXml(reader, options);
      return c;
    }

    /// <summary>
    /// Id is not copied, so a clone gets its own new Guid. If the source has no BasePool, the clone
    /// keeps the empty pool from the field initializer.
    /// </summary>
    protected QuestionBlock(QuestionBlock that)
    {
      TopicId = that.TopicId;
      if (that.BasePool != null)
        BasePool = that.BasePool.Clone() as QuestionPool;
    }
    #endregion

    #region Methoden
    /// <summary>
    /// Passing null for assigned creates any missing pools on the path without changing assignment
    /// or loading category questions. The path must start with a topic and BasePool must be set,
    /// because the returned pool is used without a null check.
    /// </summary>
    public void AddQuestion(Guid questionId, List<Veldabex.BizObjects.Tas.Categories.QuestionCategory> path, QuestionPool.AssignmentMode mode)
    {
      AddQuestionCategory(path, null, false, false).AddQuestionId(questionId, mode);
    }

    /// <summary>
    /// Looks the category up anywhere below BasePool by its id; an unknown category yields null,
    /// which RemoveQuestionPool ignores.
    /// </summary>
    public void RemoveQuestionCategory(Veldabex.BizObjects.Tas.Categories.QuestionCategory cat, bool leaveDirectlyAssignedQuestions)
    {
      if (BasePool != null)
      {
        RemoveQuestionPool(BasePool.FindQuestionPoolForQuestionCategory(cat.Id), leaveDirectlyAssignedQuestions);
      }
    }

    /// <summary>
    /// A pool that still holds directly assigned questions is kept but marked unassigned, and its
    /// children are handled the same way. Any other pool is detached from its parent. The root pool
    /// has no parent and is never detached.
    /// </summary>
    private void RemoveQuestionPool(QuestionPool pool, bool leaveDirectlyAssignedQuestions)
    {
      if (pool == null)
        return;

      if (leaveDirectlyAssignedQuestions && pool.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Directly).Count > 0)
      {
        pool.Assigned = false;
        // The children are copied to a list first, because the recursive calls can remove entries
        // from pool.QuestionPools while it is being walked.
        foreach (QuestionPool childPool in pool.QuestionPools.Cast<QuestionPool>().ToList())
          RemoveQuestionPool(childPool, leaveDirectlyAssignedQuestions);
      }
      else if (pool.Parent != null)
      {
        pool.Parent.QuestionPools.Remove(pool);
      }
    }

    /// <summary>
    /// Vorrausetzung für aufruf: 
    /// pathFromTopic ist ein Pfad der Problemhierarchie, angefangen von einem TopicId-Knoten,
    /// Sonderfall mit recursive=true: auech wenn der angegeben Pfad nicht auf ein Blatt führt,
    /// werden alle dazugehörigen Blätter assigniert
    /// </summary>
    /// <returns>Den zu editierenden pool</returns>
    public QuestionPool AddQuestionCategory(List<Veldabex.BizObjects.Tas.Categories.QuestionCategory> pathFromTopic, bool? assigned, bool recursive, bool poll, Veldabex.BizObjects.Tas.DataLayers.DataLayer dl = null, int? languageId = null)
    {
      // Convenience overload that discards the change flag.
      bool changed = false;
      return AddQuestionCategory(pathFromTopic, assigned, recursive, poll, dl, languageId, out changed);
    }

    /// <summary>
    /// Vorrausetzung für aufruf: 
    /// pathFromTopic ist ein Pfad der Problemhierarchie, angefangen von einem TopicId-Knoten,
    /// Sonderfall mit recursive=true: auech wenn der angegeben Pfad nicht auf ein Blatt führt,
    /// werden alle dazugehörigen Blätter assigniert
    /// </summary>
    /// <param name="changed">Wird auf true gesetzt, wenn sich Änderungen ergaben</param>
    /// <returns>Den zu editierenden pool</returns>
    public QuestionPool AddQuestionCategory(List<Veldabex.BizObjects.Tas.Categories.QuestionCategory> pathFromTopic, bool? assigned, bool recursive, bool poll, out bool changed)
    {
      // Same as the full overload without sorting, because no data layer or language is passed.
      return AddQuestionCategory(pathFromTopic, assigned, recursive, poll, null, null, out changed);
    }

    /// <summary>
    /// Vorrausetzung für aufruf: 
    /// pathFromTopic ist ein Pfad der Problemhierarchie, angefangen von einem TopicId-Knoten,
    /// Sonderfall mit recursive=true: auech wenn der angegeben Pfad nicht auf ein Blatt führt,
    /// werden alle dazugehörigen Blätter assigniert
    /// </summary>
    /// <param name="changed">Wird auf true gesetzt, wenn sich Änderungen ergaben</param>
    /// <returns>Den zu editierenden pool</returns>
    public QuestionPool AddQuestionCategory(List<Veldabex.BizObjects.Tas.Categories.QuestionCategory> pathFromTopic, bool? assigned, bool recursive, bool poll, Veldabex.BizObjects.Tas.DataLayers.DataLayer dl, int? languageId, out bool changed)
    {
      // The method returns null when the path is null or empty, when it does not start with a
      // topic, when its last entry is null or when BasePool is null.
      changed = false;

      if (pathFromTopic == null)
        return null;
      if (pathFromTopic.Count == 0)
        return null;
      if (!(pathFromTopic[0] is Veldabex.BizObjects.Tas.Categories.QuestionCategoryTopic))
        return null;

      Veldabex.BizObjects.Tas.Categories.QuestionCategory last = pathFromTopic[pathFromTopic.Count - 1];

      if (last != null && BasePool != null)
      {
        // Each category on the path moves one level down from BasePool. For the path [topic T, A,
        // B] the walk is BasePool → child T → child A → child B, and any of these children that is
        // missing gets created.
        QuestionPool pool = BasePool;
        foreach (Veldabex.BizObjects.Tas.Categories.QuestionCategory cat in pathFromTopic)
        {
          // spezial behandlung des erstens items, das topic
          if (cat is Veldabex.BizObjects.Tas.Categories.QuestionCategoryTopic)
          {
            changed |= this.TopicId != cat.Id;
            // Setting the topic here also moves the block to a different topic if the path starts
            // at another one, and that counts as a change.
            this.TopicId = cat.Id;
          }

          bool found = false;
          foreach (QuestionPool child in pool.QuestionPools)
            if (child.QuestionCategoryId == cat.Id)
            {
              pool = child;
              found = true;
              break;
            }
          if (!found)
          {
            changed = true;
            QuestionPool newChild = QuestionPool.New();
            newChild.QuestionCategoryId = cat.Id;
            newChild.Assigned = false; // die neue pool wird nich assigniert, da sollen das mit SetAssignment machen
            pool.AddChildPool(newChild);
            pool = newChild;
          }

          // Only the pool for the final category on the path gets questions and an assignment; the
          // pools in between are only created.
          if (cat == last)
          {
            // Questions are loaded only when a pool goes from unassigned to assigned. Re-assigning
            // an already assigned pool therefore adds no duplicates, and unassigning leaves its
            // ids in place.
            if (assigned.HasValue && !pool.Assigned && assigned.Value)
            {
              // neue Pools sind standardmaessig aus, erst bei einstellung von true werden sie mit den daten gefuellt
              List<System.Guid> qIds = cat.RealQuestionIds;
              if (poll)
                qIds = cat.PollIds;
              // With a data layer and a language, the ids are ordered by question name in that
              // language. Any failure, such as a duplicate id in the list or a question that
              // cannot be loaded, is logged and the unsorted list is used, because qIds is only
              // replaced after the whole sort succeeds.
              if (dl != null && languageId != null)
              {
                try
                {
                  // Soll das programm soertieren oder in der DB, es soll aber auf bestehenden DB-Funktion zugreifen
                  Dictionary<System.Guid, string> qNames = new Dictionary<Guid, string>();
                  foreach (Guid gId in qIds)
                  {
                    Veldabex.BizObjects.Tas.Questions.Question q = dl.GetQuestion(gId, SerializeOptions.Default);
                    qNames.Add(gId, q.Name.GetText(languageId.Value));
                  }
                  qNames = qNames.OrderBy(y => y.Value).ToDictionary(z => z.Key, y => y.Value);
                  qIds = new List<Guid>(qNames.Keys);
                }
                catch (Exception ex)
                {
                  log.Error(ex);
                }
              }
              foreach (System.Guid qId in qIds)
              {
                // Category questions are always added in Randomly mode, which separates them from
                // questions added with AddQuestion in Directly mode.
                pool.AddQuestionId(qId, QuestionPool.AssignmentMode.Randomly);
              }
            }
            if (assigned.HasValue)
            {
              changed |= pool.Assigned != assigned.Value;
              pool.Assigned = assigned.Value;
            }
          }
        }
        // Each child category of the last entry is handled by a call with the extended path, so
        // the same assigned value reaches every descendant. The change flags of those calls are
        // merged into the result, while the returned pool is still the one for the original path.
        if (recursive)
        {
          foreach (Veldabex.BizObjects.Tas.Categories.QuestionCategory child in pathFromTopic[pathFromTopic.Count - 1].Children)
          {
            List<Veldabex.BizObjects.Tas.Categories.QuestionCategory> childPath = new List<Veldabex.BizObjects.Tas.Categories.QuestionCategory>(pathFromTopic);
            childPath.Add(child);
            bool changedChild = false;
            this.AddQuestionCategory(childPath, assigned, recursive, poll, out changedChild);
            changed |= changedChild;
          }
        }
        return pool;
      }
      else
        return null;
    }

    public QuestionPool AddQuestionCategory(Veldabex.BizObjects.Tas.Categories.QuestionCategory cat, Veldabex.BizObjects.Tas.Categories.QuestionCategory questionTree, bool? assigned, bool recursive, bool poll)
    {
      // Builds the path from the given tree down to cat and then follows the same rules as the
      // list overload.
      List<Veldabex.BizObjects.Tas.Categories.QuestionCategory> pathFromTopic = questionTree.GetPathToChildCategory(cat);
      return AddQuestionCategory(pathFromTopic, assigned, recursive, poll);
    }

    /// <summary>
    /// Read-only counterpart of AddQuestionCategory that never creates pools or changes TopicId. It
    /// returns null as soon as one level of the path has no matching child pool.
    /// </summary>
    public QuestionPool GetPoolForQuestionCategory(Veldabex.BizObjects.Tas.Categories.QuestionCategory cat, Veldabex.BizObjects.Tas.Categories.QuestionCategory questionTree)
    {
      List<Veldabex.BizObjects.Tas.Categories.QuestionCategory> pathFromTopic = questionTree.GetPathToChildCategory(cat);
      if (cat != null && BasePool != null)
      {
        QuestionPool pool = BasePool;
        foreach (Veldabex.BizObjects.Tas.Categories.QuestionCategory treeCat in pathFromTopic)
        {
          bool found = false;
          foreach (QuestionPool child in pool.QuestionPools)
            if (child.QuestionCategoryId == treeCat.Id)
            {
              pool = child;
              found = true;
              break;
            }
          if (!found)
          {
            return null;
          }
        }
        return pool;
      }
      else
        return null;
    }

    /// <summary>
    /// The true argument presumably makes the search go through the whole pool tree; an empty list
    /// stands for a missing BasePool.
    /// </summary>
    public List<Guid> GetQuestionIdsByMode(QuestionPool.AssignmentMode mode)
    {
      if (BasePool != null)
        return BasePool.GetQuestionIdsByMode(mode, true);
      else
        return new List<Guid>();
    }

    public List<Guid> GetQuestionCategoryIds(bool onlyAssigned)
    {
      if (BasePool != null)
        return BasePool.GetQuestionCategoryIds(onlyAssigned);
      else
        return new List<Guid>();
    }

    /// <summary>
    /// BasePool.Max serves as the total number of questions to select. Selection starts at the
    /// first child pool, and with no child pool the result is an empty list.
    /// </summary>
    private List<Guid> GetSessionQuestionIds(List<System.Guid> excludedQuestions, Veldabex.BizObjects.Tas.DataLayers.DataLayer dl, System.Guid mandator_id, Veldabex.BizObjects.Tas.Tests.TestSession.TestSessionMode mode, Veldabex.BizObjects.Tas.Tests.Test.MixQuestionsMode mixQuestionOrder)
    {
      if (BasePool != null)
      {
        if (BasePool.QuestionPools.Count != 0)
          return BasePool.QuestionPools[0].SelectQuestions(BasePool.Max, mode, excludedQuestions, dl, mandator_id, mixQuestionOrder); //erster subpool ist der mit topic
      }
      return new List<Guid>();
    }

    public List<TestSessionQuestion> GetSessionQuestions(List<System.Guid> excludedQuestions, Veldabex.BizObjects.Tas.DataLayers.DataLayer dl, bool withoutContent, System.Guid mandator_id, Veldabex.BizObjects.Tas.Tests.TestSession.TestSessionMode mode, Veldabex.BizObjects.Tas.Tests.Test.MixQuestionsMode mixQuestionOrder)
    {
      List<TestSessionQuestion> q = new List<TestSessionQuestion>();
      List<System.Guid> questionIds = GetSessionQuestionIds(excludedQuestions, dl, mandator_id, mode, mixQuestionOrder);
      // The topic is looked up once for all questions; if it is not a QuestionCategoryTopic, t is
      // null and no subject group is set.
      Veldabex.BizObjects.Tas.Categories.QuestionCategoryTopic t = dl.GetSingleQuestionCategory(this.TopicId) as Veldabex.BizObjects.Tas.Categories.QuestionCategoryTopic;
      foreach (Guid qId in questionIds)
      {
        // Questions are read with NoCache. Ids that cannot be found are logged and skipped, so the
        // result can hold fewer entries than were selected.
        Veldabex.BizObjects.Tas.Questions.Question tempQuestion = dl.GetQuestion(qId, SerializeOptions.NoCache);
        if (tempQuestion != null)
        {
          TestSessionQuestion tsq = TestSessionQuestion.New(tempQuestion);
          tsq.TopicId = this.TopicId;
          if (t != null && t.SubjectGroup != null)
            tsq.SubjectGroupId = t.SubjectGroup.Id;

          q.Add(tsq);
        }
        else
        {
          log.WarnFormat("Question id=({0}) not found in database.", qId);
        }
      }
      return q;
    }

    /// <summary>
    /// The configured maximum on BasePool, not the number of ids stored in the tree.
    /// </summary>
    public int GetQuestionCount()
    {
      if (BasePool != null)
        return BasePool.Max;
      else
        return 0;
    }

    public QuestionPool GetQuestionPoolById(Guid questionPoolId)
    {
      if (BasePool != null)
      {
        return BasePool.GetQuestionPoolFromMemoryById(questionPoolId);
      }

      return null;
    }
    #endregion

    #region Seializable
    public virtual void FromXml(XmlReader reader, SerializeOptions options)
    {
      // Records which parts were seen; only the root entry starts as false, and it is set to true
      // once the closing tag is reached.
      Dictionary<string, bool> found = new Dictionary<string, bool>();
      found[XML_TAG_ROOT] = false;

      reader.MoveToContent();
      if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
        throw new ArgumentException("QuestionBlock.FromXml: Couldn't find root tag (QuestionBlock required, read " + reader.Name + ",  NodeType:"+ reader.NodeType .ToString() );

      // Both attributes are optional. When one is missing, the current value stays, which for Id
      // is the random Guid given at construction.
      string idAsString = reader.GetAttribute(XML_ATT_ID);
      if (idAsString != null)
      {
        try
        {
          this.Id = new Guid(idAsString);
        }
        catch
        {
          throw new ArgumentException("TestElement.FromXml: Invalid GUID (" +
            idAsString + ")");
        }
        found[XML_ATT_ID] = true;
      }

      string topicIdAsString = reader.GetAttribute(XML_ATT_TOPICID);
      if (topicIdAsString != null)
      {
        try
        {
          this.TopicId = new Guid(topicIdAsString);
        }
        catch
        {
          throw new ArgumentException("QuestionBlock.FromXml: Invalid GUID for topic id(" +
            topicIdAsString + ")");
        }
        found[XML_ATT_TOPICID] = true;
      }

      // Advances until the closing QuestionBlock tag, so unknown child elements are skipped.
      while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
      {
        // An empty BasePool element is skipped, which leaves the default empty pool in place.
        if (reader.Name == XML_TAG_BASEPOOL && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
        {
          // Steps past the BasePool start tag so QuestionPool.NewFromXml sees its own root
          // element.
          reader.Read();
          QuestionPool p = QuestionPool.NewFromXml(reader, options);
          this.BasePool = p;
          found[XML_TAG_BASEPOOL] = true;
        }
        reader.Read();
      }
      found[XML_TAG_ROOT] = true;

      foreach (string name in found.Keys)
        if (!found[name])
          throw new Exception("TestElement.FromXml: no valid content for " + name + " found.");
    }

    /// <summary>
    /// The BasePool element is written even when BasePool is null. Reading it back then gives an
    /// empty default pool instead of null.
    /// </summary>
    public virtual void ToXml(XmlWriter writer, SerializeOptions options)
    {
      writer.WriteStartElement(XML_TAG_ROOT);
      writer.WriteAttributeString(XML_ATT_ID, this.Id.ToString());
      writer.WriteAttributeString(XML_ATT_TOPICID, this.TopicId.ToString());
      writer.WriteStartElement(XML_TAG_BASEPOOL);
      if (this.BasePool != null)
      {

        this.BasePool.ToXml(writer, options);
      }
      writer.WriteEndElement();
      writer.WriteEndElement();
    }

    #endregion

    #region ICloneable Members

    public object Clone()
    {
      return new QuestionBlock(this);
    }

    /// <summary>
    /// Each instance starts with a new random Guid, which FromXml can replace with a stored one.
    /// </summary>
    private System.Guid _id = System.Guid.NewGuid();
    /// <summary>
    /// Getter/Setter for the unique identifier that identifies this object.
    /// This value is randomly generated when an instance of this class is created.
    /// </summary>
    /// <value>A System.Guid object.</value>
    public System.Guid Id
    {
      get { return _id; }
      set { _id = value; }
    }

    /// <summary>
    /// Every block starts with an empty root pool. The topic's pool is added below it as the first
    /// child.
    /// </summary>
    private QuestionPool _basePool = QuestionPool.New();
    public QuestionPool BasePool
    {
      get { return _basePool; }
      set { _basePool = value; }
    }

    /// <summary>
    /// Guid.Empty until a path is added or XML with a topicId is read.
    /// </summary>
    private Guid _topicId = Guid.Empty;
    public Guid TopicId
    {
      get { return _topicId; }
      set { _topicId = value; }
    }

    #endregion


    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(QuestionBlock));

    #region hashable methods
    /// <summary>
    /// Two blocks count as equal when TopicId and the pool trees match; Id is not compared, so a
    /// clone equals its source.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (!(obj is QuestionBlock))
      {
        return false;
      }

      QuestionBlock o = obj as QuestionBlock;

      if (!this.TopicId.Equals(o.TopicId))
      {
        return false;
      }

      if (!WELRODOR.Utils.ValueEquality.AreObjectsEqual(this.BasePool, o.BasePool))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Uses the same two values as Equals and leaves out Id, so equal blocks produce equal hash
    /// codes.
    /// </summary>
    public override int GetHashCode()
    {
      return HashUtilities.CombineHashCodes(
        TopicId
        , BasePool == null ? 0 : BasePool.GetHashCode()
        );
    }
    #endregion
  }
}
