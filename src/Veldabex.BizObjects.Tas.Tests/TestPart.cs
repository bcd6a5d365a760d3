/*
 * Models one part of a test as a list of question blocks, at most one per topic, plus a time limit
 * and an optional pause. Most question methods loop over QuestionBlocks and delegate to each
 * block, either concatenating results or returning the first hit. rebuildQuestionPools walks each
 * block's pool tree and syncs its randomly assigned questions with a category tree. FromXml and
 * ToXml read and write a TestPart element with a QuestionBlocks child and, when there is a pause,
 * a TestPause child. Equals and GetHashCode compare settings and blocks but not Id.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// A part of a test: its question blocks (one per topic), a time limit and an optional pause after it.
    /// </summary>
    [Serializable]
    public class TestPart : IXmlSerializable, ICloneable
    {
        private const string XML_TAG_ROOT = "TestPart";
        private const string XML_ATT_ID = "id";
        private const string XML_ATT_TIMELIMIT = "timeLimit";
        private const string XML_ATT_PAUSETIMELIMIT = "pauseTimeLimit";
        private const string XML_TAG_QUESTIONBLOCKS = "QuestionBlocks";
        private const string XML_TAG_PAUSE = "TestPause";

        public Guid Id { get; set; } = Guid.NewGuid();
        public int? TimeLimit { get; set; }
        public bool HasPause { get; set; }
        public int? PauseTimeLimit { get; set; }
        /// <summary>
        /// Defaults to true and is changed only when FromXml meets a TestPause element.
        /// </summary>
        public bool PauseIsSkipable { get; set; } = true;
        public List<QuestionBlock> QuestionBlocks { get; set; } = new List<QuestionBlock>();

        /// <summary>
        /// Private, so outside code gets instances through New, NewFromXml or Clone.
        /// </summary>
        private TestPart()
        {
        }

        protected TestPart(TestPart that)
        {
            Id = that.Id;
            TimeLimit = that.TimeLimit;
            HasPause = that.HasPause;
            PauseTimeLimit = that.PauseTimeLimit;
            PauseIsSkipable = that.PauseIsSkipable;
            // Each block is cloned, so editing the copy's blocks leaves the source untouched; Id
            // is copied, so copy and source share it.
            foreach (QuestionBlock qb in that.QuestionBlocks)
                QuestionBlocks.Add(qb.Clone() as QuestionBlock);
        }

        public static TestPart New()
        {
            return new TestPart();
        }

        /// <summary>
        /// FromXml leaves the reader on the part's end tag, or on the start tag when the element is
        /// empty.
        /// </summary>
        public static TestPart NewFromXml(XmlReader reader, SerializeOptions options)
        {
            TestPart tp = new TestPart();
            tp.FromXml(reader, options);
            return tp;
        }

        #region question blocks
        /// <summary>
        /// Sums the blocks' counts, giving 0 when there are no blocks.
        /// </summary>
        public int GetQuestionCount()
        {
            int count = 0;
            foreach (QuestionBlock qb in QuestionBlocks)
                count += qb.GetQuestionCount();
            return count;
        }

        /// <summary>
        /// Returns the first block whose topic is the category, or whose base pool tree has a pool
        /// for it; otherwise null.
        /// </summary>
        public QuestionBlock GetQuestionBlockByQuestionCategoryId(Guid questionCategory_id)
        {
            foreach (QuestionBlock qb in QuestionBlocks)
            {
                if (qb.TopicId == questionCategory_id)
                    return qb;
                if (qb.BasePool != null && qb.BasePool.FindQuestionPoolForQuestionCategory(questionCategory_id) != null)
                    return qb;
            }
            return null;
        }

        /// <summary>
        /// Reuses the first block with this topic id, otherwise appends a new one, so each topic
        /// gets at most one block.
        /// </summary>
        private QuestionBlock GetOrAddQuestionBlock(Guid topicId)
        {
            foreach (QuestionBlock qb in QuestionBlocks)
                if (qb.TopicId == topicId)
                    return qb;
            QuestionBlock block = QuestionBlock.New();
            block.TopicId = topicId;
            QuestionBlocks.Add(block);
            return block;
        }

        public void AddQuestionCategory(QuestionCategory cat, QuestionCategoryTopic topic, int? questionNumber, bool poll)
        {
            QuestionPool pool = GetOrAddQuestionBlock(topic.Id).AddQuestionCategory(cat, topic, true, true, poll);
            // A given question number sets UserMin and UserMax to the same value (5 gives 5 and
            // 5); a null pool leaves nothing to set.
            if (pool != null && questionNumber.HasValue)
            {
                pool.UserMin = questionNumber;
                pool.UserMax = questionNumber;
            }
        }

        public void AddSingleQuestionCategory(List<QuestionCategory> pathFromTopic, bool poll, DataLayer dl, int? languageId)
        {
            // pathFromTopic must hold at least one entry: its first entry is the topic and selects
            // the block.
            GetOrAddQuestionBlock(pathFromTopic[0].Id).AddQuestionCategory(pathFromTopic, true, false, poll, dl, languageId);
        }

        public void RemoveQuestionCategory(List<QuestionCategory> pathFromTopic, bool leaveDirectlyAssignedQuestions)
        {
            // The block is found by the topic (the first entry), but the last entry is the
            // category removed; with no matching block nothing happens.
            QuestionBlock qb = GetQuestionBlockByQuestionCategoryId(pathFromTopic[0].Id);
            if (qb != null)
                qb.RemoveQuestionCategory(pathFromTopic[pathFromTopic.Count - 1], leaveDirectlyAssignedQuestions);
        }

        public void AddQuestion(Guid questionId, List<QuestionCategory> pathFromTopic, QuestionPool.AssignmentMode mode)
        {
            // The first path entry selects or creates the topic's block.
            GetOrAddQuestionBlock(pathFromTopic[0].Id).AddQuestion(questionId, pathFromTopic, mode);
        }

        public List<Guid> GetQuestionCategoryIds(bool onlyAssigned)
        {
            // Block results are concatenated in block order, and ids found in several blocks are
            // kept each time.
            List<Guid> ret = new List<Guid>();
            foreach (QuestionBlock qb in QuestionBlocks)
                ret.AddRange(qb.GetQuestionCategoryIds(onlyAssigned));
            return ret;
        }

        public List<Guid> GetQuestionIdsByMode(QuestionPool.AssignmentMode mode)
        {
            List<Guid> ret = new List<Guid>();
            foreach (QuestionBlock qb in QuestionBlocks)
                ret.AddRange(qb.GetQuestionIdsByMode(mode));
            return ret;
        }

        /// <summary>
        /// Searches block by block and returns the first pool with the id, else null.
        /// </summary>
        public QuestionPool GetQuestionPoolById(Guid questionPoolId)
        {
            foreach (QuestionBlock qb in QuestionBlocks)
            {
                QuestionPool qp = qb.GetQuestionPoolById(questionPoolId);
                if (qp != null)
                    return qp;
            }
            return null;
        }

        public List<TestSessionQuestion> GetSessionQuestions(List<Guid> excludedQuestions, DataLayer dl, bool withoutContent, Guid mandator_id, TestSession.TestSessionMode mode, Test.MixQuestionsMode mixQuestionOrder)
        {
            // The blocks' questions follow the list order of the blocks; mixQuestionOrder is only
            // passed to each block's own call.
            List<TestSessionQuestion> ret = new List<TestSessionQuestion>();
            foreach (QuestionBlock qb in QuestionBlocks)
                ret.AddRange(qb.GetSessionQuestions(excludedQuestions, dl, withoutContent, mandator_id, mode, mixQuestionOrder));
            return ret;
        }

        /// <summary>
        /// Brings the randomly assigned questions of the assigned pools in line with the question categories of the tree.
        /// </summary>
        /// <returns>true if a pool changed</returns>
        public bool rebuildQuestionPools(QuestionCategory treeRoot, bool exercise)
        {
            bool changed = false;
            foreach (QuestionBlock qb in QuestionBlocks)
                if (qb.BasePool != null)
                    changed |= RebuildQuestionPool(qb.BasePool, treeRoot, exercise);
            return changed;
        }

        private static bool RebuildQuestionPool(QuestionPool pool, QuestionCategory treeRoot, bool exercise)
        {
            bool changed = false;
            // Only assigned pools with a category are synced, but their child pools are visited in
            // any case.
            if (pool.Assigned && pool.QuestionCategoryId != Guid.Empty)
            {
                List<QuestionCategory> path = treeRoot.GetPathToChildCategoryId(pool.QuestionCategoryId);
                if (path != null && path.Count > 0)
                {
                    QuestionCategory cat = path[path.Count - 1];
                    // An exercise uses the category's PollIds, otherwise its RealQuestionIds.
                    List<Guid> current = exercise ? cat.PollIds : cat.RealQuestionIds;
                    // First pass: randomly assigned ids the category no longer holds are removed
                    // from LocalQuestionIds and from the mode map, while ids assigned another way
                    // stay.
                    foreach (Guid qId in pool.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Randomly))
                    {
                        if (!current.Contains(qId))
                        {
                            pool.LocalQuestionIds.Remove(qId);
                            pool.QuestionAssigmentModes.Remove(qId);
                            changed = true;
                        }
                    }
                    // Second pass: adds each category id missing from LocalQuestionIds as randomly
                    // assigned. Example: pool {A, B} both random, category {B, C}; A is removed, C
                    // is added, and the result is true.
                    foreach (Guid qId in current)
                    {
                        if (!pool.LocalQuestionIds.Contains(qId))
                        {
                            pool.AddQuestionId(qId, QuestionPool.AssignmentMode.Randomly);
                            changed = true;
                        }
                    }
                }
            }
            // Recurses into child pools so the whole pool tree is synced.
            foreach (QuestionPool child in pool.QuestionPools)
                changed |= RebuildQuestionPool(child, treeRoot, exercise);
            return changed;
        }
        #endregion

        #region xml
        public void FromXml(XmlReader reader, SerializeOptions options)
        {
            // MoveToContent skips the declaration, whitespace and comments to the first content
            // node.
            reader.MoveToContent();
            // Throws ArgumentException unless the reader stands on a TestPart start tag.
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
                throw new ArgumentException("TestPart.FromXml: Couldn't find root tag (" + XML_TAG_ROOT + " required, read " + reader.Name + ",  NodeType:" + reader.NodeType + ")");

            string att = reader.GetAttribute(XML_ATT_ID);
            if (att != null)
            {
                try
                {
                    Id = new Guid(att);
                }
                catch
                {
                    throw new ArgumentException("TestPart.FromXml: Invalid GUID (" + att + ")");
                }
            }
            att = reader.GetAttribute(XML_ATT_TIMELIMIT);
            // A missing or empty attribute gives null, and a non-number throws FormatException.
            TimeLimit = string.IsNullOrEmpty(att) ? null : Int32.Parse(att, SerializeOptions.s_SerializeCulture);
            att = reader.GetAttribute(XML_ATT_PAUSETIMELIMIT);
            PauseTimeLimit = string.IsNullOrEmpty(att) ? null : Int32.Parse(att, SerializeOptions.s_SerializeCulture);
            // Reset so that a part with no TestPause child reads as having none.
            HasPause = false;
            // An empty element has no children and no end tag, so reading stops on the start tag.
            if (reader.IsEmptyElement)
                return;

            reader.Read();
            while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
            {
                // An empty QuestionBlocks element falls through to the final Read; otherwise each
                // child element is read as a block until the QuestionBlocks end tag.
                if (reader.Name == XML_TAG_QUESTIONBLOCKS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    reader.Read();
                    while (!(reader.Name == XML_TAG_QUESTIONBLOCKS && reader.NodeType == XmlNodeType.EndElement))
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                            QuestionBlocks.Add(QuestionBlock.NewFromXml(reader, options));
                        reader.Read();
                    }
                }
                else if (reader.Name == XML_TAG_PAUSE && reader.NodeType == XmlNodeType.Element)
                {
                    // Only Skipable is kept from the pause, and its id is dropped.
                    TestPause pause = TestPause.NewFromXml(reader, options);
                    HasPause = true;
                    PauseIsSkipable = pause.Skipable;
                    // Skips the outer Read, so the loop tests the reader where
                    // TestPause.NewFromXml left it.
                    continue;
                }
                reader.Read();
            }
        }

        public void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString(XML_ATT_ID, Id.ToString());
            // A null limit is written as an empty attribute, which FromXml reads back as null.
            writer.WriteAttributeString(XML_ATT_TIMELIMIT, TimeLimit.HasValue ? TimeLimit.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString(XML_ATT_PAUSETIMELIMIT, PauseTimeLimit.HasValue ? PauseTimeLimit.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteStartElement(XML_TAG_QUESTIONBLOCKS);
            foreach (QuestionBlock qb in QuestionBlocks)
                qb.ToXml(writer, options);
            writer.WriteEndElement();
            if (HasPause)
            {
                // No pause object is stored; one is built here with the part's id and skip flag,
                // so a round trip keeps HasPause and PauseIsSkipable.
                TestPause pause = TestPause.New();
                pause.Id = Id;
                pause.Skipable = PauseIsSkipable;
                pause.ToXml(writer, options);
            }
            writer.WriteEndElement();
        }
        #endregion

        public object Clone()
        {
            return new TestPart(this);
        }

        public override bool Equals(object obj)
        {
            TestPart o = obj as TestPart;
            // Id is not compared, so two parts with different ids but the same settings and blocks
            // are equal.
            return o != null && TimeLimit == o.TimeLimit && HasPause == o.HasPause && PauseTimeLimit == o.PauseTimeLimit
                && PauseIsSkipable == o.PauseIsSkipable && ValueEquality.AreListsEqual(QuestionBlocks, o.QuestionBlocks, true);
        }

        public override int GetHashCode()
        {
            // Hashes the fields Equals compares, with a null limit hashed like 0, so equal parts
            // always hash alike.
            return HashUtilities.CombineHashCodes(TimeLimit.GetValueOrDefault(), HasPause, PauseTimeLimit.GetValueOrDefault(), PauseIsSkipable, HashUtilities.HashEnumerableValues(QuestionBlocks));
        }
    }
}
