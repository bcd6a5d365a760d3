/*
 * Stores an answer to a mapping question as one connection from a source to a target, both
 * identified by Guid. Both ids default to Guid.Empty. FromXml and ToXml map the ids to the
 * sourceId and targetId attributes of one AnswerMapping element. FromXml requires both attributes,
 * and the reader stays on the element.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Questions
{
    [Serializable]
    public class AnswerMapping : Answer, ICloneable
    {
        #region Properties

        private Guid _target_id = Guid.Empty;
        /// <summary>
        /// ID of target
        /// </summary>
        public Guid TargetId
        {
            get { return _target_id; }
            set { _target_id = value; }
        }
        private Guid _source_id = Guid.Empty;
        /// <summary>
        /// ID of source
        /// </summary>
        public Guid SourceId
        {
            get { return _source_id; }
            set { _source_id = value; }
        }

        #endregion

        #region Construction

        protected AnswerMapping()
            : base()
        {
        }

        protected AnswerMapping(AnswerMapping that) : base(that)
        {
            SourceId = that.SourceId;
            TargetId = that.TargetId;
        }

        /// <summary>
        /// Builds the object through an object initializer, so the ids go through the ordinary
        /// setters.
        /// </summary>
        public static new AnswerMapping New(Guid sourceId, Guid targetId)
        {
            return new AnswerMapping() { TargetId=targetId, SourceId=sourceId };
        }

        /// <summary>
        /// Instantiates an AnswerMapping from XML
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static new AnswerMapping NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerMapping result = new AnswerMapping();

            result.FromXml(reader, options);

            return result;
        }



        #endregion

        #region Xml

        private const string XML_TAG_ROOT = "AnswerMapping";

        private const string XML_ATT_TARGET_ID = "targetId";
        private const string XML_ATT_SOURCE_ID = "sourceId";

		/// <summary>
		/// A missing attribute is only caught by the final required loop, which throws a plain
		/// Exception. An unparsable Guid string is turned into ArgumentException.
		/// </summary>
		public override void FromXml(XmlReader reader, SerializeOptions options)
		{
			Dictionary<string, bool> requiredAttributes = new Dictionary<string, bool>();
			requiredAttributes.Add(XML_TAG_ROOT, false);
			requiredAttributes.Add(XML_ATT_TARGET_ID, false);
			requiredAttributes.Add(XML_ATT_SOURCE_ID, false);
			//do this:
			reader.MoveToContent();

			//check if we're at the good position to start reading
			if (reader.Name != XML_TAG_ROOT || reader.NodeType != System.Xml.XmlNodeType.Element)
				throw new System.ArgumentException("AnswerMapping.FromXml: Couldn't find root tag (AnswerMapping)");


			//read values of attributes
			string str = reader.GetAttribute(XML_ATT_TARGET_ID);
			if (str != null)
			{
				try
				{
					this.TargetId = new Guid(str);
				}
				catch
				{
					throw new System.ArgumentException("AnswerMapping.FromXml: Invalid TargetId GUID (" + str + ")");
				}
				requiredAttributes[XML_ATT_TARGET_ID] = true;
			}
			str = reader.GetAttribute(XML_ATT_SOURCE_ID);
			if (str != null)
			{
				try
				{
					this.SourceId = new Guid(str);
				}
				catch
				{
					throw new System.ArgumentException("AnswerMapping.FromXml: Invalid SourceId GUID (" + str + ")");
				}
				requiredAttributes[XML_ATT_SOURCE_ID] = true;
			}
            
			requiredAttributes[XML_TAG_ROOT] = true;

			foreach (String att in requiredAttributes.Keys)
			{
				if (requiredAttributes[att] != true)
					throw new System.Exception("AnswerMapping.FromXml: no valid content for " + att + " found.");
			}
		}

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);

            // Guid.ToString writes the default hyphenated form, which the Guid constructor in
            // FromXml accepts.
            writer.WriteAttributeString(XML_ATT_TARGET_ID, this.TargetId.ToString());
            writer.WriteAttributeString(XML_ATT_SOURCE_ID, this.SourceId.ToString());

            writer.WriteEndElement();
        }
        #endregion

        #region Clone
        public override object Clone()
        {
            return new AnswerMapping(this);
        }

        #endregion
    }
}
