/*
 * Stores a circular hotspot as a centre point and a radius, and serves as an answer value. The
 * setters store only absolute values, so the three numbers are never negative. FromXml and ToXml
 * map the fields to the x, y and radius attributes of one AnswerHotspot element, using the shared
 * serialization culture. FromXml requires all three attributes and leaves the reader on the
 * element it read.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Questions
{
    [Serializable]
    public class AnswerHotspot : Answer, ICloneable
    {
        #region Properties

        private Int32 _x;
        /// <summary>
        /// The setter stores Math.Abs(value), so -5 becomes 5. Int32.MinValue makes Math.Abs throw
        /// OverflowException. Y and Radius behave the same way.
        /// </summary>
        public Int32 X
        { get { return _x; } set { _x = Math.Abs(value); } }

        private Int32 _y;
        public Int32 Y
        { get { return _y; } set { _y = Math.Abs(value); } }

        private Int32 _radius;
        public Int32 Radius
        { get { return _radius; } set { _radius = Math.Abs(value); } }

        #endregion

        #region Construction

        /// <summary>
        /// Values go through the property setters, so negative arguments are stored as positive.
        /// </summary>
        public static new AnswerHotspot New(int x, int y, int radius)
        {
            AnswerHotspot result = new AnswerHotspot();
            
            result.X = x;
            result.Y = y;
            result.Radius = radius;
            
            return result;
        }

        protected AnswerHotspot(AnswerHotspot that)
            : base(that)
        {
            Radius = that.Radius;
            X = that.X;
            Y = that.Y;
        }

        /// <summary>
        /// Instantiates an AnswerHotspot from XML
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static AnswerHotspot NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerHotspot result = new AnswerHotspot();

            result.FromXml(reader, options);

            return result;
        }

        protected AnswerHotspot()
            : base()
        {
        }


        #endregion

        #region Xml

        private const string XML_TAG_ROOT = "AnswerHotspot";

        private const string XML_ATT_X = "x";
        private const string XML_ATT_Y = "y";
        private const string XML_ATT_RADIUS = "radius";

        /// <summary>
        /// Each attribute is parsed with Int16.Parse. Values outside -32768 to 32767, or
        /// non-numeric text, become ArgumentException. A missing attribute is only detected by the
        /// final required check, which throws a plain Exception.
        /// </summary>
        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            Dictionary<string, bool> requiredAttributes = new Dictionary<string, bool>();
            requiredAttributes.Add(XML_TAG_ROOT, false);
            requiredAttributes.Add(XML_ATT_X, false);
            requiredAttributes.Add(XML_ATT_Y, false);
            requiredAttributes.Add(XML_ATT_RADIUS, false);
            //do this:
            reader.MoveToContent();

            //check if we're at the good position to start reading
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != System.Xml.XmlNodeType.Element)
                throw new System.ArgumentException("AnswerHotspot: Couldn't find root tag (AnswerHotspot)");


            //read values of attributes
            string strx = reader.GetAttribute(XML_ATT_X);

            if (strx != null)
            {
                try
                {
                    this.X = Int16.Parse(strx, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new System.ArgumentException("AnswerHotspot.FromXml: Invalid x-value (" + strx + ")");
                }
                requiredAttributes[XML_ATT_X] = true;
            }
            string stry = reader.GetAttribute(XML_ATT_Y);
            if (stry != null)
            {
                try
                {
                    this.Y = Int16.Parse(stry, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new System.ArgumentException("AnswerHotspot.FromXml: Invalid y-value (" + stry + ")");
                }
                requiredAttributes[XML_ATT_Y] = true;
            }
            string strradius = reader.GetAttribute(XML_ATT_RADIUS);
            if (strradius != null)
            {
                try
                {
                    this.Radius = Int16.Parse(strradius, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new System.ArgumentException("AnswerHotspot.FromXml: Invalid radius-value (" + strradius + ")");
                }
                requiredAttributes[XML_ATT_RADIUS] = true;
            }

            // Reaching this point means the root check passed, so this entry is always satisfied.
            requiredAttributes[XML_TAG_ROOT] = true;

            foreach (String att in requiredAttributes.Keys)
            {
                if (requiredAttributes[att] != true)
                    throw new System.Exception("MultilingualText.FromXml: no valid content for " + att + " found.");
            }
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);

            // The shared serialization culture keeps the written numbers parseable by FromXml
            // regardless of the machine's culture.
            writer.WriteAttributeString(XML_ATT_X, this.X.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString(XML_ATT_Y, this.Y.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString(XML_ATT_RADIUS, this.Radius.ToString(SerializeOptions.s_SerializeCulture));

            writer.WriteEndElement();
        }
        #endregion

        #region ToString
        /// <summary>
        /// Builds a multi-line, tab-indented debug text. It uses the current culture for the
        /// numbers.
        /// </summary>
        public override string ToString()
        {
            return "AnswerHotspot \n" +
            "\tX:\t\t" + this.X.ToString() + "\n" +
            "\tY:\t\t" + this.Y.ToString() + "\n" +
            "\tRadius:\t" + this.Radius.ToString() + "\n";
        }
        #endregion

        #region Clone
        public override object Clone()
        {
            return new AnswerHotspot(this);
        }

        #endregion
    }
}
