using System;
using System.Xml;
using System.Globalization;
using System.Collections.Generic;


namespace Veldabex.BizObjects.Tas.Questions {
    /// <summary>
    /// Represents a simple date answer
    /// </summary>
    [Serializable]
    public class AnswerValueDate : AnswerValue, System.ICloneable
    {
        #region Constant Declaration
        /// <summary>
        /// The WithoutYear attribute is optional when reading. ToXml always writes it.
        /// </summary>
        private const string XML_TAG_ROOT				= "AnswerValueDate";
        private const string XML_TAG_LOWERBOUND			= "LowerBound";
        private const string XML_TAG_UPPERBOUND			= "UpperBound";
        private const string XML_ATT_WITHOUTYEAR		= "WithoutYear";
        #endregion
        #region Member Variables
        /// <summary>
        /// Both bounds are inclusive. A single date is stored with LowerBound equal to UpperBound.
        /// </summary>
        private DateTime	 _lowerBound;
        private DateTime	 _upperBound;
        private bool         _whithoutYear;
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the lower bound of the interval
        /// </summary>
        public DateTime LowerBound {
            get { return _lowerBound; }
            set { _lowerBound = value; }
        }
        /// <summary>
        /// Gets or sets the upper bound of the interval
        /// </summary>
        public DateTime UpperBound {
            get { return _upperBound; }
            set { _upperBound = value; }
        }

        /// <summary>
        /// Gets or sets if the date should be treated without a year
        /// </summary>
        public bool WhithoutYear {
            get { return _whithoutYear; }
            set { _whithoutYear = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Empty constructor
        /// </summary>
        protected AnswerValueDate() { }

        /// <summary>
        /// DateTime and bool are value types, so this copy shares no state with the source. The
        /// base copy constructor handles the inherited state.
        /// </summary>
        protected AnswerValueDate(AnswerValueDate that):base(that) {
            WhithoutYear = that.WhithoutYear;
            LowerBound = that.LowerBound;
            UpperBound = that.UpperBound;

        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new instance and sets lower and upper bound to the given date
        /// </summary>
        public static AnswerValueDate New(DateTime date) {
            // A single date becomes a zero-width interval, [date, date].
            AnswerValueDate obj = new AnswerValueDate();
            obj.UpperBound = date;
            obj.LowerBound = date;
            return obj;
        }
        /// <summary>
        /// Creates a new instance with the given boundaries
        /// </summary>
        /// <param name="lowerBound">The lower bound of the interval</param>
        /// <param name="upperBound">The upper bound of the interval</param>
        public static AnswerValueDate New(DateTime lowerBound, DateTime upperBound) {
            AnswerValueDate obj = new AnswerValueDate();
            obj.LowerBound = lowerBound;
            obj.UpperBound = upperBound;
            return obj;
        }
        #endregion
        #region Deserialization

        /// <summary>
        /// Returns a new <see cref="AnswerValueDate" /> created from the given <see cref="XmlReader" />
        /// </summary>
        /// <param name="reader"><see cref="System.Xml.XmlReader">XmlReader</see> to read from</param>
        public static AnswerValueDate NewFromXml(XmlReader reader, SerializeOptions options) {
            // FromXml calls MoveToContent first, so the reader may start before the root element,
            // for example on the XML declaration or whitespace.
            AnswerValueDate obj = new AnswerValueDate();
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
            // The root flag is set only after the closing root tag is reached. Both bounds must be
            // found or FromXml throws.
            needed[XML_TAG_ROOT] = false;
            needed[XML_TAG_LOWERBOUND] = false;
            needed[XML_TAG_UPPERBOUND] = false;


            // MoveToContent skips the declaration, comments and whitespace so the root check sees
            // the first element.
            reader.MoveToContent();
            
                // Check validity of root node
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element) {
                throw new ArgumentException("AnswerValueDate: Couldn't find root tag (AnswerValueDate)");
            }
            
        // Get attribute value for without-year option
        {
                // When the attribute is absent, WhithoutYear keeps its current value. On a fresh
                // instance that is false.
                string attribute = reader.GetAttribute(XML_ATT_WITHOUTYEAR);
                if (attribute != null)
                {
                    try
                    {
                        // bool.Parse ignores case, so the "True"/"False" text that ToXml writes
                        // reads back.
                        WhithoutYear = bool.Parse(attribute);
                    }
                    catch
                    {
                        throw new ArgumentException("AnswerValueNumber.FromXml: Invalid shortdate value (no bool): (" + attribute + ")");
                    }
                    // This key is added only when the attribute exists and already set to true.
                    // The final check therefore never requires it.
                    needed[XML_ATT_WITHOUTYEAR] = true;
                }
            }

            // Every node up to the closing root tag is visited, including the root start tag
            // itself. The reader stops on that closing tag.
            while (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.EndElement) {
                
                // Reading of lower bound
                if (reader.Name == XML_TAG_LOWERBOUND && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    // ReadString stops on the element's closing tag. The Read at the bottom of the
                    // loop steps past it.
                    string numberText = reader.ReadString();
                    DateTime datetimeTmp;
                    try
                    {
                        // The invariant culture matches ToXml, so a round trip does not depend on
                        // the machine's culture. The general format keeps whole seconds only, so
                        // sub-second parts and DateTime.Kind are lost.
                        datetimeTmp = DateTime.Parse(numberText, CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        throw new Exception("AnswerValueDate.FromXml: unable to parse lower boundary number " + numberText);
                    }
                    // If the element occurs more than once, the last occurrence wins.
                    LowerBound = datetimeTmp;
                    needed[XML_TAG_LOWERBOUND] = true;
                }
                
                // Reading of upper bound
                if (reader.Name == XML_TAG_UPPERBOUND && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
                    string numberText = reader.ReadString();
                    
                    DateTime datetimeTmp;
                    try
                    {
                        datetimeTmp = DateTime.Parse(numberText, CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        throw new Exception("AnswerValueDate.FromXml: unable to parse upper boundary number " + numberText);
                    }
                    UpperBound = datetimeTmp;
                    needed[XML_TAG_UPPERBOUND] = true;
                }
                reader.Read();
            }
            needed[XML_TAG_ROOT] = true;

            // Check for valid content
            if (!needed[XML_TAG_LOWERBOUND]) {
                throw new Exception("AnswerValueDate.FromXml: missing lower bound tag (LowerBound)");
            }

            // Check for valid content
            if (!needed[XML_TAG_UPPERBOUND]) {
                throw new Exception("AnswerValueDate.FromXml: missing upper bound tag (UpperBound)");
            }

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
            // The attribute is always written, even when false.
            writer.WriteAttributeString(XML_ATT_WITHOUTYEAR, WhithoutYear.ToString());
   
            // Write lower bound
            writer.WriteStartElement(XML_TAG_LOWERBOUND);

            // This must use the same culture as the DateTime.Parse calls in FromXml.
            writer.WriteString(LowerBound.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
 
            // Write upper bound
            writer.WriteStartElement(XML_TAG_UPPERBOUND);

            writer.WriteString(UpperBound.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            // FromXml's loop ends only on this closing root tag.
            writer.WriteEndElement();
        }
        #endregion

        public override object Clone()
        {
            return new AnswerValueDate(this);
        }
    }
}
