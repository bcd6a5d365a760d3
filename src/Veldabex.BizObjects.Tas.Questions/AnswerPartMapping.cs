/*
 * Describes one box in a mapping question. It holds how many sources or targets it takes up, its
 * left and top offsets, whether it is a target, and whether it allows multiple sources. FromXml
 * and ToXml carry these values as attributes of an AnswerPartMapping element around the base rich
 * content. Count is kept at 1 or more. Cloning copies all five values but not the QuestionPart
 * link, which stays null on the copy.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Questions
{
    [Serializable]
    public class AnswerPartMapping: RichElement, ICloneable
    {

        #region Properties
        /// <summary>
        /// Starts at 1 so that a new part already meets the setter's lower limit.
        /// </summary>
        private int _count = 1;
        /// <summary>
        /// Number of sources or targets that the AnswerPart occupies.
        /// </summary>
        public int Count
        {
            get
            {
                return _count;
            }

            set
            {
                // Zero or negative values throw ArgumentOutOfRangeException and leave the previous
                // value in place.
                if (value >= 1)
                    _count = value;
                else
                    throw new ArgumentOutOfRangeException("AnswerPartMapping Count musn't be set to a value less than 1");
            }
        }

        private int _offsetLeft;
        public int OffsetLeft
        {
            get
            {
                return _offsetLeft;
            }

            set
            {
                _offsetLeft = value;
            }
        }

        private int _offsetTop;
        public int OffsetTop
        {
            get
            {
                return _offsetTop;
            }

            set
            {
                _offsetTop = value;
            }
        }
        
        private bool _target;
        public bool Target
        {
            get
            {
                return _target;
            }

            set
            {
                _target = value;
            }
        }

        private bool _multiSource;
        /// <summary>
        /// used for multiselect sources -> on both "sides" there's a duplicate to allow for more than one-to-one connection
        /// </summary>
        public bool MultiSource
        {
            get
            {
                return _multiSource;
            }

            set
            {
                _multiSource = value;
            }
        }


        private QuestionPartMapping _questionPart;
        public QuestionPartMapping QuestionPart
        {
            get
            {
                return _questionPart;
            }

            set
            {
                _questionPart = value;
            }
        }
        #endregion

        #region Construction

        private AnswerPartMapping() {  }

        protected AnswerPartMapping(AnswerPartMapping that)
            : base(that)
        {
            this.Count = that.Count;
            this.OffsetLeft = that.OffsetLeft;
            this.OffsetTop = that.OffsetTop;
            this.Target = that.Target;
            this.MultiSource = that.MultiSource;
        }


        public static AnswerPartMapping New()
        {
            AnswerPartMapping result = new AnswerPartMapping();

            return result;
        }

        public static AnswerPartMapping NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerPartMapping result = new AnswerPartMapping();

            result.FromXml(reader, options);

            return result;
        }
        #endregion

        #region Xml

        private const string XML_TAG_ROOT = "AnswerPartMapping";

        private const string XML_ATT_COUNT = "count";
        private const string XML_ATT_TARGET = "target";
        private const string XML_ATT_OFFSETLEFT = "offsetLeft";
        private const string XML_ATT_OFFSETTOP = "offsetTop";
        private const string XML_ATT_MULTISOURCE = "multiSource";

		/// <summary>
		/// count, target, offsetLeft and offsetTop are all parsed without a null check. A missing
		/// attribute makes Parse throw, which is rethrown as ArgumentException, so all four are
		/// required in practice. Only multiSource may be absent.
		/// </summary>
		public override void FromXml(XmlReader reader, SerializeOptions options)
		{
			Dictionary<string, bool> requiredAttributes = new Dictionary<string, bool>();
			requiredAttributes.Add(XML_TAG_ROOT, false);
			requiredAttributes.Add(XML_ATT_COUNT, false);
			requiredAttributes.Add(XML_ATT_TARGET, false);
			
			//check if we're at the good position to start reading
			if (reader.Name != XML_TAG_ROOT || reader.NodeType != System.Xml.XmlNodeType.Element)
				throw new System.ArgumentException("AnswerPartMapping.FromXml: Couldn't find root tag (AnswerPartMapping)");

			string count = reader.GetAttribute(XML_ATT_COUNT);

			try
			{
				// A count below 1 fails in the setter and is reported here as an invalid Count
				// value.
				this.Count = Int32.Parse(count, SerializeOptions.s_SerializeCulture);
			}
			catch
			{
				throw new System.ArgumentException("AnswerPartMapping.FromXml: invalid Count value (" + count + "), has to be int");
			}
			requiredAttributes[XML_ATT_COUNT] = true;

			string target = reader.GetAttribute(XML_ATT_TARGET);
			try
			{
				// Boolean.Parse ignores case, so "True" written by ToXml and "true" both parse.
				this.Target = Boolean.Parse(target);
			}
			catch
			{
				throw new System.ArgumentException("AnswerPartMapping.FromXml: invalid Target value (" + target + "), has to be bool");
			}
			requiredAttributes[XML_ATT_TARGET] = true;

			string offsetLeft = reader.GetAttribute(XML_ATT_OFFSETLEFT);

			try
			{
				this.OffsetLeft = Int32.Parse(offsetLeft, SerializeOptions.s_SerializeCulture);
			}
			catch
			{
				throw new System.ArgumentException("AnswerPartMapping.FromXml: invalid offset left value (" + offsetLeft + "), has to be int");
			}
			requiredAttributes[XML_ATT_OFFSETLEFT] = true;

			string offsetTop = reader.GetAttribute(XML_ATT_OFFSETTOP);

			try
			{
				this.OffsetTop = Int32.Parse(offsetTop, SerializeOptions.s_SerializeCulture);
			}
			catch
			{
				throw new System.ArgumentException("AnswerPartMapping.FromXml: invalid offset top value (" + offsetTop + "), has to be int");
			}
			requiredAttributes[XML_ATT_OFFSETTOP] = true;

			string multiSource = reader.GetAttribute(XML_ATT_MULTISOURCE);

			try
			{
				if(multiSource != null)
				{
					this.MultiSource = Boolean.Parse(multiSource);
					// The indexer adds the key, so this entry exists only when the attribute was
					// present.
					requiredAttributes[XML_ATT_MULTISOURCE] = true;
				}
			}
			catch
			{
                throw new System.ArgumentException("AnswerPartMapping.FromXml: invalid MultiSource value (" + multiSource + "), has to be bool");
			}

			//read root-tag
			reader.Read();
			//let baseclass fill its attributes and read its children

			base.FromXml(reader, options);

			requiredAttributes[XML_TAG_ROOT] = true;
			foreach (String att in requiredAttributes.Keys)
			{
				if (requiredAttributes[att] != true)
					throw new System.Exception("AnswerPartMapping.FromXml: no valid content for " + att + " found.");
			}
		}


        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            // Offsets and count use the serialization culture, so FromXml can parse them anywhere.
            // The booleans are written as "True" or "False".
            writer.WriteAttributeString(XML_ATT_COUNT, this.Count.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString(XML_ATT_TARGET, this.Target.ToString());
            writer.WriteAttributeString(XML_ATT_OFFSETLEFT, this.OffsetLeft.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString(XML_ATT_OFFSETTOP, this.OffsetTop.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString(XML_ATT_MULTISOURCE, this.MultiSource.ToString());

            //call base's Xml-interface method
            base.ToXml(writer, options);

            writer.WriteEndElement();

        }

        #endregion

        #region Clone
        public override object Clone()
        {
            return new AnswerPartMapping(this);
        }

        #endregion
    }
}
