/*
 * Holds one learning recommendation, which is its own GUID, a WBT GUID and an optional SCO
 * identifier, and moves it to and from a single XML element. Both constructors are protected, so
 * instances come from New, NewFromXml or Clone. NewFromXml builds an empty instance and lets
 * FromXml fill it from the element's attributes, while ToXml writes the same three attributes
 * back. A clone keeps WbtId and ScoId but gets a fresh Id.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Veldabex.BizObjects.Tas;

namespace Veldabex.BizObjects.Tas.Categories
{
    /// <summary>
    /// A Link to a WBT-Object, whose points of time (SCO-id) may be reached after an users wrong response on a category's Questions.
    /// </summary>
    [Serializable]
    public class LearningRecommendation : IXmlSerializable, ICloneable
    {
        #region member vars
        /// <summary>
        /// Unique Identifier;
        /// </summary>
        private Guid _id = Guid.NewGuid();

        /// <summary>
        /// WBT-Identifying GUID.
        /// </summary>
        private Guid _wbt_id;

        /// <summary>
        /// special SCO-Identifier.
        /// </summary>
        private string _sco_id;
        #endregion

        #region properties
        /// <summary>
        /// Unique Identifier;
        /// </summary>
        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// WBT-Identifying GUID.
        /// </summary>
        public Guid WbtId
        {
            get { return _wbt_id; }
            set { _wbt_id = value; }
        }

        /// <summary>
        /// special SCO-Identifier.
        /// </summary>
        public string ScoId
        {
            get { return _sco_id; }
            set { _sco_id = value; }
        }
        #endregion

        #region construction

        /// <summary>
        /// Leaves _id at the fresh GUID from its initializer, with WbtId empty and ScoId null until
        /// they are set.
        /// </summary>
        protected LearningRecommendation() { }

        protected LearningRecommendation(LearningRecommendation that)
        {
            // The copy gets its own new identity rather than the source's Id, and only the WBT and
            // SCO targets are carried over.
            Id = Guid.NewGuid();
            WbtId = that.WbtId;
            ScoId = that.ScoId;
        }

        public static LearningRecommendation New()
        {
            return new LearningRecommendation();
        }
        #endregion

        #region xml

        public static LearningRecommendation NewFromXml(XmlReader reader, SerializeOptions options)
        {
            var lr = new LearningRecommendation();
            // FromXml expects the reader at or before the LearningRecommendation element and
            // throws if that element or its id attribute is missing.
            lr.FromXml(reader, options);
            return lr;
        }

        #region XML_TAG
        private const String XML_TAG_ROOT = "LearningRecommendation";
        #endregion
        #region XML_ATT
        private const String XML_ATT_ID = "id";
        private const String XML_ATT_WBT_ID = "wbt_id";
        private const String XML_ATT_SCO_ID = "sco_id";
        #endregion


        public virtual void FromXml(System.Xml.XmlReader reader, SerializeOptions options)
        {
            // for mandatory tags set the NodeIsReady flot to false
            // once ready set the flag to true (also for tags that are NOT mandatory !!!)
            #region var : NodeIsReady
            Dictionary<string, bool> NodeIsReady = new Dictionary<string, bool>();
            // Only the root tag and the id attribute are tracked here, so a missing wbt_id or
            // sco_id is never reported through this dictionary.
            NodeIsReady[XML_TAG_ROOT] = false;
            NodeIsReady[XML_ATT_ID] = false;
            #endregion

            // Skips whitespace, comments and declarations so that the root check below sees the
            // first content node.
            reader.MoveToContent();

            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
                throw new System.ArgumentException("LearningRecommendation.FromXml: Couldn't find root tag (LearningRecommendation required, read " + reader.Name
                    + ",  NodeType:" + reader.NodeType);
            // unique identifier
            string att_id = reader.GetAttribute(XML_ATT_ID);
            if (att_id != null)
            {
                // A malformed id is rethrown as an ArgumentException that carries the raw text, so
                // "abc" yields "Invalid GUID (abc)".
                try
                {
                    Id = new Guid(att_id);
                }
                catch
                {
                    throw new System.ArgumentException("LearningRecommendation.FromXml: Invalid GUID (" + att_id + ")");
                }
                // The flag is set only after a successful parse, so an element without an id
                // leaves it false and the loop below throws.
                NodeIsReady[XML_ATT_ID] = true;
            }
            // wbt identifier
            WbtId = new Guid(reader.GetAttribute(XML_ATT_WBT_ID));
            // sco identifier
            ScoId = reader.GetAttribute(XML_ATT_SCO_ID);

            // The root was already validated above, so marking it here leaves id as the only entry
            // that can fail the check.
            NodeIsReady[XML_TAG_ROOT] = true;
            foreach (string tag in NodeIsReady.Keys)
                if (!NodeIsReady[tag])
                    throw new System.Exception("LearningRecommendation.FromXml: no valid content for " + tag + " found.");
        }

        public virtual void ToXml(System.Xml.XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString(XML_ATT_ID, Id.ToString());
            writer.WriteAttributeString(XML_ATT_WBT_ID, WbtId.ToString());
            // sco_id is written only when it is set, and FromXml reads a missing attribute back as
            // null, so a null ScoId round-trips.
            if (ScoId != null)
                writer.WriteAttributeString(XML_ATT_SCO_ID, ScoId.ToString());

            writer.WriteEndElement();
        }
        #endregion

        #region ICloneable Member

        public object Clone()
        {
            return new LearningRecommendation(this);
        }

        #endregion

    }
}
