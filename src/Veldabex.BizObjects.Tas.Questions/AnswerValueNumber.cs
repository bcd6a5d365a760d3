using System;
using System.Xml;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Questions {
    /// <summary>
    /// Represents a simple numeric answer
    /// </summary>
    [Serializable]
    public class AnswerValueNumber : AnswerValue, System.ICloneable {
        #region Constant Declaration
        /// <summary>
        /// The intOnly attribute is optional when reading. ToXml always writes it.
        /// </summary>
        private const string XML_TAG_ROOT				= "AnswerValueNumber";
        private const string XML_TAG_LOWERBOUND			= "LowerBound";
        private const string XML_TAG_UPPERBOUND			= "UpperBound";
        private const string XML_ATT_INTONLY			= "intOnly";
        #endregion
        #region Member Variables
        private double		 _lowerBound;
        private double		 _upperBound;
        private bool		 _intOnly;
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the lower bound of the interval
        /// </summary>
        public double LowerBound {
            // IntOnly truncates toward zero on read only, for example 3.7 reads as 3 and -3.7 as
            // -3. The setter stores the full value, so turning IntOnly off brings the fraction
            // back.
            get {
                if (IntOnly) {
                    return (int)_lowerBound;
                } else {
                    return _lowerBound;
                }
            }
            set { _lowerBound = value; }
        }
        /// <summary>
        /// Gets or sets the upper bound of the interval
        /// </summary>
        public double UpperBound {
            get {
                if (IntOnly) {
                    return (int)_upperBound;
                } else {
                    return _upperBound;
                }
            }
            set { _upperBound = value; }
        }

        /// <summary>
        /// Gets or sets if the numbers should be treated as integer numbers
        /// </summary>
        public bool IntOnly {
            get { return _intOnly; }
            set {_intOnly = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Empty constructor
        /// </summary>
        protected AnswerValueNumber() { }

        /// <summary>
        /// The bounds are copied through the getters. When the source has IntOnly set, the clone
        /// stores already truncated values, so a stored 2.5 becomes 2.
        /// </summary>
        protected AnswerValueNumber(AnswerValueNumber that):base(that) {
            LowerBound = that.LowerBound;
            UpperBound = that.UpperBound;
            IntOnly = that.IntOnly;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new instance and sets lower and upper bound to the given number
        /// </summary>
        public static AnswerValueNumber New(double number) {
            // A single number becomes a zero-width interval, [number, number].
            AnswerValueNumber obj = new AnswerValueNumber();
            obj.UpperBound = number;
            obj.LowerBound = number;
            return obj;
        }
        /// <summary>
        /// Creates a new instance with the given boundaries
        /// </summary>
        /// <param name="lowerBound">The lower bound of the interval</param>
        /// <param name="upperBound">The upper bound of the interval</param>
        public static AnswerValueNumber New(double lowerBound, double upperBound) {
            AnswerValueNumber obj = new AnswerValueNumber();
            obj.LowerBound = lowerBound;
            obj.UpperBound = upperBound;
            return obj;
        }
        #endregion
        #region Deserialization

        /// <summary>
        /// Returns a new <see cref="AnswerValueNumber" /> created from the given <see cref="XmlReader" />
        /// </summary>
        /// <param name="reader"><see cref="System.Xml.XmlReader">XmlReader</see> to read from</param>
        public static AnswerValueNumber NewFromXml(XmlReader reader, SerializeOptions options) {
            AnswerValueNumber obj = new AnswerValueNumber();
            obj.FromXml(reader, options);
            return obj;
        }

        /// <summary>
        /// Reads a simple valued answer from the given <see cref="XmlReader"/>
        /// </summary>
        /// <param name="reader"><see cref="System.Xml.XmlReader">XmlReader</see> to read from</param>
        public override void FromXml(XmlReader reader, SerializeOptions options) {
            // Prepare validation list
            Dictionary<string, bool> needed = new Dictionary<string, bool>();
            // The root flag is set only after the closing root tag is reached. Each bound must be
            // found or FromXml throws.
            needed[XML_TAG_ROOT] = false;
            needed[XML_TAG_LOWERBOUND] = false;
            needed[XML_TAG_UPPERBOUND] = false;


            reader.MoveToContent();
            
                // Check validity of root node
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element) {
                throw new ArgumentException("AnswerValueNumber: Couldn't find root tag (AnswerValueNumber)");
            }
            
        // Get attribute value for integer-only option
        {
                // When the attribute is absent, IntOnly keeps its current value. On a fresh
                // instance that is false.
                string attribute = reader.GetAttribute(XML_ATT_INTONLY);
                if (attribute != null)
                {
                    try
                    {
                        IntOnly = bool.Parse(attribute);
                    }
                    catch
                    {
                        throw new ArgumentException("AnswerValueNumber.FromXml: Invalid intonly value (no bool): (" + attribute + ")");
                    }
                    // This key is added only when the attribute is present and already true, so
                    // the final check never requires it.
                    needed[XML_ATT_INTONLY] = true;
                }
            }

            // The loop visits every node up to the closing root tag. An empty <LowerBound/> or
            // <UpperBound/> is skipped and its flag stays false.
            while (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.EndElement) {
                
                // Reading of lower bound
                if (reader.Name == XML_TAG_LOWERBOUND && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    string numberText = reader.ReadString();
                    Double numberTmp;
                    try {
                        // The same culture is used in ToXml, so the decimal separator survives a
                        // round trip.
                        numberTmp = Double.Parse(numberText, SerializeOptions.s_SerializeCulture);
                    } catch (Exception) {
                        throw new Exception("AnswerValueNumber.FromXml: unable to parse lower boundary number " + numberText);
                    }
                    // The setter stores the parsed value untruncated, whichever order IntOnly and
                    // the bounds are read in.
                    LowerBound = numberTmp;
                    needed[XML_TAG_LOWERBOUND] = true;
                }
                
                // Reading of upper bound
                if (reader.Name == XML_TAG_UPPERBOUND && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    string numberText = reader.ReadString();
                    {
                        Double numberTmp;
                        try {
                            numberTmp = Double.Parse(numberText, SerializeOptions.s_SerializeCulture);
                        } catch (Exception) {
                            throw new Exception("AnswerValueNumber.FromXml: unable to parse upper boundary number " + numberText);
                        }

                        UpperBound = numberTmp;
                        needed[XML_TAG_UPPERBOUND] = true;
                    }
                    
                }
                reader.Read();
            }
            needed[XML_TAG_ROOT] = true;

            // Check for valid content
            foreach (string key in needed.Keys) {
                if (!needed[key]) {
                    throw new Exception("AnswerValueText.FromXml: no valid content for " + key + " found.");
                }
            }
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Writes the answer to the given <see cref="XmlWriter"/>
        /// </summary>
        /// <param name="writer"><see cref="System.Xml.XmlWriter">XmlWriter</see> to write to</param>
        public override void ToXml(XmlWriter writer, SerializeOptions options) {
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString(XML_ATT_INTONLY, IntOnly.ToString());
   
            // Write lower bound
            writer.WriteStartElement(XML_TAG_LOWERBOUND);

            // The getter value is written, so with IntOnly a stored 4.9 is persisted as "4".
            writer.WriteString(LowerBound.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement();
 
            // Write upper bound
            writer.WriteStartElement(XML_TAG_UPPERBOUND);

            writer.WriteString(UpperBound.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement();

            writer.WriteEndElement();
        }
        #endregion

        #region part of ICloneable Interface
        public override object Clone()
        {
            return new AnswerValueNumber(this);
        }
        #endregion
    }
}
